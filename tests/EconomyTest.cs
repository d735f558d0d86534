/*
 * Checks the game's money, research and contract rules from the player's side. Each test sets up
 * the scene, uses the same buttons, board clicks and panels a player would, and then asserts the
 * wallet amount, track state, research unlock or contract status that results. The level is chosen
 * in SetUp, before the [UnityTest] runner loads the scene. SetupScene must run at the start of
 * each test because it fills the wallet and buttons fields the steps read. Several tests let game
 * time pass by yielding frames in bounded loops until a condition holds.
 */
using System;
using System.Collections;
using System.Linq;
using Game;
using Game.Contract;
using Game.Hud.Menu;
using Game.Railroad;
using Game.Schedule;
using Game.Score;
using InputControl;
using NUnit.Framework;
using UnityEngine.TestTools;
using UnityEngine.UI;

namespace IntegrationTests
{
    public class EconomyTest : BaseIntegrationTest
    {
        /// <summary>
        /// Assigned only in SetupScene and reassigned on each call, so it always refers to the
        /// wallet of the scene set up most recently.
        /// </summary>
        private CryptoCurrencyWallet wallet;
        private GameButtons buttons;

        [SetUp]
        public void SetCampaign()
        {
            // Set here so the level name is in place before the runner loads the pending scene,
            // which happens before the test body starts.
            LevelConfiguration.CurrentLevel = "campaign";
        }

        protected override void SetupScene()
        {
            // The base call comes first, and the two fields are read from GameController only
            // after it returns, so they point at the objects of the scene it has just built.
            base.SetupScene();
            wallet = GameController.LevelController.Wallet;
            buttons = GameController.GameButtons;
        }

        /// <summary>
        /// Looked up again on every access instead of being cached, so after another SetupScene or
        /// a level load it returns the routing controller that exists at that moment.
        /// </summary>
        private RoutingInputController RoutingInput =>
            GameController.InputController.GetComponentInChildren<RoutingInputController>();

        [UnityTest]
        public IEnumerator BuyingPlatformTakesItsPriceFromWallet()
        {
            SetupScene();
            // the campaign has bought Dejvice, Docks and Bubny: Holesovice, next to Bubny, costs 3 * 500
            var track = StationRepository.GetStationByName("Holesovice").Tracks[1];
            // The buy menu and its platform tool are chosen first, so the left clicks on the track
            // below act as purchases.
            buttons.BuyButton.onClick.Invoke();
            buttons.BuyButtons.BuyPlatformButton.onClick.Invoke();

            // 1499 is one short of the 1500 price, so the click must leave the track inactive and
            // the wallet untouched. With 10000 the same click activates the track and leaves 10000
            // - 1500 = 8500.
            wallet.InitWallet(1499);
            RoutingInput.TrackLeftClicked(track.BoardTrack);
            Assert.IsFalse(track.Active);
            Assert.AreEqual(1499, wallet.MoneyAmount);

            wallet.InitWallet(10000);
            RoutingInput.TrackLeftClicked(track.BoardTrack);
            Assert.IsTrue(track.Active);
            Assert.AreEqual(8500, wallet.MoneyAmount);
            yield return null;
        }

        [UnityTest]
        public IEnumerator UpgradingTrackRaisesItsSpeedForPrice()
        {
            SetupScene();
            GameController.ResearchController.CompleteResearch(ResearchController.Research.TrackSpeed);
            var track = StationRepository.GetStationByName("Dejvice").Tracks[1];
            // The price comes from the wallet's own formula, so the test does not depend on its
            // value.
            var price = CryptoCurrencyWallet.ConnectionUpgradePrice(track);
            var label = track.BoardTrack.Price.GetComponent<Button>();
            buttons.BuyButton.onClick.Invoke();
            buttons.BuyButtons.BuyTrackUpgradeButton.onClick.Invoke();

            // One below the price must change nothing: the speed stays 40 and the wallet keeps
            // price - 1. Exactly the price is enough: the speed rises to 70 and the wallet ends at
            // 0, so an amount equal to the cost is accepted.
            wallet.InitWallet(price - 1);
            label.onClick.Invoke();
            Assert.AreEqual(40, track.MaxSpeedKmph);
            Assert.AreEqual(price - 1, wallet.MoneyAmount);

            wallet.InitWallet(price);
            label.onClick.Invoke();
            Assert.AreEqual(70, track.MaxSpeedKmph);
            Assert.AreEqual(0, wallet.MoneyAmount);

            // the campaign's own purchase buys the platform whichever tool is chosen
            wallet.InitWallet(10000);
            Assert.IsTrue(GameController.BuyController.BuyStationTrack("Holesovice", 1).Active);
            yield return null;
        }

