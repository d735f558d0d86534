/*
 * Runs full-scene tests of train automation on the level set in the static constructor. Each test
 * builds a scheduled westbound train and turns it into an accepted contract. It then attaches a
 * TrainAutomation whose entries name three semaphores to put in the Allocated state and two
 * switches, each with the pair of tracks it should join. It waits frame by frame for a train to
 * appear and speeds up game time. All of this configuration happens before the first yield, so it
 * is in place before any frame passes. Three tests end when the train reaches its sink and check
 * that it occupies only that sink node, while the upgraded-semaphore test waits for the train to
 * stop and checks where it came to rest.
 */
using System.Linq;
using System.Collections;
using Game;
using Game.Automation;
using Game.Board;
using Game.Board.Build;
using Game.Contract;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;
using Node = Game.Railroad.Node;

namespace IntegrationTests
{
    public class AutomationTest : BaseIntegrationTest
    {
        /// <summary>
        /// A static constructor runs before the first instance is created, so the level name is
        /// already set when Setup loads the scene for any test in this class.
        /// </summary>
        static AutomationTest()
        {
            Game.LevelConfiguration.CurrentLevel = "test/automationTest";
        }

        #region Boilerplate

        /// <summary>
        /// Loads the Main scene through the base class before each test; each test body then calls
        /// SetupScene to pick up the controller and repositories of the fresh scene.
        /// </summary>
        [SetUp]
        public void Setup()
        {
            base.Setup();
        }

        #endregion

        /// <summary>
        /// Checks that a train held by a station-stop automation at Central, with semaphores and
        /// switches preset in that automation, still runs through to its sink.
        /// </summary>
        [UnityTest]
        public IEnumerator TrainStoppedTurnSemaphoreGreen()
        {
            SetupScene();

            // Activates the whole board and confirms the level defines exactly three stations
            // before two of them are looked up by name.
            GameController.GameBoard.ActivateAll();
            Assert.AreEqual(3, StationRepository.GetStationsCount());
            var east = StationRepository.GetStationByName("East End");
            var central = StationRepository.GetStationByName("Central");

            // A westbound train that passes Central and East End, made of one locomotive and two
            // passenger cars.
            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", System.TimeSpan.Zero, RailroadDirection.West)
                .WithPass(central, 1)
                .WithPass(east, 1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();

            // The numeric arguments are the same in every contract here except the second contract
            // in TrainOtherStopped, which passes 300 in place of 200.
            var contract = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain, TrainType.COMMUTER,
                ReuseMode.ARRIVE_EXIT, 200, true,
                System.TimeSpan.FromHours(0), 1, 2000, 400, 100);

            // We hold on central of course.
            var automation = new TrainAutomation(TrainAutomation.AutomationType.StationStop)
            {
                Station = central
            };
            contract.Automation.Add(automation);

            // Semaphore nodes are named Node:Semaphore:column:row, as GetBoardSemaphore builds the
            // path, so this is the semaphore at column 14, row 4.
            var t1 = GameController.NodeRepository.GetNodeByName("Node:Semaphore:14:4") as Semaphore;
            // Each semaphore entry asks for its semaphore to be in the Allocated state; the three
            // entries cover columns 14, 16 and 9 on row 4.
            var entry = new ManualSemaphoreAutomationEntry(t1)
            {
                State = Node.State.Allocated
            };
            automation.Entries.Add(entry);
            t1 = GameController.NodeRepository.GetNodeByName("Node:Semaphore:16:4") as Semaphore;
            entry = new ManualSemaphoreAutomationEntry(t1)
            {
                State = Node.State.Allocated
            };
            automation.Entries.Add(entry);
            t1 = GameController.NodeRepository.GetNodeByName("Node:Semaphore:9:4") as Semaphore;
            entry = new ManualSemaphoreAutomationEntry(t1)
            {
                State = Node.State.Allocated
            };
            automation.Entries.Add(entry);

            var c1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:8,4-9,4") as Connection;
            var c2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            var s1 = GameController.NodeRepository.GetNodeByName("Node:Switch:8:4") as Switch;
            // A switch entry lists the two Connection objects the switch is to join; both switch
            // entries use the same second track.
            var entry2 = new SwitchAutomationEntry(s1)
            {
                Connected = new[] { c1, c2 }
            };
            automation.Entries.Add(entry2);
            c1 = GameController.NodeRepository.GetNodeByName("Node:Track:4:5,1-7,3") as Connection;
            c2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            s1 = GameController.NodeRepository.GetNodeByName("Node:Switch:7:3") as Switch;
            entry2 = new SwitchAutomationEntry(s1)
            {
                Connected = new[] { c1, c2 }
            };
            automation.Entries.Add(entry2);

            // There is no frame limit on this wait; it yields end-of-frame until the train
            // controller lists at least one train.
            while (!GameController.TrainController.Trains.Any())
            {
                yield return new WaitForEndOfFrame();
            }

            // Takes the first listed train as the one under test.
            var train = GameController.TrainController.Trains.First();

            // Game time is sped up before the run is awaited.
            GameController.TimeController.TimeFaster();
            // The do-while yields one frame before testing InSink, then tests again after every
            // later frame.
            do
            {
                yield return null;
            }
            while (!train.InSink);

            // Should be arrived and alive.
            c1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:0,1-5,1") as Connection;
            // Single throws unless the train occupies exactly one node, and that node must be the
            // Sink endpoint of the named track, so a train on several nodes or anywhere else fails
            // the test.
            Assert.IsTrue(train.OccupiedNodes.Single() == c1.EndPoints.OfType<Sink>().First());
            yield return null;
        }

