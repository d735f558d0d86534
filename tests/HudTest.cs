/*
 * Integration tests drive the in-game HUD through its click handlers and button onClick events,
 * then assert on the panels and texts that result. Each test loads a level through Load and yields
 * frames so that Unity updates run between an action and its assertions. Listed and
 * ListedContracts reduce a panel's item components to their reporting numbers or titles, so list
 * checks compare plain strings. Several tests speed up time and wait a fixed number of frames, so
 * their expected trains, counts and scores depend on how far the simulation gets within those
 * frames.
 */
using System;
using System.Collections;
using System.Linq;
using Game;
using Game.Contract;
using Game.Hud;
using Game.Hud.Menu;
using Game.Hud.StationInfo;
using Game.Railroad;
using Game.Schedule;
using InputControl;
using NUnit.Framework;
using UnityEngine.TestTools;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace IntegrationTests
{
    public class HudTest : BaseIntegrationTest
    {
        /// <summary>
        /// Reads GameController.DetailPanel on every access instead of caching it, so it stays
        /// pointed at the current controller's panel after a later Load.
        /// </summary>
        private DetailPanel DetailPanel => GameController.DetailPanel;

        /// <summary>
        /// SetupScene runs before the level file is read through GameController's level controller;
        /// a test that calls Load twice gets a new setup each time.
        /// </summary>
        private void Load(string level)
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile(level);
        }

        /// <summary>
        /// Yields null once per frame; used as `yield return Frames(n)` inside a UnityTest, it
        /// waits n frames, and with 0 it returns at once.
        /// </summary>
        private static IEnumerator Frames(int count)
        {
            for (var i = 0; i < count; i++)
            {
                yield return null;
            }
        }

        /// <summary>
        /// GetComponentsInChildren without includeInactive returns only active items, in hierarchy
        /// order, so CollectionAssert.AreEqual on the result also checks their order.
        /// </summary>
        private static string[] Listed(TrainList list)
        {
            return list.Content.transform.GetComponentsInChildren<TrainsPanelItem>().Select(item => item.ReportingNumber.text).ToArray();
        }

        /// <summary>
        /// Same collection as Listed, but over the contracts panel, and it reads each item's Title
        /// instead of a reporting number.
        /// </summary>
        private string[] ListedContracts()
        {
            return GameController.ContractsPanel.Content.transform.GetComponentsInChildren<ContractsPanelItem>()
                .Select(item => item.Title.text).ToArray();
        }

        [UnityTest]
        public IEnumerator TrainClickShowsTrainInfo()
        {
            Load("level1");
            yield return null;

            // Single() throws unless level1 has exactly one train at this point, which also makes
            // the expected name Os1811 unambiguous.
            Object.FindObjectOfType<RoutingInputController>().TrainLeftClicked(GameController.TrainController.Trains.Single().BoardTrain);

            // The train detail is expected in the left panel; a State text containing kmph shows
            // that a running speed is displayed.
            Assert.AreEqual(DetailPanel.Panel.Train, DetailPanel.LeftPanel);
            Assert.IsTrue(DetailPanel.TrainInfo.gameObject.activeSelf);
            Assert.AreEqual("Os1811", DetailPanel.TrainInfo.TrainName.text);
            StringAssert.Contains("kmph", DetailPanel.TrainInfo.State.text);
        }

        [UnityTest]
        public IEnumerator StationSignClickShowsStationInfoWithTimeline()
        {
            Load("level1");
            yield return null;

            // Invoking the sign's Button.onClick stands for a mouse click without going through
            // pointer input.
            StationRepository.GetStationByName("Central").StationSign.GetComponent<Button>().onClick.Invoke();

            var stationInfo = DetailPanel.StationInfo;
            Assert.IsTrue(stationInfo.gameObject.activeSelf);
            Assert.AreEqual("Station Central", stationInfo.StationName.text);
            var platforms = stationInfo.Timeline.PlatformsHolder.transform;
            // Central is expected to show six platform rows straight after the click, while its
            // train visits are only checked after one more frame.
            Assert.AreEqual(6, platforms.childCount);
            yield return null;
            Assert.IsNotEmpty(platforms.GetComponentsInChildren<TrainVisit>());
        }

        [UnityTest]
        public IEnumerator ShowContractButtonShowsContractOfWaitingTrain()
        {
            Load("campaign");
            yield return null;
            // Single() requires exactly one scheduled train waiting to enter campaign after its
            // first frame.
            var waiting = GameController.TrainController.WaitingToEnter.Single();
            GameController.InputController.ScheduledTrainClicked(waiting);

            DetailPanel.TrainInfo.ShowContract.onClick.Invoke();

            Assert.AreEqual(DetailPanel.Panel.Contract, DetailPanel.LeftPanel);
            Assert.IsTrue(DetailPanel.ContractDetails.gameObject.activeSelf);
            // The heading is built as "Contract #" followed by the waiting train's contract
            // number.
            Assert.AreEqual("Contract #" + waiting.Contract.ContractNumber, DetailPanel.ContractDetails.ContractName.text);
        }

        [UnityTest]
        public IEnumerator TrainsPanelListsWaitingTrainsAndTrainsAtSemaphore()
        {
            Load("level1");
            // With AutoAccept off at East End, the test expects Os2512 to still be waiting after
            // 240 frames at the faster speed.
            StationRepository.GetStationByName("East End").AutoAccept = false;
            GameController.GameButtons.TrainsButton.onClick.Invoke();
            GameController.TimeController.TimeFaster();
            yield return Frames(240);

            var panel = GameController.GameButtons.TrainsPanel;
            Assert.IsTrue(panel.gameObject.activeSelf);
            // AreEqual demands that Os2512 is the only waiting train, while the semaphore list
            // only has to contain Os1811 among possibly others.
            CollectionAssert.AreEqual(new[] { "Os2512" }, Listed(panel.WaitingToEnterList));
            CollectionAssert.Contains(Listed(panel.AtSemaphoreList), "Os1811");
        }

        [UnityTest]
        public IEnumerator ContractsPanelListsNewContractsAndSliderSwitchesToActive()
        {
            Load("campaign");
            var offer = new Contract(TrainType.COMMUTER, ReuseMode.ARRIVE_KEEP, 110,
                new ContractedStationVisit(StationRepository.GetStationByName("Dejvice"), TimeSpan.FromMinutes(1), false),
                new ContractedStationVisit(StationRepository.GetStationByName("Bubny"), TimeSpan.FromMinutes(1), true),
                null, true, TimeSpan.FromHours(1), 10, TimeSpan.FromHours(5));
            // The offer is added before the Contracts button opens the panel, and two frames pass
            // so the list is built before it is read.
            GameController.ContractController.AddContract(offer);
            GameController.GameButtons.ContractsButton.onClick.Invoke();
            yield return Frames(2);
            CollectionAssert.AreEqual(new[] { "#110" }, ListedContracts());
            // the listed item is a copy of the panel's prefab: its button works too
            GameController.ContractsPanel.Content.transform.GetComponentInChildren<ContractsPanelItem>().GetComponent<Button>().onClick.Invoke();
            // AreSame requires the detail panel to hold the very Contract instance that was added,
            // not an equal copy.
            Assert.AreSame(offer, DetailPanel.ContractDetails.Contract);

            // After RunTrial, a pointer press on the type slider (with null event data) switches
            // the panel to active contracts, where #110 only has to appear among them.
            GameController.ContractController.RunTrial(offer, 1);
            GameController.ContractsPanel.ContractTypeSlider.GetComponent<SliderClickChange>().OnPointerDown(null);
            yield return Frames(2);
            CollectionAssert.Contains(ListedContracts(), "#110");
        }

        [UnityTest]
        public IEnumerator RemainingTrainsAndScoreTexts()
        {
            Load("debug");
            yield return null;
            // The ScoreInfo found in the debug level is reused after level1 loads, so the later
            // assertions rely on this same object showing the new level's score.
            var scoreInfo = Object.FindObjectOfType<ScoreInfo>();
            StringAssert.StartsWith("Money: 0", scoreInfo.ScoreText.text);

            Load("level1");
            StationRepository.GetStationByName("East End").AutoAccept = false;
            GameController.TimeController.TimeFaster();
            // After 270 frames at the faster speed level1 is expected to show 13 remaining trains
            // and a score of 30.
            yield return Frames(270);
            Assert.AreEqual("Trains: 13", GameController.TimetableInfo.Text.text);
            Assert.AreEqual("Score: 30", scoreInfo.ScoreText.text);

            // let the waiting train in late: it stops a minute behind its timetable
            GameController.InputController.ScheduledTrainClicked(GameController.TrainController.WaitingToEnter.Single());
            // TrackButtons[0] lets the waiting train in on the first offered track; the expected
            // score falls by one, from 30 to 29, matching the delay line in Resume.
            DetailPanel.TrainInfo.TrackButtons[0].onClick.Invoke();
            yield return Frames(60);
            Assert.AreEqual("Score: 29", scoreInfo.ScoreText.text);
            StringAssert.Contains("Os2512: -1 for delay in East End", scoreInfo.Resume);

            // Disposing the first train that still has a next station is expected to reset the
            // shown score to 0.
            GameController.TrainController.DisposeTrain(GameController.TrainController.Trains.First(train => train.NextStation() != null));
            Assert.AreEqual("Score: 0", scoreInfo.ScoreText.text);
        }

        [UnityTest]
        public IEnumerator TrainInfoFollowsClickedTrainsAndOffersAutomationForContracts()
        {
            Load("level1");
            // Single() requires exactly one progress entry for AutomationStoppedStation; finishing
            // it makes automation research complete before any train is clicked.
            var research = GameController.ResearchController.ResearchProgress[ResearchController.Research.AutomationStoppedStation].Single();
            research.Finish();
            StationRepository.GetStationByName("Iron Falls").AutoAccept = false;
            GameController.TimeController.TimeFaster();
            yield return Frames(100);

            var waiting = GameController.TrainController.WaitingToEnter.Single();
            GameController.InputController.ScheduledTrainClicked(waiting);
            yield return null;
            Object.FindObjectOfType<RoutingInputController>().TrainLeftClicked(GameController.TrainController.Trains.First().BoardTrain);
            yield return null;
            // The Automation button's visibility for a level1 train without a contract is stored
            // here and only asserted at the end of the test.
            var automationWithoutContract = DetailPanel.TrainInfo.Automation.gameObject.activeSelf;
            // Clicking the waiting train again must switch the info back from the running train to
            // it.
            GameController.InputController.ScheduledTrainClicked(waiting);
            yield return null;
            Assert.AreEqual(waiting.ReportingNumber, DetailPanel.TrainInfo.TrainName.text);

            Load("campaign");
            yield return null;
            var contracted = GameController.TrainController.WaitingToEnter.Single();
            GameController.InputController.ScheduledTrainClicked(contracted);
            yield return null;
            DetailPanel.TrainInfo.Automation.onClick.Invoke();
            research.Points = 0;
            Assert.IsFalse(automationWithoutContract);
            // The automation panel must receive the same Contract object that belongs to
            // campaign's contracted waiting train.
            Assert.AreSame(contracted.Contract, GameController.GameButtons.AutomationPanel.Contract);
        }

        [UnityTest]
        public IEnumerator ModalDialogButtonsHideItAndRunTheirActions()
        {
            Load("tutorial1");
            var dialog = GameController.ModalDialog;
            // tutorial1 opens the modal dialog on load, so its title can be read without waiting a
            // frame.
            Assert.AreEqual("Welcome", dialog.Title.text);

            // Button2 is expected to load level1 and show the next dialog, titled Scoring; Button1
            // then only hides the dialog.
            dialog.Button2.onClick.Invoke();
            Assert.AreEqual("level1", GameController.LevelController.CurrentLevel.Name);
            Assert.AreEqual("Scoring", dialog.Title.text);

            dialog.Button1.onClick.Invoke();
            Assert.IsFalse(dialog.gameObject.activeSelf);
            yield return null;
        }

        [UnityTest]
        public IEnumerator StationShowsItsWaitingTrainWhichInfoFollowsOnceLetIn()
        {
            Load("campaign");
            yield return null;
            var waiting = GameController.TrainController.WaitingToEnter.Single();

            // Clicking the first station's sign shows its waiting train, whose state reads Waiting
            // before it is let in.
            waiting.FirstStation.StationSign.GetComponent<Button>().onClick.Invoke();
            Assert.AreEqual(waiting.ReportingNumber, DetailPanel.TrainInfo.TrainName.text);
            StringAssert.Contains("Waiting", DetailPanel.TrainInfo.State.text);

            DetailPanel.TrainInfo.TrackButtons[0].onClick.Invoke();
            yield return null;
            // Once let in, the info must hold the running train that GetTrainBySchedule maps to
            // the waiting schedule, and State switches to a speed.
            Assert.AreSame(GameController.TrainController.GetTrainBySchedule(waiting), DetailPanel.TrainInfo.Train);
            StringAssert.Contains("kmph", DetailPanel.TrainInfo.State.text);
        }

        [UnityTest]
        public IEnumerator TrialTrainShowsItsOriginWhileWaitingAndOnceItsStopsChange()
        {
            Load("level1");
            var falls = StationRepository.GetStationByName("Iron Falls");
            falls.AutoAccept = false;
            var contract = new Contract(TrainType.COMMUTER, ReuseMode.ARRIVE_KEEP, 110,
                new ContractedStationVisit(falls, TimeSpan.FromMinutes(1), false),
                new ContractedStationVisit(StationRepository.GetStationByName("Central"), TimeSpan.FromMinutes(1), true),
                null, true, TimeSpan.FromHours(1), 10, TimeSpan.FromHours(5));
            // Os1100 leaves at 8:00 westbound from the origin Prague, terminates at Iron Falls on
            // track 1 with a one-minute stop, and serves as the contract's prototype; Iron Falls
            // has AutoAccept off, so the train waits.
            var trial = new ScheduledTrainBuilder("Os1100", new TimeSpan(8, 0, 0), RailroadDirection.West).Origin("Prague")
                .WithTerminus(falls, 1, TimeSpan.FromMinutes(1)).PrototypeForContract(contract).HavingLocomotive().Build();
            GameController.Timetable.AddTrain(trial);
            yield return null;

            GameController.InputController.ScheduledTrainClicked(trial);
            yield return null;
            // The first destination row shows the origin as rich text with an italic "from".
            Assert.AreEqual("<i>from</i> Prague", FirstDestination());

            // let in, it runs until its stops change
            DetailPanel.TrainInfo.TrackButtons[0].onClick.Invoke();
            GameController.TimeController.TimeFaster();
            // After 40 frames at the faster speed the info must have moved on to the running train
            // and still list the origin first.
            yield return Frames(40);
            Assert.AreSame(GameController.TrainController.GetTrainBySchedule(trial), DetailPanel.TrainInfo.Train);
            Assert.AreEqual("<i>from</i> Prague", FirstDestination());

            // A local function may be declared after the statements that call it; it reads the
            // first Destination under the info's destination list.
            string FirstDestination() => DetailPanel.TrainInfo.Destinations.transform.GetComponentInChildren<Destination>().Dest.text;
        }

        // as in tutorial2: the shown train finishes and the next level loads
        [UnityTest]
        public IEnumerator ShownTrainFinishedAndNextLevelLoaded()
        {
            Load("tutorial2");
            // The added train ends at Iron Falls on track 2, so it is disposed once it finishes
            // there.
            var train = new ScheduledTrainBuilder("Os1100", new TimeSpan(8, 0, 0), RailroadDirection.West)
                .WithTerminus(StationRepository.GetStationByName("Iron Falls"), 2, TimeSpan.FromMinutes(1))
                .HavingLocomotive().Build();
            GameController.Timetable.AddTrain(train);
            GameController.TimeController.TimeFaster();
            yield return null;
            DetailPanel.ShowTrain(GameController.TrainController.GetTrainBySchedule(train));
            // The loop has no frame limit and waits as long as the shown train takes to finish.
            while (!train.Disposed)
            {
                yield return null;
            }

            // From tutorial2 the next level is expected to be level1, which is checked two frames
            // after loading.
            GameController.LoadNextLevel();
            yield return Frames(2);
            Assert.AreEqual("level1", GameController.LevelController.CurrentLevel.Name);
        }
    }
}
