/*
 * Integration tests for detaching and coupling locomotives on the shuntingTest level, which must
 * contain exactly two stations, West End and Central. Each test sets up the scene with every board
 * element activated. It adds a train built with ScheduledTrainBuilder to the timetable, gets the
 * live Train for that schedule from TrainController and speeds up time. It then detaches a
 * locomotive, or routes a free one with Interlocking.CreatePath, and checks the vehicle order and
 * direction of the resulting trains. Finally it yields frame by frame until a train has stopped or
 * reached a sink.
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
    public class ShuntingTest : BaseIntegrationTest
    {
        private bool shortShuntingReceived;

        /// <summary>
        /// Runs before any instance exists, so the level name is set before Setup and SetupScene.
        /// </summary>
        static ShuntingTest()
        {
            Game.LevelConfiguration.CurrentLevel = "shuntingTest";
        }
        [SetUp]
        public void Setup()
        {
            base.Setup();
        }

        /// <summary>
        /// Both direction variants share DetachHead. Returning its enumerator lets the Unity test
        /// runner drive it as this test's own coroutine.
        /// </summary>
        [UnityTest]
        public IEnumerator DetachHeadWest()
        {
            return DetachHead(RailroadDirection.West);
        }

        [UnityTest]
        public IEnumerator DetachHeadEast()
        {
            return DetachHead(RailroadDirection.East);
        }

        /// <summary>
        /// A train of one locomotive and two passenger cars, scheduled for 8:00 with a stop at
        /// Central, has its locomotive detached right after time is sped up.
        /// </summary>
        private IEnumerator DetachHead(RailroadDirection railroadDirection)
        {
            SetupScene();
            yield return new WaitForEndOfFrame();
            Assert.AreEqual(2, StationRepository.GetStationsCount());
            var west = StationRepository.GetStationByName("West End");
            var central = StationRepository.GetStationByName("Central");
            Assert.NotNull(west);
            Assert.NotNull(central);

            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", new TimeSpan(8, 0, 0), railroadDirection)
                .WithStop(central, 2)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
            GameController.Timetable.AddTrain(scheduledTrain);
            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(scheduledTrain);

            GameController.TimeController.TimeFaster();
            // CanDetachLocomotive must already be true on the first frame after the train is
            // fetched.
            Assert.IsTrue(train.CanDetachLocomotive());
            GameController.TrainController.DetachLocomotive(train);
            yield return new WaitForEndOfFrame();

            // After the detach only the two passenger cars remain, at indexes 0 and 1. The
            // locomotive now forms another train on the same Head, found as the first train there
            // that is not this one, and it must keep the scheduled direction.
            Assert.IsTrue(train.Vehicles[0] is PassengerCar);
            Assert.IsTrue(train.Vehicles[1] is PassengerCar);
            var detached = train.Head.Trains.First(t => t != train);
            Assert.AreEqual(detached.Direction, railroadDirection);

            // The do-while yields at least one frame before it tests the speed, then keeps
            // yielding until the detached locomotive has stopped.
            do
                yield return null;
            while (detached.CurrentSpeed > 0);
        }

        /// <summary>
        /// Sends a free locomotive to the standing train and expects it to couple at the far end.
        /// </summary>
        [UnityTest]
        public IEnumerator SimpleSendLocomotive()
        {
            SetupScene();
            yield return new WaitForEndOfFrame();
            Assert.AreEqual(2, StationRepository.GetStationsCount());
            Game.Railroad.Station west = StationRepository.GetStationByName("West End");
            Game.Railroad.Station central = StationRepository.GetStationByName("Central");
            Assert.NotNull(west);
            Assert.NotNull(central);

            ScheduledTrain scheduledTrain = new ScheduledTrainBuilder("Os 1000", new System.TimeSpan(8, 0, 0), RailroadDirection.East)
                .WithStop(central, 2)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
            GameController.Timetable.AddTrain(scheduledTrain);
            yield return new WaitForEndOfFrame();

            Train train = GameController.TrainController.GetTrainBySchedule(scheduledTrain);

            // The free locomotive is spawned on Central's track at index 2, heading West.
            GameController.SpawnFreeLocomotive(Game.GameController.StationRepository.GetStationByName("Central").Tracks[2], RailroadDirection.West);
            yield return new WaitForEndOfFrame();

            var fromNode = (Semaphore)Game.GameController.NodeRepository.GetNodeByName("Node:Semaphore:6:2");
            var trackToGo = (Connection)Game.GameController.NodeRepository.GetNodeByName("Node:Track:2:8,2-13,2");
            // The same path is refused when the last argument is false and granted when it is
            // true, with a frame between the two calls.
            Assert.IsNull(GameController.Interlocking.CreatePath(fromNode, trackToGo, false));
            yield return new WaitForEndOfFrame();
            Assert.IsNotNull(GameController.Interlocking.CreatePath(fromNode, trackToGo, true));
            yield return new WaitForEndOfFrame();

            GameController.TimeController.TimeFaster();
            // wait for locomotive to pair
            do
                yield return null;
            while (train.Vehicles.OfType<Locomotive>().Count() < 2);

            // After coupling, the train must read locomotive, car, car, locomotive. Its direction
            // must now be West, although it was scheduled East.
            Assert.IsTrue(train.Vehicles[0] is Locomotive);
            Assert.IsTrue(train.Vehicles[1] is PassengerCar);
            Assert.IsTrue(train.Vehicles[2] is PassengerCar);
            Assert.IsTrue(train.Vehicles[3] is Locomotive);

            Assert.AreEqual(RailroadDirection.West, train.Direction);

            yield return new WaitForEndOfFrame();
            // Waits until the coupled train has come to a stop.
            do
                yield return null;
            while (train.CurrentSpeed > 0);
        }

        [UnityTest]
        public IEnumerator DetachPusherWest()
        {
            return DetachPusher(RailroadDirection.West);
        }

        [UnityTest]
        public IEnumerator DetachPusherEast()
        {
            return DetachPusher(RailroadDirection.East);
        }

        /// <summary>
        /// A train with a locomotive at each end passes Central, and the rear locomotive is
        /// detached once the train has stopped. It starts at 7:59:59, one second earlier than the
        /// DetachHead train, and uses WithPass instead of WithStop.
        /// </summary>
        private IEnumerator DetachPusher(RailroadDirection railroadDirection)
        {
            SetupScene();
            yield return new WaitForEndOfFrame();

            Assert.AreEqual(2, StationRepository.GetStationsCount());
            var west = StationRepository.GetStationByName("West End");
            var central = StationRepository.GetStationByName("Central");
            Assert.NotNull(west);
            Assert.NotNull(central);

            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", new TimeSpan(7, 59, 59), railroadDirection)
                .WithPass(central, 2)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .HavingLocomotive()
                .Build();
            GameController.Timetable.AddTrain(scheduledTrain);
            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(scheduledTrain);

            GameController.TimeController.TimeFaster();

            // The detach is tried only after the train is at rest and one more frame has passed.
            do
                yield return null;
            while (train.CurrentSpeed > 0);
            yield return new WaitForEndOfFrame();

            Assert.IsTrue(train.CanDetachLocomotive());
            GameController.TrainController.DetachLocomotive(train);
            yield return new WaitForEndOfFrame();

            // The front locomotive and both cars stay in the train. The detached locomotive must
            // face the opposite way to the scheduled direction.
            Assert.IsTrue(train.Vehicles[0] is Locomotive);
            Assert.IsTrue(train.Vehicles[1] is PassengerCar);
            Assert.IsTrue(train.Vehicles[2] is PassengerCar);

            var detached = train.Head.Trains.First(t => t != train);
            Assert.AreEqual(detached.Direction, railroadDirection.Opposite());

            do
                yield return null;
            while (detached.CurrentSpeed > 0);
        }

        /// <summary>
        /// Detaches the locomotive from a stopped train that passes Central, routes it towards the
        /// east and ends when it reaches a sink.
        /// </summary>
        [UnityTest]
        public IEnumerator LocomotiveExit()
        {
            SetupScene();
            yield return new WaitForEndOfFrame();
            Assert.AreEqual(2, StationRepository.GetStationsCount());
            var west = StationRepository.GetStationByName("West End");
            var central = StationRepository.GetStationByName("Central");
            Assert.NotNull(west);
            Assert.NotNull(central);

            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", new TimeSpan(7, 59, 59), RailroadDirection.East)
                .WithPass(central, 1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
            GameController.Timetable.AddTrain(scheduledTrain);
            yield return new WaitForEndOfFrame();

            var train = GameController.TrainController.GetTrainBySchedule(scheduledTrain);

            GameController.TimeController.TimeFaster();
            do
                yield return null;
            while (train.CurrentSpeed > 0);

            // Neither CanDetachLocomotive nor the result of CreatePath is asserted here; the test
            // ends only when the detached locomotive is InSink.
            GameController.TrainController.DetachLocomotive(train);
            var detached = train.Head.Trains.First(t => t != train);

            // signal in the east is an exit from the scene, see Scene properties for a number of signals
            var from = (Semaphore)Game.GameController.NodeRepository.GetNodeByName("Node:Semaphore:13:3");
            var trackToGo = (Connection)Game.GameController.NodeRepository.GetNodeByName("Node:Track:2:20,8-31,8");
            GameController.Interlocking.CreatePath(from, trackToGo, false);

            yield return new WaitForEndOfFrame();
            do
                yield return null;
            while (!detached.InSink);
        }

        /// <summary>
        /// Every test in this class builds its scene through this override, so all board elements
        /// are active before any path or train is set up.
        /// </summary>
        protected override void SetupScene()
        {
            base.SetupScene();
            GameController.GameBoard.ActivateAll();
        }
    }
}