        /// <summary>
        /// The same setup as the green case, except that the semaphore at column 9, row 4 is
        /// allocated through the manual routing controller before its entry is added; the expected
        /// outcome is still arrival at the sink.
        /// </summary>
        [UnityTest]
        public IEnumerator TrainStoppedTurnSemaphoreRed()
        {
            SetupScene();

            GameController.GameBoard.ActivateAll();
            Assert.AreEqual(3, StationRepository.GetStationsCount());
            var east = StationRepository.GetStationByName("East End");
            var central = StationRepository.GetStationByName("Central");

            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", System.TimeSpan.Zero, RailroadDirection.West)
                .WithPass(central, 1)
                .WithPass(east, 1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();

            var contract = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain, TrainType.COMMUTER,
                ReuseMode.ARRIVE_EXIT, 200, true,
                System.TimeSpan.FromHours(0), 1, 2000, 400, 100);

            // We hold on central of course.
            var automation = new TrainAutomation(TrainAutomation.AutomationType.StationStop)
            {
                Station = central
            };
            contract.Automation.Add(automation);

            var t1 = GameController.NodeRepository.GetNodeByName("Node:Semaphore:14:4") as Semaphore;
            var entry = new ManualSemaphoreAutomationEntry(t1)
            {
                State = Node.State.Allocated
            };
            automation.Entries.Add(entry);
            t1 = GameController.NodeRepository.GetNodeByName("Node:Semaphore:16:4") as Semaphore;
            entry = new ManualSemaphoreAutomationEntry(t1)
            {
                State = Node.State.Allocated
            };
            automation.Entries.Add(entry);
            t1 = GameController.NodeRepository.GetNodeByName("Node:Semaphore:9:4") as Semaphore;
            // Allocating this semaphore before the automation runs is the only difference from the
            // previous test.
            GameController.ManualRoutingController.AllocateSemaphore(t1);
            entry = new ManualSemaphoreAutomationEntry(t1)
            {
                State = Node.State.Allocated
            };
            automation.Entries.Add(entry);

            var c1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:8,4-9,4") as Connection;
            var c2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            var s1 = GameController.NodeRepository.GetNodeByName("Node:Switch:8:4") as Switch;
            var entry2 = new SwitchAutomationEntry(s1)
            {
                Connected = new[] { c1, c2 }
            };
            automation.Entries.Add(entry2);
            c1 = GameController.NodeRepository.GetNodeByName("Node:Track:4:5,1-7,3") as Connection;
            c2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            s1 = GameController.NodeRepository.GetNodeByName("Node:Switch:7:3") as Switch;
            entry2 = new SwitchAutomationEntry(s1)
            {
                Connected = new[] { c1, c2 }
            };
            automation.Entries.Add(entry2);

            while (!GameController.TrainController.Trains.Any())
            {
                yield return new WaitForEndOfFrame();
            }

            var train = GameController.TrainController.Trains.First();

            GameController.TimeController.TimeFaster();
            do
            {
                yield return null;
            }
            while (!train.InSink);

            // Should be arrived and alive.
            c1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:0,1-5,1") as Connection;
            Assert.IsTrue(train.OccupiedNodes.Single() == c1.EndPoints.OfType<Sink>().First());
            yield return null;
        }