        [UnityTest]
        public IEnumerator ResearchProgressesAndUnlocksAutoSemaphore()
        {
            SetupScene();
            var item = ResearchController.ResearchIndex["ar"];
            var autoSemaphore = buttons.BuildButtons.BuildAutoSemaphoreButton;
            // The build menu is opened so the auto-semaphore button can be checked as disabled
            // before any research has run.
            buttons.BuildButton.onClick.Invoke();
            Assert.IsFalse(autoSemaphore.interactable);
            // a research started after a save and load still unlocks what it gates
            SaveLoad();

            buttons.ResearchButton.onClick.Invoke();
            // One frame passes after the research panel opens before its items are searched.
            // Single throws unless exactly one panel item shows this research, and clicking that
            // item makes it the current research.
            yield return null;
            buttons.ResearchPanel.GetComponentsInChildren<ResearchPanelItem>().Single(i => i.Item == item)
                .GetComponent<Button>().onClick.Invoke();
            Assert.AreSame(item, GameController.ResearchController.CurrentResearch);

            // If the item needs, say, 5 points, four Advance calls must leave the button disabled
            // and the fifth must enable it and clear CurrentResearch. So exactly PointsNeeded
            // calls finish the research.
            for (var i = 0; i < item.PointsNeeded - 1; i++)
            {
                GameController.ResearchController.Advance();
            }
            Assert.IsFalse(autoSemaphore.interactable);
            GameController.ResearchController.Advance();
            Assert.IsTrue(autoSemaphore.interactable);
            Assert.IsNull(GameController.ResearchController.CurrentResearch);

            // a new game starts its research afresh
            Setup();
            // One frame passes after Setup before SetupScene reassigns buttons. The check reads
            // the button through that field, not through the autoSemaphore taken from the earlier
            // game.
            yield return null;
            SetupScene();
            buttons.BuildButton.onClick.Invoke();
            Assert.IsFalse(buttons.BuildButtons.BuildAutoSemaphoreButton.interactable);
        }

        [UnityTest]
        public IEnumerator SaveLoadAfterLeavingCampaign()
        {
            SetupScene();
            // The debug level replaces the campaign before the round trip, and Central being
            // active afterwards shows the restored game is that level.
            GameController.LevelController.LoadLevelFromFile("debug");
            SaveLoad();
            Assert.IsTrue(StationRepository.GetStationByName("Central").Active);

            // a load reads the save it names, not the one made last
            GameController.Save("named");
            var saved = GameController.TimeController.CurrentTime;
            // The frame between the two saves lets the clock move, so the "named" and "other"
            // saves can hold different times. Loading "named" must bring back the time read right
            // after that save.
            yield return null;
            GameController.Save("other");
            GameController.Load("named");
            Assert.AreEqual(saved, GameController.TimeController.CurrentTime);
        }

        [UnityTest]
        public IEnumerator NewContractRunsItsTrialOnChosenPlatform()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("debug");
            // The runner steps a yielded enumerator on its own stack, so the helper, including its
            // frame, finishes before this test goes on.
            yield return ContractsPanelWithoutAutoAccept();
            var frames = 0;
            // Waits at most ten frames. frames passes the check at 0 through 9, so the loop ends
            // after ten yields even if no contract has appeared.
            while (!GameController.ContractController.Contracts.Any() && frames++ < 10)
            {
                yield return null;
            }
            // the panel lists it in a frame and fills the item in the next
            yield return null;
            yield return null;
            // The first contract item in the panel is clicked, which shows it in the detail panel,
            // and the contract under test is then read from there.
            GameController.ContractsPanel.Content.transform.GetComponentInChildren<ContractsPanelItem>().GetComponent<Button>().onClick.Invoke();
            var details = GameController.DetailPanel.ContractDetails;
            var contract = details.Contract;
            Assert.AreEqual(ContractStatus.NEW, contract.Status);
            yield return null;

