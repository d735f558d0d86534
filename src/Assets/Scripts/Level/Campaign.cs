/*
 * Runs an endless economy campaign that unlocks gameplay in stages driven by game events. Start
 * buys the starter tracks and calls Step0. Each later StepN handler is an EventManager callback
 * that reacts only to one reporting number (or, for the last stage, a time limit), creates
 * contracts and then calls StepNRepeatable. StepNRepeatable records the stage in `step`, swaps the
 * event listeners and sets the UI state. Only `step` is saved, and Load replays the Repeatable
 * methods up to it through RunStep; that replay rebuilds listeners and UI but not contracts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Schedule;
using Game.Time;
using Game.Contract;
using NUnit.Framework;
using UnityEngine;

namespace Game.Level {
    public class Campaign : LevelDefinition {
        private readonly GameController gameController;
        /// <summary>
        /// Index of the last stage reached, from 0 after Start up to 5 once random contracts are
        /// enabled; it is written by each StepNRepeatable from 1 to 5 and persisted by Save.
        /// </summary>
        private int step;

        public Campaign(GameController gameController) {
            this.gameController = gameController;
        }

        public string Name => "campaign";

        public bool IsEndless => true;
        public bool IsBuildingEnabled => true;

        public ScoringModel ScoringModel => ScoringModel.ECONOMY;
        public int InitialScore => 10000;
        public bool ContractsEnabled => false;
        public bool ConfirmEachContract => false;

        public List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations) {
            return new List<ScheduledTrain>();
        }

        private void RunStep() {
            // Trains must be setup no matter what
            TrainLibray.Setup(GameController.StationRepository.GetStationMap());
            // Replay every step reached so far, in order
            int currentStep = step;
            // Compare against the local copy because each Repeatable overwrites step with its own
            // number. Loading step 3 runs Step0 to Step3Repeatable and leaves step at 3, while
            // SkipSteps' 100 runs all six and ends at 5.
            if (currentStep >= 0) {
                Step0Repeatable();
            }
            if (currentStep >= 1) {
                Step1Repeatable();
            }
            if (currentStep >= 2) {
                Step2Repeatable();
            }
            if (currentStep >= 3) {
                Step3Repeatable();
            }
            if (currentStep >= 4) {
                Step4Repeatable();
            }
            if (currentStep >= 5) {
                Step5Repeatable();
            }
        }

        [DebugMethod]
        public void SkipSteps() {
            // 100 exceeds every threshold in RunStep, so all Repeatables run, but none of the
            // StepN contract creation happens.
            step = 100;
            RunStep();
        }

        public void Start() {
            Debug.Log("Starting the campaign");

            // TrainLibray must be set up against the station map before Step0 calls its factory
            // methods.
            TrainLibray.Setup(GameController.StationRepository.GetStationMap());

            Step0();
        }

        /// <summary>
        /// Buys platform 1 and 2 at Dejvice, 2 at Bubny and 1 at Docks, and funds the wallet with
        /// 100000 so the purchases succeed. Step0 restores the previous balance afterwards. The
        /// camera is focused on Dejvice platform 1 and Docks platform 1.
        /// </summary>
        private void BuyCampaignTracks() {
            gameController.BuyController.SetTypeToBuy(BuyController.TypeToBuy.Platform);
            List<Node> nodesToFocus = new List<Node>();
            gameController.LevelController.Wallet.InitWallet(100000);

            // Buy platform before Main Station, because there is no good way to connect to Bubny otherwise
            Track dejviceTrack = gameController.BuyController.BuyStationTrack("Dejvice", 1);
            nodesToFocus.Add(dejviceTrack);
            gameController.BuyController.BuyStationTrack("Dejvice", 2);
            gameController.BuyController.BuyStationTrack("Bubny", 2);
            Track dockTrack = gameController.BuyController.BuyStationTrack("Docks", 1);
            nodesToFocus.Add(dockTrack);

            gameController.BuyController.SwitchFromBuyMode();

            // Reset max speed on all new nodes but do not make it to stations
            GameController.NodeRepository.GetNodes()
                .OfType<Track>().ForEach(track => track.ResetMaxSpeed());
            // Distinct lets each station reached by a track be switched off once, even when it has
            // several platforms.
            GameController.NodeRepository.GetNodes().OfType<Track>()
                .Where(track => track.Station != null)
                .Select(track => track.Station).Distinct()
                .ForEach(station => {
                    station.AutoAccept = false;
                });

            // Walks east from Dejvice platform 1: its second endpoint must be a Semaphore, whose
            // East must be a Track, whose second endpoint must be a Switch. Any break in the chain
            // yields null, and ActivateSwitch then fails its assertion.
            Switch dejviceEasternSwitch = ((dejviceTrack.EndPoints[1] as Semaphore)?.East as Track)?.EndPoints[1] as Switch;
            ActivateSwitch(dejviceEasternSwitch);
            // First throws if the switch has no connection heading east. The track beyond that
            // connection's eastern semaphore is activated only when the connection itself is a
            // Track.
            Track dejviceBeforeTrack = dejviceEasternSwitch.Connections.First(connection => connection.HeadingFrom(dejviceEasternSwitch) == RailroadDirection.East) as Track;
            if (dejviceBeforeTrack != null)
                ActivateTrack((dejviceBeforeTrack.EndPoints[1] as Semaphore)?.East as Track);
            ActivateSwitch((dejviceTrack.EndPoints[1] is Semaphore semaphore1 ? semaphore1.East as Track : null)?.EndPoints[1] as Switch);
            // Same eastern walk from the Docks platform, activating the switch past its semaphore.
            ActivateSwitch((dockTrack.EndPoints[1] is Semaphore semaphore2 ? semaphore2.East as Track : null)?.EndPoints[1] as Switch);

            gameController.CameraController.FocusCameraToObjects(nodesToFocus);
        }

        /// <summary>
        /// The balance is read before BuyCampaignTracks and re-initialised after it, so the starter
        /// tracks cost the player nothing. Com1000 (Dejvice to Bubny, 7:59) converts into Com1010
        /// (Bubny to Dejvice, 8:04). ARRIVE_KEEP on the first and REUSE_EXIT on the second pair
        /// them as one train's round trip.
        /// </summary>
        private void Step0() {
            int currentMoney = gameController.LevelController.Wallet.MoneyAmount;
            BuyCampaignTracks();
            // Just for sure restart wallet
            gameController.LevelController.Wallet.InitWallet(currentMoney);

            ScheduledTrain dejviceToBubny = TrainLibray.DejviceToBubny("Com1000", new TimeSpan(7, 59, 00));
            ScheduledTrain bubnyToDejvice = TrainLibray.BubnyToDejvice("Com1010", new TimeSpan(8, 04, 00));
            dejviceToBubny.SetConversion(bubnyToDejvice);
            gameController.ContractController.CreateAcceptedContractFromSchedule(dejviceToBubny,
                TrainType.COMMUTER, ReuseMode.ARRIVE_KEEP, 100, true, TimeSpan.FromHours(1), 1, 2000, 400, 100);
            gameController.ContractController.CreateAcceptedContractFromSchedule(bubnyToDejvice,
                TrainType.COMMUTER, ReuseMode.REUSE_EXIT, 101, true, TimeSpan.FromHours(1), 1, 2000, 400, 100);

            Step0Repeatable();
        }

        /// <summary>
        /// Time stays paused until the first trainSpawned event, which Step1 uses to resume it.
        /// Step2 is registered here already and waits for Com1010 to reach its terminus.
        /// </summary>
        private void Step0Repeatable() {
            // Should be able to get due contracts
            gameController.ContractsPanel.DisableAutoAccept();
            // Contract buttons should not be yet available
            gameController.GameButtons.ContractsButton.interactable = false;
            gameController.TimeController.PauseTime();
            // Should wait for train to leave first and then to attack the platform
            EventManager.StartListening("trainAtTerminus", Step2, true);
            EventManager.StartListening("trainSpawned", Step1, true);
        }

        private void Step1(object[] args) {
            Step1Repeatable();
        }

        /// <summary>
        /// Unsubscribing makes the trainSpawned resume a one-time action.
        /// </summary>
        private void Step1Repeatable() {
            step = 1;
            gameController.TimeController.ResumeTime();
            EventManager.StopListening("trainSpawned", Step1);
        }

        private void Step2(object[] args) {
            Train.Train train = (Train.Train)args[0];
            // Every trainAtTerminus event reaches this handler, so all trains other than the
            // return trip Com1010 are ignored.
            if (train.Schedule.ReportingNumber != "Com1010") return;

            // Scheduled one minute before the current time, so the freight train is already due
            // when its contract is created.
            ScheduledTrain dejviceToPort = TrainLibray.DejviceToPort("Fr2000", gameController.TimeController.CurrentTime - TimeSpan.FromMinutes(1));
            gameController.ContractController.CreateAcceptedContractFromSchedule(dejviceToPort,
                TrainType.FREIGHT,
                ReuseMode.ARRIVE_EXIT, 200,
                true, TimeSpan.FromHours(1), 1, 2000, 400, 100);

            Step2Repeatable();
        }

        private void Step2Repeatable() {
            step = 2;
            EventManager.StopListening("trainAtTerminus", Step2);
            // Slow down time when player should react to the situation
            EventManager.StartListening("trainWaiting", SlowTime, true);
            // Should wait for the freight train to depart from Port platform
            EventManager.StartListening("trainAtTerminus", Step3, true);
        }

        /// <summary>
        /// Fires when Fr2000 reaches its terminus and schedules three 20-minute rounds from the
        /// current time rounded up to a minute. If that is 8:31, round 1 is Com1020 at 8:31,
        /// Com1030 at 8:36 and Fr1010 at 8:37. Round 2 is Com1040, Com1050 and Fr1020 at 8:51, 8:56
        /// and 8:57. Round 3 is Com1060, Com1070 and Fr1030 at 9:11, 9:16 and 9:17. Contract
        /// numbers run 104 to 109 for the commuters and 202 to 204 for the freight trains.
        /// </summary>
        private void Step3(object[] args) {
            Train.Train train = (Train.Train)args[0];
            if (train.Schedule.ReportingNumber != "Fr2000") return;

            TimeSpan offset = TimeController.CeilToNextMinute(gameController.TimeController.CurrentTime, TimeSpan.Zero);
            for (int i = 0; i < 3; i++) {
                TimeSpan timeOffset = TimeSpan.FromMinutes(i * 20);
                int trainIndex = i + 1;
                ScheduledTrain dejviceToBubny = TrainLibray.DejviceToBubny($"Com10{trainIndex * 2}0", offset + timeOffset);
                ScheduledTrain bubnyToDejvice = TrainLibray.BubnyToDejvice($"Com10{trainIndex * 2 + 1}0", offset + TimeSpan.FromMinutes(5) + timeOffset);
                dejviceToBubny.SetConversion(bubnyToDejvice);
                ScheduledTrain dejviceToPort = TrainLibray.DejviceToPort($"Fr10{trainIndex}0", offset + TimeSpan.FromMinutes(6) + timeOffset);

                gameController.ContractController.CreateAcceptedContractFromSchedule(dejviceToBubny,
                    TrainType.COMMUTER, ReuseMode.ARRIVE_KEEP, 102 + trainIndex * 2, true, TimeSpan.FromHours(1), 10, 2000, 400, 100);
                gameController.ContractController.CreateAcceptedContractFromSchedule(bubnyToDejvice,
                    TrainType.COMMUTER, ReuseMode.REUSE_EXIT, 103 + trainIndex * 2, true, TimeSpan.FromHours(1), 10, 2000, 400, 100);

                gameController.ContractController.CreateAcceptedContractFromSchedule(dejviceToPort,
                    TrainType.FREIGHT, ReuseMode.ARRIVE_EXIT, 201 + trainIndex, true, TimeSpan.FromHours(1),
                    5, 3000, 100, 1000);
            }

            Step3Repeatable();
        }

        private void Step3Repeatable() {
            step = 3;
            EventManager.StopListening("trainAtTerminus", Step3);
            // Should wait for train to leave first and then to attack the platform
            EventManager.StartListening("trainAtTerminus", Step4, true);
            // Slow down time when player should react to the situation
            EventManager.StartListening("trainWaiting", SlowTime, true);
        }

        /// <summary>
        /// Waits for Com1050, the second round's return trip.
        /// </summary>
        private void Step4(object[] args) {
            Train.Train train = (Train.Train)args[0];
            if (train.Schedule.ReportingNumber != "Com1050") return;
            
            var visitStart = new ContractedStationVisit(GameController.StationRepository.GetStationByName("Dejvice"),
                TimeSpan.FromMinutes(1), false);
            var visitStop = new ContractedStationVisit(GameController.StationRepository.GetStationByName("Bubny"),
                TimeSpan.FromMinutes(1), true);
            // Dejvice to Bubny with one-minute visits, where only the Bubny visit gets the true
            // flag. Unlike earlier contracts it goes through AddContract rather than
            // CreateAcceptedContractFromSchedule.
            Contract.Contract contract = new Contract.Contract(TrainType.COMMUTER, ReuseMode.ARRIVE_KEEP, 110,
                visitStart, visitStop, null, true,
                TimeSpan.FromHours(1), 10, TimeSpan.FromHours(5)) {
                PaymentPerTrain = 2000, DelayPenalization = 400, WrongPlatformPenalization = 100
            };
            gameController.ContractController.AddContract(contract);
            
            // Now they know what it is, let allow them to choose contracts on their own
            gameController.GameButtons.ShowContracts();
            gameController.TimeController.TimeNormal();
            
            Step4Repeatable();
        }

        private void Step4Repeatable() {
            step = 4;
            EventManager.StopListening("trainAtTerminus", Step4);
            // Re-enables the Contracts button that Step0Repeatable disabled.
            gameController.GameButtons.ContractsButton.interactable = true;
            
            // Now the player should have all the tools, so close it by another contract
            EventManager.StartListening("trainAtTerminus", StartRandomContracts, true);
        }

        private void StartRandomContracts(object[] args) {
            Train.Train train = (Train.Train)args[0];
            // Returns only when the train is not Com1100 and the time is 8:40 or earlier. Com1100
            // arriving at any time, or any train arriving after 8:40 (for example Com1020 at
            // 8:45), moves on to stage 5.
            if (train.Schedule.ReportingNumber != "Com1100" && GameController.Current.TimeController.CurrentTime <= new TimeSpan(8, 40, 0)) return;
            
            Step5Repeatable();
        }

        private void Step5Repeatable() {
            step = 5;
            // Turns on the contract controller, which starts disabled because ContractsEnabled is
            // false.
            gameController.ContractController.Enable();
            EventManager.StopListening("trainAtTerminus", StartRandomContracts);
        }
        
        /// <summary>
        /// One-shot: the first trainWaiting event after registration returns time to normal speed
        /// and removes this listener.
        /// </summary>
        private void SlowTime(object[] args) {
            gameController.TimeController.TimeNormal();
            EventManager.StopListening("trainWaiting", SlowTime);
        }

        private static void ActivateSwitch(Switch swich) {
            // NUnit's Assert throws on null, so a broken track walk in BuyCampaignTracks stops
            // here.
            Assert.NotNull(swich, "swich != null");
            swich.Active = true;
            foreach (Connection connection in swich.Connections) {
                connection.Active = true;
            }
        }
        
        /// <summary>
        /// Activates the track and both of its endpoints; a null track is not guarded against.
        /// </summary>
        private static void ActivateTrack(Track track) {
            track.Active = true;
            track.EndPoints[0].Active = true;
            track.EndPoints[1].Active = true;
        }

        [Serializable]
        public class SavedCampaign : LevelDefinitionState {
            /// <summary>
            /// The only campaign state that is persisted; contracts are not part of it.
            /// </summary>
            public readonly int Step;

            public SavedCampaign(int step) {
                Step = step;
            }
        }

        public LevelDefinitionState Save() {
            return new SavedCampaign(step);
        }

        public void Load(LevelDefinitionState state) {
            SavedCampaign campaignState = state as SavedCampaign;
            // A state of another type fails the assertion before step is read. RunStep then
            // restores listeners and UI for that stage.
            Assert.NotNull(campaignState, "Bad saved for this level");
            step = campaignState.Step;
            RunStep();
        }
    }
}