        /// <summary>
        /// The same setup again, but the semaphore at 9:4 is changed to the Auto type before its
        /// entry is added, and the test expects the train to come to rest rather than reach the
        /// sink.
        /// </summary>
        [UnityTest]
        public IEnumerator TrainStoppedUpgradedSemaphore()
        {
            SetupScene();

            GameController.GameBoard.ActivateAll();
            Assert.AreEqual(3, StationRepository.GetStationsCount());
            var east = StationRepository.GetStationByName("East End");
            var central = StationRepository.GetStationByName("Central");

            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", System.TimeSpan.Zero, RailroadDirection.West)
                .WithPass(central, 1)
                .WithPass(east, 1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();

            var contract = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain, TrainType.COMMUTER,
                ReuseMode.ARRIVE_EXIT, 200, true,
                System.TimeSpan.FromHours(0), 1, 2000, 400, 100);

            // We hold on central of course.
            var automation = new TrainAutomation(TrainAutomation.AutomationType.StationStop)
            {
                Station = central
            };
            contract.Automation.Add(automation);

            var t1 = GameController.NodeRepository.GetNodeByName("Node:Semaphore:14:4") as Semaphore;
            var entry = new ManualSemaphoreAutomationEntry(t1)
            {
                State = Node.State.Allocated
            };
            automation.Entries.Add(entry);
            t1 = GameController.NodeRepository.GetNodeByName("Node:Semaphore:16:4") as Semaphore;
            entry = new ManualSemaphoreAutomationEntry(t1)
            {
                State = Node.State.Allocated
            };
            automation.Entries.Add(entry);
            t1 = GameController.NodeRepository.GetNodeByName("Node:Semaphore:9:4") as Semaphore;
            // After the type change, the matching board object is refreshed before the automation
            // entry for this node is created.
            t1.Type = Semaphore.SemaphoreType.Auto;
            t1.BoardSemaphore.Refresh();
            entry = new ManualSemaphoreAutomationEntry(t1)
            {
                State = Node.State.Allocated
            };
            automation.Entries.Add(entry);

            var c1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:8,4-9,4") as Connection;
            var c2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            var s1 = GameController.NodeRepository.GetNodeByName("Node:Switch:8:4") as Switch;
            var entry2 = new SwitchAutomationEntry(s1)
            {
                Connected = new[] { c1, c2 }
            };
            automation.Entries.Add(entry2);
            c1 = GameController.NodeRepository.GetNodeByName("Node:Track:4:5,1-7,3") as Connection;
            c2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            s1 = GameController.NodeRepository.GetNodeByName("Node:Switch:7:3") as Switch;
            entry2 = new SwitchAutomationEntry(s1)
            {
                Connected = new[] { c1, c2 }
            };
            automation.Entries.Add(entry2);

            while (!GameController.TrainController.Trains.Any())
            {
                yield return new WaitForEndOfFrame();
            }

            var train = GameController.TrainController.Trains.First();

            GameController.TimeController.TimeFaster();
            // The test waits until CurrentSpeed is no longer positive, checking after each frame,
            // starting with the first.
            do
            {
                yield return null;
            }
            while (train.CurrentSpeed > 0);

            // Should be parked on the semaphore.
            c1 = GameController.NodeRepository.GetNodeByName("Node:AutoBlock:9:4") as Connection;
            // Only the first listed occupied node is compared, so the train may span more nodes;
            // that node must be the AutoBlock node with the same 9:4 suffix as the upgraded
            // semaphore.
            Assert.AreEqual(c1, train.OccupiedNodes.First());
            yield return null;
        }

