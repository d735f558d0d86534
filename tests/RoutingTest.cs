using System.Collections;
using System.Linq;
using Game.Board.Build;
using Game.Hud;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using InputControl;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;

namespace IntegrationTests
{
    public class RoutingTest : BaseBuildTest
    {
        private RoutingInputController routingInput;
        private TrainInfo trainInfo;

        [SetUp]
        public new void Setup()
        {
            Game.LevelConfiguration.CurrentLevel = "test/automationTest";
        }

        protected override void SetupScene()
        {
            base.SetupScene();
            routingInput = Object.FindObjectOfType<RoutingInputController>();
            trainInfo = GameController.DetailPanel.TrainInfo;
        }

        [UnityTest]
        public IEnumerator ManualSemaphoreAllocatedAndReleasedByClick()
        {
            SetupScene();
            var boardSemaphore = GetBoardSemaphore(4, 16);
            var track = GetBoardTrackFromGrid(4, 15).Track;

            routingInput.SemaphoreLeftClicked(boardSemaphore);
            yield return null;
            Assert.AreEqual(Node.State.Allocated, boardSemaphore.Semaphore.AllocationState);
            Assert.AreEqual(Node.State.Allocated, track.AllocationState);

            routingInput.SemaphoreRightClicked(boardSemaphore);
            yield return null;
            Assert.AreEqual(Node.State.Free, boardSemaphore.Semaphore.AllocationState);
            Assert.AreEqual(Node.State.Free, track.AllocationState);
        }

        [UnityTest]
        public IEnumerator SwitchThrownByClickUnlessAllocated()
        {
            SetupScene();
            var boardSwitch = Cell(4, 8).GetBoardSwitch();
            var connected = boardSwitch.Switch.Connected;

            routingInput.SwitchLeftClicked(boardSwitch);
            CollectionAssert.AreNotEquivalent(connected, boardSwitch.Switch.Connected);

            Assert.IsNotNull(GameController.Interlocking.CreatePath(GetBoardSemaphore(3, 6).Semaphore,
                GetBoardTrackFromGrid(4, 18).Track, false));
            connected = boardSwitch.Switch.Connected;
            routingInput.SwitchLeftClicked(boardSwitch);
            yield return null;
            CollectionAssert.AreEquivalent(connected, boardSwitch.Switch.Connected);
        }

        [UnityTest]
        public IEnumerator RouteCreatedByClicksAndCancelledByRightClick()
        {
            SetupScene();
            var boardSemaphore = GetBoardSemaphore(3, 6);
            var route = new Node[] { Cell(4, 8).GetBoardSwitch().Switch, GetBoardTrackFromGrid(4, 15).Track,
                GetBoardTrackFromGrid(4, 18).Track };

            routingInput.SemaphoreLeftClicked(boardSemaphore);
            yield return null;
            routingInput.TrackLeftClicked(GetBoardTrackFromGrid(4, 18));
            yield return null;
            Assert.IsTrue(route.All(node => node.AllocationState == Node.State.Allocated));

            routingInput.SemaphoreRightClicked(boardSemaphore);
            yield return null;
            Assert.IsTrue(route.All(node => node.AllocationState == Node.State.Free));
        }

        [UnityTest]
        public IEnumerator WaitingTrainLetInOnChosenPlatform()
        {
            SetupScene();
            var central = LoadShuntingTest();
            central.AutoAccept = false;
            var scheduledTrain = AddTrain(central, 2);
            yield return null;
            CollectionAssert.Contains(central.WaitingTrains, scheduledTrain);

            routingInput.ScheduledTrainClicked(scheduledTrain);
            yield return null;
            trainInfo.TrackButtons[0].onClick.Invoke();
            yield return null;

            Assert.AreSame(central.Tracks[1], GameController.TrainController.GetTrainBySchedule(scheduledTrain).Head);
            CollectionAssert.IsEmpty(central.WaitingTrains);
        }

        [UnityTest]
        public IEnumerator WaitingTrainNotLetInOnOccupiedPlatform()
        {
            SetupScene();
            var central = LoadShuntingTest();
            central.AutoAccept = false;
            GameController.TrainController.SpawnFreeLocomotive(central.Tracks[1], RailroadDirection.West);
            var scheduledTrain = AddTrain(central, 1);
            yield return null;

            routingInput.ScheduledTrainClicked(scheduledTrain);
            yield return null;
            Assert.IsFalse(trainInfo.TrackButtons[0].interactable);
            Assert.IsTrue(trainInfo.TrackButtons[1].interactable);

            central.AutoAccept = true;
            yield return null;
            Assert.AreSame(central.Tracks[2], GameController.TrainController.GetTrainBySchedule(scheduledTrain).Head);
        }

        [UnityTest]
        public IEnumerator TrainInfoChangesDirectionShuntsAndDetaches()
        {
            SetupScene();
            var central = LoadShuntingTest();
            var scheduledTrain = AddTrain(central, 2);
            yield return null;
            var train = GameController.TrainController.GetTrainBySchedule(scheduledTrain);
            routingInput.TrainLeftClicked(train.BoardTrain);
            yield return null;

            var direction = train.Direction;
            trainInfo.ChangeDirection.onClick.Invoke();
            Assert.AreEqual(direction.Opposite(), train.Direction);

            trainInfo.Shunting.onClick.Invoke();
            GameController.ModalDialog.Button1.onClick.Invoke();
            Assert.AreEqual(OperationMode.Shunting, train.OperationMode);

            trainInfo.Detach.onClick.Invoke();
            yield return null;
            Assert.IsFalse(train.Vehicles.OfType<Locomotive>().Any());
            Assert.AreEqual(2, train.Head.Trains.Count);
        }

        [UnityTest]
        public IEnumerator BulldozeNeverEndsOnPlatformOrSink()
        {
            SetupScene();
            GameController.LevelController.SwitchToBuildMode();
            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
            nodesCount = NodeRepository.GetNodes().Count;

            yield return LeftClick(1, 4);
            TestDestinationNotPresent(1, 2);
            yield return RightClick();
            yield return LeftClick(4, 3);
            TestDestinationNotPresent(4, 0);
            yield return LeftClick(4, 0);
            yield return null;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            TestCellTrack(4, 1, '-');
        }

        [UnityTest]
        public IEnumerator NoTrackBuiltOrBulldozedFromRoute()
        {
            SetupScene();
            Assert.IsNotNull(GameController.Interlocking.CreatePath(GetBoardSemaphore(3, 6).Semaphore,
                GetBoardTrackFromGrid(4, 18).Track, false));
            GameController.LevelController.SwitchToBuildMode();

            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Track);
            yield return LeftClick(4, 15);
            CollectionAssert.IsEmpty(GameController.GameGrid.GetBuildDestinations());

            GameController.GameGrid.SetTypeToBuild(GameGrid.TypeToBuild.Bulldoze);
            yield return LeftClick(3, 6);
            CollectionAssert.IsEmpty(GameController.GameGrid.GetBuildDestinations());
        }

        private Station LoadShuntingTest()
        {
            GameController.LevelController.LoadLevelFromFile("shuntingTest");
            return StationRepository.GetStationByName("Central");
        }

        private ScheduledTrain AddTrain(Station station, int track)
        {
            var scheduledTrain = new ScheduledTrainBuilder("Os 1000", new System.TimeSpan(8, 0, 0), RailroadDirection.East)
                .WithStop(station, track)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
            GameController.Timetable.AddTrain(scheduledTrain);
            return scheduledTrain;
        }

        private GridCell Cell(int row, int column)
        {
            return GameController.GameGrid.GetGridCell(row, column);
        }
    }
}
