/*
 * Integration tests for train movement on the trainMovementTest level, which must contain exactly
 * three stations: Central, Coach Yard and East End. Each test activates the whole board and
 * reserves one or two routes with Interlocking.CreatePath, starting from semaphores looked up by
 * node name. It then adds a scheduled train of one locomotive and two passenger cars and speeds up
 * time. It waits frame by frame until the train stops or enters a sink. The train must then occupy
 * exactly one expected node: the target track of a route, or the Sink at the end of that track.
 */
using System;
using System.Collections;
using System.Linq;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;

namespace IntegrationTests
{
    public class TrainMovementTest : BaseIntegrationTest
    {
        private bool shortShuntingReceived;

        /// <summary>
        /// Sets the level before any instance exists, so Setup and SetupScene load
        /// trainMovementTest.
        /// </summary>
        static TrainMovementTest()
        {
            Game.LevelConfiguration.CurrentLevel = "trainMovementTest";
        }
        [SetUp]
        public void Setup()
        {
            base.Setup();
        }

        /*
         * |                                                | Draw wire on east end
         * [-|->------------->-[-----------------------]-<-|-]
         * ^                     central                 | Train north and central waiting on this side
         * | Train waiting on this side
         * so it will never stop before the central station
         */
        [UnityTest]
        public IEnumerator AutoBlockEastToWest()
        {
            SetupScene();
            // SetupScene is not overridden in this class, so each test activates the board itself
            // right after setting up the scene.
            GameController.GameBoard.ActivateAll();
            yield return new WaitForEndOfFrame();

            // Two routes are reserved before the train exists: semaphore 15:3 to the autoblock
            // node, and semaphore 10:3 to the track named 1,3-6,3. Both must be granted with the
            // last argument false.
            var s1 = Game.GameController.NodeRepository.GetNodeByName("Node:Semaphore:15:3");
            var t1 = Game.GameController.NodeRepository.GetNodeByName("Node:AutoBlock:10:3");
            var s2 = Game.GameController.NodeRepository.GetNodeByName("Node:Semaphore:10:3");
            var t2 = Game.GameController.NodeRepository.GetNodeByName("Node:Track:2:1,3-6,3");
            Assert.IsNotNull(GameController.Interlocking.CreatePath((Semaphore)s1, (Connection)t1, false));
            Assert.IsNotNull(GameController.Interlocking.CreatePath((Semaphore)s2, (Connection)t2, false));
            yield return new WaitForEndOfFrame();
            // Two frames pass after the routes are set before the stations are checked.
            yield return new WaitForEndOfFrame();

            Assert.AreEqual(3, StationRepository.GetStationsCount());
            var coach = StationRepository.GetStationByName("Coach Yard");
            var central = StationRepository.GetStationByName("Central");
            Assert.NotNull(coach);
            Assert.NotNull(central);

            // The train starts at time zero heading West and passes Central, then Coach Yard.
            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", new System.TimeSpan(0, 0, 0), RailroadDirection.West)
                .WithPass(central, 1)
                .WithPass(coach, 1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
            GameController.Timetable.AddTrain(scheduledTrain);
            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(scheduledTrain);

            GameController.TimeController.TimeFaster();
            // no locomotive are moving
            do
                yield return null;
            while (train.CurrentSpeed > 0);

            // Once stopped, the train must occupy only t2. Single also fails the test if the train
            // holds more than one node.
            Assert.IsTrue(train.OccupiedNodes.Single() == t2);
        }

        /*
         * |-<----->-|------------->-[-----------------------]-<-[-]
         * ^         ^               central                 |
         * | Train north & central waiting on these sides and directed to go
         * only towards east
         */
        [UnityTest]
        public IEnumerator AutoBlockWestToEast()
        {
            // Built like AutoBlockEastToWest, but the routes start at semaphores 6:3 and 13:3, and
            // the train heads East, passing Coach Yard and then Central.
            SetupScene();

            GameController.GameBoard.ActivateAll();
            yield return new WaitForEndOfFrame();

            var s1 = Game.GameController.NodeRepository.GetNodeByName("Node:Semaphore:6:3");
            var t1 = Game.GameController.NodeRepository.GetNodeByName("Node:AutoBlock:10:3");
            var s2 = Game.GameController.NodeRepository.GetNodeByName("Node:Semaphore:13:3");
            var t2 = Game.GameController.NodeRepository.GetNodeByName("Node:Track:2:15,3-20,3");
            Assert.IsNotNull(GameController.Interlocking.CreatePath((Semaphore)s1, (Connection)t1, false));
            Assert.IsNotNull(GameController.Interlocking.CreatePath((Semaphore)s2, (Connection)t2, false));
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();

            Assert.AreEqual(3, StationRepository.GetStationsCount());
            var coach = StationRepository.GetStationByName("Coach Yard");
            var central = StationRepository.GetStationByName("Central");
            Assert.NotNull(coach);
            Assert.NotNull(central);

            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", new System.TimeSpan(0, 0, 0), RailroadDirection.East)
                .WithPass(coach, 1)
                .WithPass(central, 1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
            GameController.Timetable.AddTrain(scheduledTrain);
            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(scheduledTrain);

            GameController.TimeController.TimeFaster();
            // train going from the coach, all locomotives are empty, will arrive to the east station
            do
                yield return null;
            while (!train.InSink);

            // The train must end on the first Sink among t2's end points. OfType filters the end
            // points by type, and First throws if none of them is a Sink.
            Assert.IsTrue(train.OccupiedNodes.Single()
                          == ((Connection)t2).EndPoints.OfType<Sink>().First());
        }

        /*
         * |-<----->-|------------->-[-----------------------]-<-|-]
         * ^         ^               central                 | Draw wire
         * | Train north & central waiting on these sides, 
         * wire east will give vertical movement
         */
        [UnityTest]
        public IEnumerator VerticalSwitchWithoutDirectionChange()
        {
            // Differs from AutoBlockWestToEast in three ways: the first route starts at semaphore
            // 6:0, the train passes East End and then Central, and only one frame passes after the
            // routes are set.
            SetupScene();
            GameController.GameBoard.ActivateAll();
            yield return new WaitForEndOfFrame();

            var s1 = Game.GameController.NodeRepository.GetNodeByName("Node:Semaphore:6:0");
            var t1 = Game.GameController.NodeRepository.GetNodeByName("Node:AutoBlock:10:3");
            var s2 = Game.GameController.NodeRepository.GetNodeByName("Node:Semaphore:13:3");
            var t2 = Game.GameController.NodeRepository.GetNodeByName("Node:Track:2:15,3-20,3");
            Assert.IsNotNull(GameController.Interlocking.CreatePath((Semaphore)s1, (Connection)t1, false));
            Assert.IsNotNull(GameController.Interlocking.CreatePath((Semaphore)s2, (Connection)t2, false));
            yield return new WaitForEndOfFrame();

            Assert.AreEqual(3, StationRepository.GetStationsCount());
            var east = StationRepository.GetStationByName("East End");
            var central = StationRepository.GetStationByName("Central");
            Assert.NotNull(east);
            Assert.NotNull(central);

            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", new System.TimeSpan(0, 0, 0), RailroadDirection.East)
                .WithPass(east, 1)
                .WithPass(central, 1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
            GameController.Timetable.AddTrain(scheduledTrain);
            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(scheduledTrain);

            GameController.TimeController.TimeFaster();
            // train going from the coach, all locomotives are empty, will arrive to the east station
            do
                yield return null;
            while (!train.InSink);

            // As in AutoBlockWestToEast, the only occupied node must be the first Sink at the ends
            // of t2.
            Assert.IsTrue(train.OccupiedNodes.Single()
                == ((Connection)t2).EndPoints.OfType<Sink>().First());
        }


        /*
         * |-<----->-|------------->-[-----------------------]-<-|-]
         * ^         ^               central                 | Draw wire
         * | Train north & central waiting on these sides to take train
         * wire east will give vertical movement and change the direction;
         * train will stop before the wire east switch
         */
        [UnityTest]
        public IEnumerator VerticalSwitchWithDirectionChange()
        {
            // Reserves a single route, from semaphore 6:0 to the track named 1,3-6,3, for a train
            // heading East past East End and then Coach Yard.
            SetupScene();
            GameController.GameBoard.ActivateAll();
            yield return new WaitForEndOfFrame();

            var semaphore = Game.GameController.NodeRepository.GetNodeByName("Node:Semaphore:6:0");
            var trackToGo = Game.GameController.NodeRepository.GetNodeByName("Node:Track:2:1,3-6,3");
            Assert.IsNotNull(GameController.Interlocking.CreatePath((Semaphore)semaphore, (Connection)trackToGo, false));
            yield return new WaitForEndOfFrame();

            Assert.AreEqual(3, StationRepository.GetStationsCount());
            var east = StationRepository.GetStationByName("East End");
            var coach = StationRepository.GetStationByName("Coach Yard");
            Assert.NotNull(east);
            Assert.NotNull(coach);

            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", new System.TimeSpan(0, 0, 0), RailroadDirection.East)
                .WithPass(east, 1)
                .WithPass(coach, 1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
            GameController.Timetable.AddTrain(scheduledTrain);
            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(scheduledTrain);

            GameController.TimeController.TimeFaster();
            // train going from the coach, all locomotives are empty, will arrive to the east station
            do
                yield return null;
            while (train.CurrentSpeed > 0);

            // Unlike the two tests before it, this one waits only for the train to stop, not for
            // it to reach a sink, and expects the route's target track to be the single node the
            // train holds.
            Assert.IsTrue(train.OccupiedNodes.Single() == trackToGo);
        }
    }
}
