/*
 * Routing and build-mode integration tests on the test/automationTest level, plus a few plain
 * tests of board geometry and topology. Setup picks the level before each test, and the overridden
 * SetupScene caches the RoutingInputController and TrainInfo found in the scene, so each test that
 * uses them calls SetupScene first. Tests simulate clicks on semaphores, switches, tracks and
 * trains through the controller and check node allocation states, switch connections and where
 * trains end up. Build tests rely on inherited grid-click helpers, while LoadShuntingTest,
 * AddTrain and Cell shorten level loading, train creation and grid lookups.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Board.Build;
using Game.Hud;
using Game.Railroad;
using Game.Schedule;
using Game.Topology;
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

        /// <summary>
        /// The references are looked up only after base setup has built the scene; until SetupScene
        /// runs, routingInput and trainInfo are null.
        /// </summary>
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

            // A left click on the semaphore at (4, 16) is expected to allocate both the semaphore
            // and the track at (4, 15); a right click frees both again.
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
            // A snapshot of the switch's connections before the click; AreNotEquivalent then shows
            // that one left click threw the switch.
            var connected = boardSwitch.Switch.Connected;

            routingInput.SwitchLeftClicked(boardSwitch);
            CollectionAssert.AreNotEquivalent(connected, boardSwitch.Switch.Connected);

            // A path from the semaphore at (3, 6) to the track at (4, 18) runs through this
            // switch, so the second click must leave its connections unchanged.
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
            // The nodes between the semaphore at (3, 6) and the track at (4, 18): the switch at
            // (4, 8) and the tracks at (4, 15) and (4, 18).
            var route = new Node[] { Cell(4, 8).GetBoardSwitch().Switch, GetBoardTrackFromGrid(4, 15).Track,
                GetBoardTrackFromGrid(4, 18).Track };

            // Clicking the semaphore and then the target track builds the route; a frame passes
            // after each click before the states are read.
            routingInput.SemaphoreLeftClicked(boardSemaphore);
            yield return null;
            routingInput.TrackLeftClicked(GetBoardTrackFromGrid(4, 18));
            yield return null;
            Assert.IsTrue(route.All(node => node.AllocationState == Node.State.Allocated));

            // A right click on the route's starting semaphore is expected to free every node of
            // the route.
            routingInput.SemaphoreRightClicked(boardSemaphore);
            yield return null;
            Assert.IsTrue(route.All(node => node.AllocationState == Node.State.Free));
        }

        [UnityTest]
        public IEnumerator WaitingTrainLetInOnChosenPlatform()
        {
            SetupScene();
            var central = LoadShuntingTest();
            // With AutoAccept off the train stays in Central's WaitingTrains until a track button
            // is pressed.
            central.AutoAccept = false;
            var scheduledTrain = AddTrain(central, 2);
            yield return null;
            CollectionAssert.Contains(central.WaitingTrains, scheduledTrain);

            routingInput.ScheduledTrainClicked(scheduledTrain);
            yield return null;
            trainInfo.TrackButtons[0].onClick.Invoke();
            yield return null;

            // In shuntingTest the first track button puts the train's head on central.Tracks[1],
            // and the waiting list empties.
            Assert.AreSame(central.Tracks[1], GameController.TrainController.GetTrainBySchedule(scheduledTrain).Head);
            CollectionAssert.IsEmpty(central.WaitingTrains);
        }

        [UnityTest]
        public IEnumerator WaitingTrainNotLetInOnOccupiedPlatform()
        {
            SetupScene();
            var central = LoadShuntingTest();
            central.AutoAccept = false;
            // A free locomotive occupies central.Tracks[1], so the first track button, which leads
            // there, must be disabled and the second enabled.
            GameController.TrainController.SpawnFreeLocomotive(central.Tracks[1], RailroadDirection.West);
            var scheduledTrain = AddTrain(central, 1);
            yield return null;

            routingInput.ScheduledTrainClicked(scheduledTrain);
            yield return null;
            Assert.IsFalse(trainInfo.TrackButtons[0].interactable);
            Assert.IsTrue(trainInfo.TrackButtons[1].interactable);

            // Turning AutoAccept back on lets the station admit the train itself; with Tracks[1]
            // occupied it is expected on Tracks[2] after one frame.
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
            // ChangeDirection flips the train to the opposite direction at once, without waiting a
            // frame.
            trainInfo.ChangeDirection.onClick.Invoke();
            Assert.AreEqual(direction.Opposite(), train.Direction);

            // Shunting mode is set only after Button1 of the modal dialog is pressed.
            trainInfo.Shunting.onClick.Invoke();
            GameController.ModalDialog.Button1.onClick.Invoke();
            Assert.AreEqual(OperationMode.Shunting, train.OperationMode);

            // After Detach the train has no Locomotive vehicle, and its head track carries two
            // trains.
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
            // Stores the node count before bulldozing so the end can check that nothing was
            // removed.
            nodesCount = NodeRepository.GetNodes().Count;

            // From (1, 4) the cell (1, 2) must not be offered as a destination; the right click
            // ends that selection before the next one starts.
            yield return LeftClick(1, 4);
            TestDestinationNotPresent(1, 2);
            yield return RightClick();
            yield return LeftClick(4, 3);
            TestDestinationNotPresent(4, 0);
            // Clicking (4, 0), which was not offered from (4, 3), is expected to leave the node
            // count unchanged and the track at (4, 1) in place.
            yield return LeftClick(4, 0);
            yield return null;

            Assert.AreEqual(nodesCount, NodeRepository.GetNodes().Count);
            TestCellTrack(4, 1, '-');
        }

        [UnityTest]
        public IEnumerator NoTrackBuiltOrBulldozedFromRoute()
        {
            SetupScene();
            // With a route allocated from (3, 6) to (4, 18), neither building track from (4, 15)
            // nor bulldozing from the semaphore at (3, 6) may offer any destination.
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

        [UnityTest]
        public IEnumerator TrainDrawnInItsPlaceThroughAutoBlockAndDarkInSink()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("campaign");
            GameController.GameBoard.ActivateAll();
            // A middle click on Bubny's track 2 adds a train, read back as the last entry of
            // Trains, which is then routed from the semaphore at (3, 29) to Holesovice's track 1.
            routingInput.TrackMiddleClicked(StationRepository.GetStationByName("Bubny").Tracks[2].BoardTrack);
            var train = GameController.TrainController.Trains.Last();
            routingInput.SemaphoreLeftClicked(GetBoardSemaphore(3, 29));
            routingInput.TrackLeftClicked(StationRepository.GetStationByName("Holesovice").Tracks[1].BoardTrack);
            GameController.TimeController.TimeFaster();
            var mesh = train.BoardTrain.TrainMesh.GetComponent<MeshFilter>().mesh;
            var locomotiveColor = GameController.Colors.LocomotiveColor;
            // The loop has no frame limit and checks the mesh each frame until the train reaches
            // the sink.
            while (!train.InSink)
            {
                yield return null;
                var colors = mesh.colors;
                // Vertices are split by whether their vertex color equals the locomotive color,
                // which needs the mesh's colors array to match its vertices index for index.
                var locomotive = mesh.vertices.Where((vertex, i) => colors[i] == locomotiveColor).ToList();
                var cars = mesh.vertices.Where((vertex, i) => colors[i] != locomotiveColor).ToList();
                if (locomotive.Any() && cars.Any())
                {
                    // eastbound: the cars are drawn behind the locomotive, not over it
                    Assert.LessOrEqual(cars.Max(vertex => vertex.x), locomotive.Min(vertex => vertex.x) + 0.01f);
                }
            }
            // Once the train is in the sink, its light holder must be inactive.
            Assert.IsFalse(train.BoardTrain.LightHolder.gameObject.activeSelf);
        }

        [Test]
        public void OverlayStartsAtTrackPointItsOffsetReaches()
        {
            // Traced: along points at x = 0, 96 and 192, Overlay(points, 96, 48) is expected to
            // return x = 96 and 144 (96 + 48), compared after subtracting TrainMetrics.Elevator
            // from each returned point.
            var points = new List<Vector3> { Vector3.zero, new Vector3(96, 0, 0), new Vector3(192, 0, 0) };
            CollectionAssert.AreEqual(new[] { new Vector3(96, 0, 0), new Vector3(144, 0, 0) },
                BoardConnection.Overlay(points, 96, 48).Select(point => point - TrainMetrics.Elevator));
        }

        [UnityTest]
        public IEnumerator AutoBlockLabelShowsEachTrainInTurn()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("tutorial2");
            var semaphore = GetBoardSemaphore(5, 15).Semaphore;
            var autoBlock = (AutoBlock) NodeRepository.GetNodeByName("Node:AutoBlock:21:4");
            GameController.TimeController.TimeFaster();
            for (var i = 0; i < 3; i++)
            {
                // Each pass adds a train at (5, 10), waits until a path from the semaphore at (5,
                // 15) to the auto block can be created, and then waits for the train to leave (5,
                // 10).
                routingInput.TrackMiddleClicked(GetBoardTrackFromGrid(5, 10));
                while (GameController.Interlocking.CreatePath(semaphore, autoBlock, false) == null)
                {
                    yield return null;
                }
                while (GetBoardTrackFromGrid(5, 10).Track.Trains.Any())
                {
                    yield return null;
                }
            }
            // Waits until the block holds three distinct non-null trains, so each label click has
            // a different train to show.
            while (autoBlock.TrainInBlock.Values.Where(train => train != null).Distinct().Count() < 3)
            {
                yield return null;
            }

            var shown = new HashSet<Game.Train.Train>();
            for (var i = 0; i < 3; i++)
            {
                // Three label clicks must put three different trains into the train info, counted
                // through the set.
                autoBlock.BoardAutoBlock.LabelClicked();
                shown.Add(trainInfo.Train);
            }
            Assert.AreEqual(3, shown.Count);
        }

        [Test]
        public void LevelLoadedAgainWiresOnlyItsOwnAutoBlocks()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("campaign");
            // Loading campaign twice must leave Bubny with exactly one neighbour connection, the
            // auto block at 29:3, so nodes from the first load are not wired in as well.
            GameController.LevelController.LoadLevelFromFile("campaign");
            var bubny = StationRepository.GetStationByName("Bubny");
            CollectionAssert.AreEqual(new[] { NodeRepository.GetNodeByName("Node:AutoBlock:29:3") },
                GameController.GameBoard.StationsTopology.NeighboursConnectionValues(bubny));
        }

        [Test]
        public void TrackWithFreeEndsSplitAndLookedAlong()
        {
            SetupScene();
            var board = GameController.GameBoard;
            // The track from (30, 0) to (34, 0) is split at (32, 0), so the semaphore's
            // connections give the two halves.
            var track = board.CreateTrack(new List<Vector2> { new Vector2(30, 0), new Vector2(34, 0) });
            var semaphore = board.SplitTrackWithSemaphore(new Vector2(32, 0), track.BoardTrack, Semaphore.SemaphoreType.Auto);
            var tracks = semaphore.Connections.ToArray();
            // Looking ahead from the first half through the semaphore must yield first half,
            // semaphore, second half, in that order.
            CollectionAssert.AreEqual(new Node[] { tracks[0], semaphore, tracks[1] }, tracks[0].NodesAhead(0, 1000, semaphore));

            // A switch at (36, 0) connected to a single track is expected to report itself
            // Incomplete.
            var @switch = board.CreateSwitch(new Vector2(36, 0));
            Node.Connect(@switch, board.CreateTrack(new List<Vector2> { new Vector2(36, 0), new Vector2(38, 0) }));
            Assert.IsTrue(@switch.Incomplete);
        }

        [Test]
        public void RouteWithoutMoveHasNoLengthAndNoWayHasNoRoute()
        {
            // Two nodes with no edges between them: a route from a to itself has distance 0, and a
            // to b has no route (null).
            var graph = new TopologyGraph<string, string>(new HashSet<TopologyNode<string, string>>
                { new TopologyNode<string, string>("a"), new TopologyNode<string, string>("b") });
            var distances = new DistanceMatrix<string, string>();
            distances.ConstructWithoutShunting(graph);
            Assert.AreEqual(0, distances.FindRoute("a", "a").Distance);
            Assert.IsNull(distances.FindRoute("a", "b"));
        }

        /// <summary>
        /// Loads shuntingTest into the current scene and returns its Central station.
        /// </summary>
        private Station LoadShuntingTest()
        {
            GameController.LevelController.LoadLevelFromFile("shuntingTest");
            return StationRepository.GetStationByName("Central");
        }

        /// <summary>
        /// Builds "Os 1000", eastbound at 8:00 with one stop at the given track, a locomotive and
        /// two passenger cars, and adds it to the timetable; the running train is later found with
        /// GetTrainBySchedule.
        /// </summary>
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

        /// <summary>
        /// Shorthand for the grid cell at the given row and column.
        /// </summary>
        private GridCell Cell(int row, int column)
        {
            return GameController.GameGrid.GetGridCell(row, column);
        }
    }
}