            // every station of the debug level has a free platform 1
            Assert.IsTrue(details.Track1.interactable);
            // Choosing platform 1 starts the trial: the contract moves from NEW to TRIAL, and its
            // prototype train, on a prototype schedule, is among the running trains.
            details.Track1.onClick.Invoke();
            Assert.AreEqual(ContractStatus.TRIAL, contract.Status);
            Assert.IsTrue(contract.Prototype.Schedule.IsPrototype);
            Assert.Contains(contract.Prototype, GameController.TrainController.Trains.ToList());
        }

        [UnityTest]
        public IEnumerator FinishedTrialOffersContractAndAcceptingSchedulesIt()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("prague");
            yield return ContractsPanelWithoutAutoAccept();
            var liben = StationRepository.GetStationByName("Liben");
            var wilson = StationRepository.GetStationByName("Wilson Station");
            var contract = new Contract(TrainType.FREIGHT, ReuseMode.SPAWN_DISAPPEAR, 500, new ContractedStationVisit(liben, false),
                new ContractedStationVisit(wilson, false, true), null, false, TimeSpan.FromHours(1), 3, TimeSpan.FromHours(9));
            GameController.ContractController.AddContract(contract);
            // Opening the hand-built contract's details and picking platform 1 a frame later
            // starts its trial. The route is then set from the semaphore at the end of Liben
            // platform 1 to Wilson Station platform 1.
            GameController.ContractsPanel.ContractClicked(contract);
            yield return null;
            GameController.DetailPanel.ContractDetails.Track1.onClick.Invoke();

            RoutingInput.SemaphoreLeftClicked(((Semaphore) liben.Tracks[1].EndPoints[0]).BoardSemaphore);
            RoutingInput.TrackLeftClicked(wilson.Tracks[1].BoardTrack);
            GameController.TimeController.TimeFaster();
            var modal = GameController.ModalDialog;
            var frames = 0;
            // Sped-up time gets up to 2000 frames for the trial to end and raise the modal dialog.
            while (!modal.gameObject.activeSelf && frames++ < 2000)
            {
                yield return null;
            }
            // While the dialog waits, the contract is still on trial and has no timetable entries.
            // Pressing the first button accepts it, and only then do entries for it appear.
            Assert.AreEqual("Contract Conditions", modal.Title.text);
            Assert.AreEqual(ContractStatus.TRIAL, contract.Status);
            Assert.IsEmpty(GameController.Timetable.ByContract(contract));