        /// <summary>
        /// Checks an OtherStation automation, where the first train's automation names Coach Yard
        /// and a second, eastbound contract that stops there; the first train must still reach its
        /// sink.
        /// </summary>
        [UnityTest]
        public IEnumerator TrainOtherStopped()
        {
            SetupScene();

            GameController.GameBoard.ActivateAll();
            Assert.AreEqual(3, StationRepository.GetStationsCount());
            var east = StationRepository.GetStationByName("East End");
            var central = StationRepository.GetStationByName("Central");
            var coach = StationRepository.GetStationByName("Coach Yard");

            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", System.TimeSpan.Zero, RailroadDirection.West)
                .WithPass(central, 1)
                .WithPass(east, 1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();

            var contract = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain, TrainType.COMMUTER,
                ReuseMode.ARRIVE_EXIT, 200, true,
                System.TimeSpan.FromHours(0), 1, 2000, 400, 100);

            // The second train runs east and uses WithStop rather than WithPass, stopping at Coach
            // Yard and then East End.
            var scheduledTrain2 = new ScheduledTrainBuilder("Os 2000", System.TimeSpan.Zero, RailroadDirection.East)
                .WithStop(coach, 1)
                .WithStop(east, 1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();

            var contract2 = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain2, TrainType.COMMUTER,
                ReuseMode.ARRIVE_EXIT, 300, true,
                System.TimeSpan.FromHours(0), 1, 2000, 400, 100);

            // First will wait on a station stop on a station where second also stops.
            var automation = new TrainAutomation(TrainAutomation.AutomationType.OtherStation)
            {
                Station = coach,
                OtherTrain = contract2
            };
            // This automation names Coach Yard and the second contract, linking the first train's
            // hold to that other train.
            contract.Automation.Add(automation);

            var t1 = GameController.NodeRepository.GetNodeByName("Node:Semaphore:14:4") as Semaphore;
            var entry = new ManualSemaphoreAutomationEntry(t1)
            {
                State = Node.State.Allocated
            };
            automation.Entries.Add(entry);
            t1 = GameController.NodeRepository.GetNodeByName("Node:Semaphore:16:4") as Semaphore;
            entry = new ManualSemaphoreAutomationEntry(t1)
            {
                State = Node.State.Allocated
            };
            automation.Entries.Add(entry);
            t1 = GameController.NodeRepository.GetNodeByName("Node:Semaphore:9:4") as Semaphore;
            entry = new ManualSemaphoreAutomationEntry(t1)
            {
                State = Node.State.Allocated
            };
            automation.Entries.Add(entry);

            var c1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:8,4-9,4") as Connection;
            var c2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            var s1 = GameController.NodeRepository.GetNodeByName("Node:Switch:8:4") as Switch;
            var entry2 = new SwitchAutomationEntry(s1)
            {
                Connected = new[] { c1, c2 }
            };
            automation.Entries.Add(entry2);
            c1 = GameController.NodeRepository.GetNodeByName("Node:Track:4:5,1-7,3") as Connection;
            c2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            s1 = GameController.NodeRepository.GetNodeByName("Node:Switch:7:3") as Switch;
            entry2 = new SwitchAutomationEntry(s1)
            {
                Connected = new[] { c1, c2 }
            };
            automation.Entries.Add(entry2);

            // Waits until at least two trains are listed before going on.
            while (GameController.TrainController.Trains.Count() < 2)
            {
                yield return new WaitForEndOfFrame();
            }

            // Trains are matched by their schedule's contract rather than by list order; NotNull
            // fails if none belongs to the first contract.
            var train = GameController.TrainController.Trains.FirstOrDefault(value => value.Schedule.Contract.Equals(contract));
            Assert.NotNull(train);
            GameController.TimeController.TimeFaster();
            do
            {
                yield return null;
            }
            while (!train.InSink);

            // Should be arrived and alive.
            c1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:0,1-5,1") as Connection;
            // Only the first train's final position is asserted; the second train is not checked.
            Assert.IsTrue(train.OccupiedNodes.Single() == c1.EndPoints.OfType<Sink>().First());
            yield return null;
        }
    }
}
