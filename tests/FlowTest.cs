/*
 * Plays whole scenes through menus and the board to cover clock speeds and pausing, game over and
 * restart, and saving and loading from the pause menu and directly. It also walks through the
 * first tutorial's route steps, the debug panel, timetable hand-out and library trains. Steps act
 * through buttons found by hierarchy path or through the routing controller, and yield frames so
 * the clock and hints move on. The helpers at the end look nodes up by name and turn each node's
 * name, allocation state and semaphore flag into a string. That lets the whole board be compared
 * across a save and load regardless of order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Railroad;
using Game.Schedule;
using Game.Time;
using InputControl;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.TestTools;
using UnityEngine.UI;

namespace IntegrationTests
{
    public class FlowTest : BaseIntegrationTest
    {
        [SetUp]
        public new void Setup()
        {
            // The level name is set before base.Setup runs, so Setup and the scene the runner
            // loads afterwards both use the campaign.
            Game.LevelConfiguration.CurrentLevel = "campaign";
            base.Setup();
        }

        [UnityTest]
        public IEnumerator GameStartsOnCampaignAndClockRuns()
        {
            SetupScene();
            yield return null;
            var clock = GameController.TimeController;
            var start = clock.CurrentTime;
            // The pause menu is opened and then closed with Resume. The clock must still read the
            // start time because no train has entered yet.
            GameController.InputController.PauseController.TogglePauseMenu();
            Click("Canvas/Pause Controller/Pause Menu/Resume");
            yield return null;
            Assert.AreEqual("campaign", GameController.LevelController.CurrentLevel.Name);
            Assert.AreEqual(start, clock.CurrentTime, "the campaign waits for its first train");

            // The single waiting train is clicked and sent to the first offered track. Thirty
            // frames later exactly one train runs and the clock has moved.
            GameController.InputController.ScheduledTrainClicked(GameController.TrainController.WaitingToEnter.Single());
            GameController.DetailPanel.TrainInfo.TrackButtons[0].onClick.Invoke();
            for (var i = 0; i < 30; i++)
            {
                yield return null;
            }

            Assert.AreEqual(1, GameController.TrainController.Trains.Count());
            Assert.Greater(clock.CurrentTime, start);
        }

        [UnityTest]
        public IEnumerator TimeButtonsAndPauseMenuChangeClock()
        {
            SetupScene();
            var clock = GameController.TimeController;
            var pause = GameController.InputController.PauseController;
            Click("Canvas/Time Buttons/Normal");
            // The advance over one frame at Normal speed is the baseline, and one frame after
            // Faster must advance further.
            var before = clock.CurrentTime;
            yield return null;
            var normal = clock.CurrentTime - before;
            Click("Canvas/Time Buttons/Faster");
            before = clock.CurrentTime;
            yield return null;
            Assert.Greater(clock.CurrentTime - before, normal);

            // Pause toggles: the first click freezes the clock over a frame, and the second lets
            // it run again.
            Click("Canvas/Time Buttons/Pause");
            before = clock.CurrentTime;
            yield return null;
            Assert.AreEqual(before, clock.CurrentTime);
            Click("Canvas/Time Buttons/Pause");
            yield return null;
            Assert.Greater(clock.CurrentTime, before);

            // Opening the pause menu also stops the clock. Resume hides the menu, and time moves
            // once more.
            pause.TogglePauseMenu();
            before = clock.CurrentTime;
            yield return null;
            Assert.IsTrue(pause.PauseMenu.activeSelf);
            Assert.AreEqual(before, clock.CurrentTime);
            Click("Canvas/Pause Controller/Pause Menu/Resume");
            yield return null;
            Assert.IsFalse(pause.PauseMenu.activeSelf);
            Assert.Greater(clock.CurrentTime, before);
        }

        [UnityTest]
        public IEnumerator ScoreAtZeroShowsGameOverAndRestartResetsLevel()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("level1");
            GameController.DecreasingScore.InitScore(1, (int) UnityEngine.Time.fixedTime);
            // The score starts at 1. WaitForSeconds makes the runner run frames until its game
            // clock is 31 seconds further on.
            yield return new WaitForSeconds(31);

            var modal = GameController.ModalDialog;
            Assert.IsTrue(modal.gameObject.activeSelf);
            Assert.AreEqual("Game Over", modal.Title.text);
            // A node is kept from before the restart so it can be checked afterwards that the node
            // found by the same name is a different object, showing the board was rebuilt.
            var node = Game.GameController.NodeRepository.GetNodes().First();

            // The dialog's first button restarts level1 with the clock at 8:00 and the score at
            // 30. The title changes only after one more frame.
            modal.Button1.onClick.Invoke();
            Assert.AreEqual("level1", GameController.LevelController.CurrentLevel.Name);
            Assert.AreEqual(new TimeSpan(8, 0, 0), GameController.TimeController.CurrentTime);
            Assert.AreEqual(30, GameController.DecreasingScore.Score);
            Assert.AreNotSame(node, Game.GameController.NodeRepository.GetNodeByName(node.Name));
            yield return null;
            Assert.AreNotEqual("Game Over", modal.Title.text);
        }

        [UnityTest]
        public IEnumerator PauseMenuSavesAndLoadsGame()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("tutorial1");
            GameController.TimeController.TimeFaster();
            // Neither this loop nor the last one in the test has a frame bound of its own, so only
            // the runner's frame cap ends a test whose hint never arrives.
            while (!Hint().StartsWith("To create next part"))
            {
                yield return null;
            }

            var pause = GameController.InputController.PauseController;
            pause.TogglePauseMenu();
            Click("Canvas/Pause Controller/Pause Menu/Save");
            // The time and node states are read right after the menu save, and a save makes the
            // Load button usable.
            var saved = GameController.TimeController.CurrentTime;
            var states = NodeStates();
            Assert.IsTrue(pause.LoadButton.interactable);
            Click("Canvas/Pause Controller/Pause Menu/Resume");

            // Building a route after the save changes node states, so the load below has something
            // to undo.
            Routing.SemaphoreLeftClicked(GetBoardSemaphore(3, 18));
            Routing.TrackLeftClicked(BoardTrackNamed("Node:Track:2:28,3-33,3"));
            yield return null;

            pause.TogglePauseMenu();
            Click("Canvas/Pause Controller/Pause Menu/Load");
            // Loading restores the saved time and exactly the saved node states, in any order, and
            // closes the pause menu.
            Assert.AreEqual(saved, GameController.TimeController.CurrentTime);
            CollectionAssert.AreEquivalent(states, NodeStates());
            Assert.IsFalse(pause.PauseMenu.activeSelf);

            // After the load the tutorial accepts the same route again and moves its hint on as
            // before.
            Routing.SemaphoreLeftClicked(GetBoardSemaphore(3, 18));
            Routing.TrackLeftClicked(BoardTrackNamed("Node:Track:2:28,3-33,3"));
            StringAssert.StartsWith("Great! You created the route", Hint());
            while (!Hint().StartsWith("Create route from Central platform #2"))
            {
                yield return null;
            }
        }

        [UnityTest]
        public IEnumerator SaveLoadKeepsSharedAndShuntingRoutes()
        {
            SetupScene();
            var interlocking = GameController.Interlocking;
            // Two paths are laid that share switch 22:2. After each path, Pass runs three of its
            // nodes through Occupied and back to Free, so the saved board holds partly released
            // routes over one switch.
            interlocking.CreatePath((Semaphore) NodeNamed("Node:Semaphore:20:2"), (Track) NodeNamed("Node:Track:2:22,2-31,2"), false);
            Pass("Node:Semaphore:20:2", "Node:Track:2:20,2-22,2", "Node:Switch:22:2");
            interlocking.CreatePath((Semaphore) NodeNamed("Node:Semaphore:24:3"), (Track) NodeNamed("Node:Track:2:15,2-20,2"), false);
            Pass("Node:Semaphore:24:3", "Node:Track:3:22,2-24,3", "Node:Switch:22:2");
            var states = NodeStates();
            SaveLoad();
            CollectionAssert.AreEquivalent(states, NodeStates());

            // Shunting is checked on a separate level. A train stopping at Central platform 2 is
            // added and a free locomotive is spawned on that platform, each followed by a frame,
            // before the shunting path (the true argument) is created.
            GameController.LevelController.LoadLevelFromFile("shuntingTest");
            var central = StationRepository.GetStationByName("Central");
            GameController.Timetable.AddTrain(new ScheduledTrainBuilder("Os 1000", new TimeSpan(8, 0, 0), RailroadDirection.East)
                .WithStop(central, 2).HavingLocomotive().Build());
            yield return null;
            GameController.SpawnFreeLocomotive(central.Tracks[2], RailroadDirection.West);
            yield return null;
            const string track = "Node:Track:2:8,2-13,2";
            Assert.IsNotNull(interlocking.CreatePath((Semaphore) NodeNamed("Node:Semaphore:6:2"), (Track) NodeNamed(track), true));
            SaveLoad();
            // After the round trip the track of the shunting path must still be in Shunting state.
            Assert.AreEqual(Node.State.Shunting, NodeNamed(track).AllocationState);
        }

        [UnityTest]
        public IEnumerator PauseMenuShowsWhyLevelRefusesSaving()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("level1");
            var pause = GameController.InputController.PauseController;
            pause.TogglePauseMenu();
            // The refusal line is put in front of the text shown before the click: if that text
            // read "X", it then reads "Saving is not supported for this level\nX".
            var info = pause.SaveInfo.text;
            Click("Canvas/Pause Controller/Pause Menu/Save");
            Assert.AreEqual("Saving is not supported for this level\n" + info, pause.SaveInfo.text);
            yield return null;
        }

        [UnityTest]
        public IEnumerator Tutorial1PlayedThroughItsRouteSteps()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("tutorial1");
            GameController.TimeController.TimeFaster();
            while (!Hint().StartsWith("To create next part"))
            {
                yield return null;
            }

            // Each click is checked against the hint it should bring, so a step the tutorial does
            // not accept fails right where it happens.
            Routing.SemaphoreLeftClicked(GetBoardSemaphore(3, 18));
            StringAssert.StartsWith("You can see one possible destination", Hint());
            Routing.TrackLeftClicked(BoardTrackNamed("Node:Track:2:28,3-33,3"));
            StringAssert.StartsWith("Great! You created the route", Hint());
            GameController.TimeController.TimeFaster();
            while (!Hint().StartsWith("Create route from Central platform #2"))
            {
                yield return null;
            }

            // This route is wrong on purpose, and the two right clicks on semaphores remove it
            // before the next hint.
            Routing.SemaphoreLeftClicked(GetBoardSemaphore(2, 18));
            Routing.TrackLeftClicked(BoardTrackNamed("Node:Track:2:28,3-33,3"));
            StringAssert.StartsWith("Assume this route was created by mistake", Hint());
            Routing.SemaphoreRightClicked(GetBoardSemaphore(3, 4));
            Routing.SemaphoreRightClicked(GetBoardSemaphore(2, 18));
            StringAssert.StartsWith("Create route from East End platform #1", Hint());
            Routing.SemaphoreLeftClicked(GetBoardSemaphore(3, 28));
            Routing.TrackLeftClicked(BoardTrackNamed("Node:Track:2:13,3-18,3"));
            StringAssert.StartsWith("Great! Now delete it!", Hint());
            // Deleting the last route finishes the tutorial. One frame later tutorial2 is the
            // current level, and one of its nodes can be found.
            Routing.SemaphoreRightClicked(GetBoardSemaphore(3, 28));
            yield return null;

            Assert.AreEqual("tutorial2", GameController.LevelController.CurrentLevel.Name);
            Assert.IsNotNull(NodeNamed("Node:Semaphore:52:4"));
        }

        [UnityTest]
        public IEnumerator DebugPanelAddsMoneyCompletesResearchAndSkipsCampaign()
        {
            SetupScene();
            var research = GameController.ResearchController;
            // Single throws unless the shunting research has exactly one item. Its points are
            // reset to 0 and it is started, so the debug button has something to complete.
            var item = research.ResearchProgress[Game.ResearchController.Research.Shunting].Single();
            item.Points = 0;
            research.StartResearch(item);
            var money = GameController.LevelController.Wallet.MoneyAmount;
            Assert.IsFalse(GameController.GameButtons.ContractsButton.interactable);

            GameController.GameButtons.ShowDebugPanel();
            // One frame passes after the debug panel is shown, because Click finds buttons with
            // GameObject.Find, which returns only active objects.
            yield return null;
            Click("Canvas/Debug Panel/Money");
            Click("Canvas/Debug Panel/Research");
            Click("Canvas/Debug Panel/Skip Campaign");

            // Money adds 10000, Research finishes the started item and clears CurrentResearch, and
            // Skip Campaign enables the contracts button.
            Assert.AreEqual(money + 10000, GameController.LevelController.Wallet.MoneyAmount);
            Assert.IsTrue(item.IsFinished());
            Assert.IsNull(research.CurrentResearch);
            Assert.IsTrue(GameController.GameButtons.ContractsButton.interactable);
        }

        [UnityTest]
        public IEnumerator ClockRules()
        {
            SetupScene();
            var eight = new TimeSpan(8, 0, 0);
            // The three cases fit adding the offset and rounding up to a whole minute. 8:00 plus 0
            // stays 8:00, plus one second becomes 8:01, and 8:00:30 plus one minute is 8:01:30,
            // which rounds up to 8:02.
            Assert.AreEqual(eight, TimeController.CeilToNextMinute(eight, TimeSpan.Zero));
            Assert.AreEqual(new TimeSpan(8, 1, 0), TimeController.CeilToNextMinute(eight, TimeSpan.FromSeconds(1)));
            Assert.AreEqual(new TimeSpan(8, 2, 0), TimeController.CeilToNextMinute(new TimeSpan(8, 0, 30), TimeSpan.FromMinutes(1)));

            var clock = GameController.TimeController;
            clock.TimeFast();
            yield return null;
            // After one frame at fast speed, TimeDelta is five times the engine's frame time,
            // within 1e-6. Pausing makes it 0 and resuming makes it positive.
            Assert.AreEqual(5 * UnityEngine.Time.deltaTime, clock.TimeDelta, 1e-6);
            clock.PauseTime();
            Assert.AreEqual(0, clock.TimeDelta);
            clock.ResumeTime();
            Assert.Greater(clock.TimeDelta, 0);
        }

        [UnityTest]
        public IEnumerator TimetableHandsOutEachDueTrainOnce()
        {
            SetupScene();
            var timetable = GameController.Timetable;
            var due = Schedule("Os 1", new TimeSpan(8, 10, 0));
            var later = Schedule("Os 2", new TimeSpan(9, 0, 0));
            // later is listed before due, yet at 8:30 due comes out, since later's time has not
            // come. Asking again returns null, so a train is handed out only once.
            timetable.SetTrains(new List<ScheduledTrain> { later, due });

            Assert.AreSame(due, timetable.NextToPrepare(new TimeSpan(8, 30, 0)));
            Assert.IsNull(timetable.NextToPrepare(new TimeSpan(8, 30, 0)));
            var past = Schedule("Os 3", new TimeSpan(7, 0, 0));
            // A train added afterwards whose time has already passed is still handed out. later
            // comes out when asked at exactly 9:00, so a time equal to the train's counts as due.
            timetable.AddTrain(past);
            Assert.AreSame(past, timetable.NextToPrepare(new TimeSpan(8, 30, 0)));
            Assert.AreSame(later, timetable.NextToPrepare(new TimeSpan(9, 0, 0)));
            yield return null;
        }

        [UnityTest]
        public IEnumerator SaveLoadRebuildsScheduledTrains()
        {
            SetupScene();
            var contract = GameController.ContractController.Contracts.First();
            var train = GameController.Timetable.ByContract(contract).Single();
            // Visits are flattened to strings before the round trip so they can be compared with
            // the rebuilt ones without touching the old objects.
            var visits = train.Visits.Select(v => v.Station.Name + v.From + v.Track.Name).ToList();

            SaveLoad();

            // The train found by Uuid after loading must be a new object with the same number,
            // speed, visits, vehicle types and contract number.
            var loaded = Game.GameController.ScheduledTrainRepository.GetTrainByUuid(train.Uuid);
            Assert.AreNotSame(train, loaded);
            Assert.AreEqual(train.ReportingNumber, loaded.ReportingNumber);
            Assert.AreEqual(train.MaxSpeed, loaded.MaxSpeed);
            CollectionAssert.AreEqual(visits, loaded.Visits.Select(v => v.Station.Name + v.From + v.Track.Name));
            CollectionAssert.AreEqual(train.Vehicles.Select(v => v.GetType()), loaded.Vehicles.Select(v => v.GetType()));
            Assert.AreEqual(contract.ContractNumber, loaded.Contract.ContractNumber);
            // The ConvertsTo link is rebuilt in both directions, and the loaded train is in the
            // timetable, still to be handed out at its own prepare time.
            Assert.AreEqual(train.ConvertsTo.Uuid, loaded.ConvertsTo.Uuid);
            Assert.AreSame(loaded, loaded.ConvertsTo.ConvertsFrom);
            Assert.AreSame(loaded, GameController.Timetable.NextToPrepare(loaded.PrepareTime));
            yield return null;
        }

        [UnityTest]
        public IEnumerator LibraryTrainsSetOffTowardsTheirDestination()
        {
            SetupScene();
            var trains = GameController.TrainController;
            var now = GameController.TimeController.CurrentTime;
            // the docks lie east of Dejvice, East End east of Central
            var toDejvice = Game.Level.TrainLibray.PortToDejvice("Fr1", now);
            trains.SpawnManuallyAcceptedTrain(toDejvice, 1);
            // The docks train spawned on track 1 must head west. After level1 loads, the Central
            // train spawned on track 3 must head east.
            Assert.AreEqual(RailroadDirection.West, trains.Trains.Single(t => t.Schedule == toDejvice).Direction);

            GameController.LevelController.LoadLevelFromFile("level1");
            var toEast = Game.Level.TrainLibray.CentralToEast("Os1", now);
            trains.SpawnManuallyAcceptedTrain(toEast, 3);
            Assert.AreEqual(RailroadDirection.East, trains.Trains.Single(t => t.Schedule == toEast).Direction);
            yield return null;
        }

        /// <summary>
        /// Looked up on every access, so after a level load it returns the controller present at
        /// that moment.
        /// </summary>
        private RoutingInputController Routing =>
            GameController.InputController.GetComponentInChildren<RoutingInputController>();

        private static void Click(string path)
        {
            // Find takes a hierarchy path and finds only active objects, so the menu or panel
            // holding the button must be open. The click runs the button's listeners at once,
            // without waiting a frame.
            GameObject.Find(path).GetComponent<Button>().onClick.Invoke();
        }

        private static Node NodeNamed(string name)
        {
            return Game.GameController.NodeRepository.GetNodeByName(name);
        }

        private static string[] NodeStates()
        {
            // Builds one string per node from its name, its allocation state and, for semaphores
            // only, IsActing. For other nodes the null from the cast adds nothing. AreEquivalent
            // on these arrays ignores order.
            return Game.GameController.NodeRepository.GetNodes()
                .Select(node => node.Name + node.AllocationState + (node as Semaphore)?.IsActing).ToArray();
        }

        private static void Pass(params string[] names)
        {
            // In the order given, each node goes to Occupied and then to Free, so it ends Free
            // after having been occupied.
            foreach (var node in names.Select(NodeNamed))
            {
                node.AllocationState = Node.State.Occupied;
                node.AllocationState = Node.State.Free;
            }
        }

        private static BoardTrack BoardTrackNamed(string name)
        {
            return ((Track) NodeNamed(name)).BoardTrack;
        }

        private static string Hint()
        {
            // Returns the text of the BoardDialog that FindObjectOfType finds, which is the hint
            // the tutorial tests wait on.
            return UnityEngine.Object.FindObjectOfType<BoardDialog>().DialogText.text;
        }

        private ScheduledTrain Schedule(string number, TimeSpan time)
        {
            // An eastbound schedule with a locomotive and a single stop at Dejvice platform 1, at
            // the given time.
            return new ScheduledTrainBuilder(number, time, RailroadDirection.East)
                .WithStop(StationRepository.GetStationByName("Dejvice"), 1).HavingLocomotive().Build();
        }
    }
}