            modal.Button1.onClick.Invoke();
            Assert.AreEqual(ContractStatus.ACCEPTED, contract.Status);
            Assert.IsNotEmpty(GameController.Timetable.ByContract(contract));
        }

        [UnityTest]
        public IEnumerator RejectingActiveContractCostsPenalty()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("debug");
            var schedule = new ScheduledTrainBuilder("Os 1000", GameController.TimeController.CurrentTime, RailroadDirection.West)
                .WithPass(StationRepository.GetStationByName("Central"), 1)
                .WithPass(StationRepository.GetStationByName("East End"), 1)
                .HavingLocomotive()
                .Build();
            var contract = GameController.ContractController.CreateAcceptedContractFromSchedule(schedule, TrainType.COMMUTER,
                ReuseMode.ARRIVE_EXIT, 200, true, TimeSpan.FromHours(1), 3, 2000, 400, 100);
            var frames = 0;
            // The contract is created already accepted, and the test waits up to 2000 frames for
            // it to turn ACTIVE. The wallet is set after the wait, so money earned meanwhile
            // cannot change the expected amount.
            while (contract.Status != ContractStatus.ACTIVE && frames++ < 2000)
            {
                yield return null;
            }
            wallet.InitWallet(10000);

            GameController.ContractsPanel.ContractClicked(contract);
            // Reject asks for confirmation and the dialog's first button gives it. The wallet then
            // holds 10000 - 3 * 2000 = 4000, and the contract is gone from the controller.
            GameController.DetailPanel.ContractDetails.Reject.onClick.Invoke();
            GameController.ModalDialog.Button1.onClick.Invoke();
            Assert.AreEqual(ContractStatus.REJECTED, contract.Status);
            Assert.AreEqual(10000 - 3 * 2000, wallet.MoneyAmount);
            Assert.IsFalse(GameController.ContractController.Contracts.Contains(contract));
        }

        [UnityTest]
        public IEnumerator TrainWithoutContractLeavesForFree()
        {
            SetupScene();
            wallet.InitWallet(10000);
            var track = (Track) GameController.NodeRepository.GetNodeByName("Node:Track:2:22,2-31,2");
            // A middle click on this track creates a train numbered "xxxx". Single throws unless
            // exactly one such train exists.
            RoutingInput.TrackMiddleClicked(track.BoardTrack);
            var train = GameController.TrainController.Trains.Single(t => t.Schedule.ReportingNumber == "xxxx");
            // the track runs into the east sink, which disposes the train before its stop
            GameController.TimeController.TimeFaster();
            var frames = 0;
            // Up to 2000 frames are allowed for the train to leave the list. It must have ended in
            // the sink with the wallet still at 10000, so no payment or penalty was taken.
            while (GameController.TrainController.Trains.Contains(train) && frames++ < 2000)
            {
                yield return null;
            }
            Assert.IsTrue(train.InSink);
            Assert.AreEqual(10000, wallet.MoneyAmount);
        }

        [UnityTest]
        public IEnumerator UnansweredOfferExpires()
        {
            SetupScene();
            GameController.LevelController.LoadLevelFromFile("debug");
            yield return ContractsPanelWithoutAutoAccept();
            var now = GameController.TimeController.CurrentTime;
            var central = StationRepository.GetStationByName("Central");
            var west = StationRepository.GetStationByName("West End");
            // Both contracts share a deadline one minute ahead. Only trial is put on trial, on
            // platform 1, while offer stays unanswered.
            var offer = new Contract(TrainType.FREIGHT, ReuseMode.SPAWN_DISAPPEAR, 501, new ContractedStationVisit(central, false),
                new ContractedStationVisit(west, false, true), null, false, TimeSpan.FromHours(1), 3, now + TimeSpan.FromMinutes(1));
            var trial = new Contract(TrainType.FREIGHT, ReuseMode.SPAWN_DISAPPEAR, 502, new ContractedStationVisit(west, false),
                new ContractedStationVisit(central, false, true), null, false, TimeSpan.FromHours(1), 3, now + TimeSpan.FromMinutes(1));
            GameController.ContractController.AddContract(offer);
            GameController.ContractController.AddContract(trial);
            GameController.ContractController.RunTrial(trial, 1);

            GameController.TimeController.TimeFaster();
            // This loop has no frame bound of its own, so only the runner's frame cap stops it. It
            // ends once game time is two minutes past now, one minute beyond both deadlines.
            while (GameController.TimeController.CurrentTime < now + TimeSpan.FromMinutes(2))
            {
                yield return null;
            }
            // The unanswered offer expires and is removed, while the contract on trial keeps TRIAL
            // past the same deadline.
            Assert.AreEqual(ContractStatus.EXPIRED, offer.Status);
            Assert.IsFalse(GameController.ContractController.Contracts.Contains(offer));
            Assert.AreEqual(ContractStatus.TRIAL, trial.Status);
        }

        // as the player does: open the contracts panel and switch its auto-accept off, so that offers wait for an answer
        private IEnumerator ContractsPanelWithoutAutoAccept()
        {
            buttons.ContractsButton.onClick.Invoke();
            // One frame passes after the panel opens before the auto-accept toggle is turned off.
            yield return null;
            GameController.ContractsPanel.AutoAcceptContracts.isOn = false;
        }
    }
}
