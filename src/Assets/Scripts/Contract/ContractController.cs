/*
 * Manages train contracts: it turns contract generation on once at least two stations are active,
 * creates random contracts over time, and runs each one as a trial with a prototype train that is
 * either newly spawned or converted from a train waiting for reuse. Progress comes from events.
 * When a prototype reaches its terminus, the contract is offered with a payment adjusted to the
 * trial time. Acceptance turns the trial's actual stops into timetable instances spaced by the
 * contract period. Each regular run that finishes counts toward fulfilment. Three distance
 * matrices, rebuilt from the station topology on level start and on load, supply routing. The
 * nested save class must run Load before LoadPrototypes, because the latter finds contracts by
 * number in the list that Load fills.
 */
namespace Game.Contract {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Game.Board;
    using Game.Level;
    using Game.Railroad;
    using Game.Schedule;
    using Game.Score;
    using Game.Time;
    using Game.Topology;
    using Game.Train;
    using Hud;
    using UnityEngine;
    using Debug = UnityEngine.Debug;

    public class ContractController : MonoBehaviour {
        public TimeController TimeController;
        public TrainController TrainController;
        public LevelController LevelController;
        public CryptoCurrencyWallet CryptoCurrencyWallet;
        public GameBoard GameBoard;
        public Timetable Timetable;
        public ModalDialog ModalDialog;
        public DetailPanel DetailPanel;
        private ContractGenerator contractGenerator;
        /// <summary>
        /// Built by ConstructBidirectional; AddContract routes bidirectional train types through
        /// it.
        /// </summary>
        private readonly DistanceMatrix<Station, AutoBlock> bidirectionalDistances = new DistanceMatrix<Station, AutoBlock>();
        /// <summary>
        /// Built without shunting; AddContract routes every other train type through it, and the
        /// public DetermineNoShuntingRouting overloads query it.
        /// </summary>
        private readonly DistanceMatrix<Station, AutoBlock> noShuntingDistances = new DistanceMatrix<Station, AutoBlock>();
        /// <summary>
        /// Built without reversing on level start and on load, like the other two matrices.
        /// </summary>
        private readonly DistanceMatrix<Station, AutoBlock> noReverseDistances = new DistanceMatrix<Station, AutoBlock>();

        public List<Contract> Contracts = new List<Contract>();

        // when contracts are disabled, the reason is 1 (fewer than 2 active stations) or 2 ('hard disabled')
        // 0 when contracts may be enabled, -1 when enabled
        private int disabledReason;
        /// <summary>
        /// Set after the first two starter contracts and on Load, so the starter batch happens at
        /// most once per controller.
        /// </summary>
        private bool initialized;
        private readonly System.Random random = new System.Random();
        /// <summary>
        /// Game time of the last once-per-second roll for a new contract; Update compares only its
        /// Seconds component.
        /// </summary>
        private TimeSpan previousExecution;

        /// <summary>
        /// When true, NewContract starts a trial at once and OfferFinalContract accepts without a
        /// dialog; Awake sets it true and Load restores the saved value.
        /// </summary>
        public bool AutoAccept { get; set; }

        // Use this for initialization
        void Awake() {
            // The generator is given this controller; Load replaces it with a fresh one after
            // restoring contracts.
            contractGenerator = new ContractGenerator(this);
            EventManager.StartListening("trainSpawned", TrainSpawned);
            // The terminus event serves two purposes: it completes trials, and it counts regular
            // dispatches toward fulfilment.
            EventManager.StartListening("trainAtTerminus", TrainScheduleFinished);
            EventManager.StartListening("LevelStarted", LevelStarted);
            AutoAccept = true;
        }

        private void LevelStarted(object[] args) {
            // The first event argument must be the LevelDefinition, or the cast throws.
            var levelDef = (LevelDefinition)args[0];
            // With no stations, the matrices keep whatever they held before.
            if (GameController.StationRepository.GetStations().Any()) {
                noReverseDistances.ConstructWithoutReversing(GameBoard.StationsTopology);
                noShuntingDistances.ConstructWithoutShunting(GameBoard.StationsTopology);
                bidirectionalDistances.ConstructBidirectional(GameBoard.StationsTopology);
            }
            // A level with contracts disabled sets 2, and Update never clears that on its own.
            disabledReason = levelDef.ContractsEnabled ? 0 : 2;
        }

        // Update is called once per frame
        void Update() {
            var stationRepository = GameController.StationRepository;
            var stations = stationRepository.GetStations().ToList();    // copy of all stations
            // Only from state 0: with fewer than two active stations the state becomes 1 and the
            // frame ends.
            if (disabledReason == 0) {
                if (stations.Count(station => station.Active) < 2) {
                    Debug.Log("Contracts disabled, at least 2 stations shall be active.");
                    disabledReason = 1;
                    return;
                }
            }
            // From 0 (which here already means two or more active stations) or from 1, the state
            // becomes enabled (-1). The frame ends, so contract work begins on the next frame.
            if (disabledReason == 0 || disabledReason == 1) {
                if (stations.Count(station => station.Active) >= 2) {
                    Debug.Log("Contracts enabled, at least 2 stations active.");
                    disabledReason = -1;
                    return;
                }
            }
            // Every positive reason stops here; only -1 continues to expiry, generation and the
            // weights check.
            if (disabledReason > 0) {
                return;
            }
            // at this point we certainly have 2+ stations

            // mark expired contracts
            Contracts.Where(contract => contract.Prototype == null && contract.Status == ContractStatus.NEW && contract.OfferedUntil < TimeController.CurrentTime).ForEach(contract => contract.Status = ContractStatus.EXPIRED);

            // delete expired contracts
            Contracts.RemoveAll(contract => contract.Status == ContractStatus.EXPIRED);

            // disable contracts when some station lacks weighting table
            var stationMissingWeights = stations.Any(station => station.Tracks.Any() && !station.Weights.Any());
            // Only stations with tracks trigger the disable, but the logged names include every
            // station without weights, with or without tracks. State 2 then holds until Enable or
            // a new level.
            if (stationMissingWeights) {
                var missingWeightsNames = stations.Where(station => !station.Weights.Any()).Select(station => station.Name).ToArray();
                Debug.Log("Contracts disabled, stations not initialized: " + string.Join(" ", missingWeightsNames));
                disabledReason = 2;
                return;
            }

            // in empty game, generate some contracts
            if (!initialized && !Contracts.Any() && stations.Any()) {
                // Two calls, but the generator may return null, and initialized is set anyway, so
                // there is no retry.
                for (var i = 0; i < 2; i++) {
                    NewContract();
                }
                initialized = true;
            }

            // The roll runs whenever the seconds component changes, e.g. from 10:00:05 to
            // 10:00:06. A jump from 10:00:05 to 10:01:05 keeps the same seconds and skips the
            // roll.
            if (TimeController.CurrentTime.Seconds != previousExecution.Seconds) {
                previousExecution = TimeController.CurrentTime;
                // With a chance of 0.00625 per roll, a new contract appears on average once every
                // 160 rolls.
                if (random.NextDouble() < 0.00625) {
                    NewContract();
                }
            }
        }

        /// <summary> Enable the contract functionality. </summary>
        public void Enable() {
            Debug.Log("Enabling contracts");
            // The next Update re-checks the active station count from state 0.
            disabledReason = 0;
        }

        /// <summary> Generate a new contract. Adds to the list of Contracts; if Contract null, no action. </summary>
        public void NewContract() {
            // The generator may return null, and then nothing is added or started.
            var contract = contractGenerator.RandomContract();
            if (contract == null) {
                return;
            }
            AddContract(contract);
            if (!AutoAccept) {
                return;
            }
            List<int> originTracks;
            // For REUSE_EXIT, candidate tracks are those holding a train waiting for reuse.
            // Otherwise they are the keys of active, free tracks.
            if (contract.ReuseMode == ReuseMode.REUSE_EXIT) {
                originTracks = TracksForConversion(contract.Origin.Station).Select(track => track.StationNumber).ToList();

            } else {
                originTracks = contract.Origin.Station.Tracks.Where(keyValue => keyValue.Value.Active && keyValue.Value.AllocationState == Node.State.Free).Select(keyValue => keyValue.Key).ToList();
            }
            // Sorting makes the choice fall on the lowest-numbered suitable track.
            originTracks.Sort();
            if (!originTracks.Any()) {
                return;
            }
            // from trial, we already know the initial routing, so try to select matching track for it (not to start in opposite direction)
            int parity = contract.RoutingResult.InitialDirection == RailroadDirection.A ? 0 : 1;
            // Direction A wants an even track and B an odd one. E.g. tracks [1, 2, 4] give 2 for A
            // and 1 for B.
            var sameOddityTrack = originTracks.Select(i => (int?)i).FirstOrDefault(track => track % 2 == parity && track != null);
            // With no track of matching parity, the lowest-numbered track is used.
            if (!sameOddityTrack.HasValue) {
                RunTrial(contract, originTracks.First());
            } else {
                RunTrial(contract, sameOddityTrack.Value);
            }
        }

        /// <summary>
        /// Adds fully specified contract to list of contracts (and computes routing if needed).
        /// </summary>
        public void AddContract(Contract contract) {
            // A contract whose train type and number match an existing one is ignored, and no
            // routing is computed for it.
            if (Contracts.Any(c => c.TrainType == contract.TrainType && c.ContractNumber == contract.ContractNumber)) {
                return;
            }

            // Routing passes through the mandatory stop when one exists; its result later gives
            // the initial direction and the distance used for payment.
            if (contract.RoutingResult == null) {
                contract.RoutingResult = TrainTypeConfig.Bidirectional(contract.TrainType) ? DetermineBidirectionalRouting(contract) : DetermineNoShuntingRouting(contract);
            }
            Contracts.Add(contract);
        }

        /// <summary> Runs a contract trial. </summary>
        public void RunTrial(Contract contract, int originTrack) {
            // The trial always gets ordinal 0: contract 12 gives prefix + "120". Instances from
            // ScheduleInstance are numbered 12*10+ordinal, i.e. 121, 122, and so on.
            var trainNumber = TrainTypeConfig.Prefix(contract.TrainType) + contract.ContractNumber + "0";
            var originTrackNode = contract.Origin.Station.Tracks[originTrack];
            // On a sink track, direction comes from which end holds the Sink: A if the first end
            // point does, otherwise B. On other tracks it comes from the routing.
            var initialDirection = originTrackNode.IsSinkTrack
                ? (originTrackNode.EndPoints[0] is Sink ? RailroadDirection.A : RailroadDirection.B)
                : contract.RoutingResult.InitialDirection;
            var builder = new ScheduledTrainBuilder(trainNumber, TimeController.CurrentTime, initialDirection)
                .PrototypeForContract(contract)
                .HavingMaxSpeed(contract.MaxSpeed);
            // Only the origin visit is tied to the chosen track; the mandatory stop and
            // destination get no track here.
            builder.WithContractedStationVisit(contract.Origin, originTrack);
            if (contract.MandatoryStop != null) {
                builder.WithContractedStationVisit(contract.MandatoryStop);
            }
            builder.WithContractedStationVisit(contract.Destination);
            builder.HavingLocomotive();
            builder.HavingCargoCars(TrainTypeConfig.CargoCars(contract.TrainType));
            builder.HavingPassengerCars(TrainTypeConfig.PassengerCars(contract.TrainType));
            // Bidirectional types get a second locomotive added after the cars.
            if (TrainTypeConfig.Bidirectional(contract.TrainType)) {
                builder.HavingLocomotive();
            }
            var schedule = builder.Build();

            Train prototype;
            // For reuse, the waiting train on the origin track receives the trial schedule as its
            // conversion and is converted into the prototype.
            if (contract.ReuseMode == ReuseMode.REUSE_EXIT) {
                var train = TrainForConversion(originTrackNode);
                train.Schedule.SetConversion(schedule);
                prototype = TrainController.ConvertTrain(train);
            } else {
                prototype = TrainController.SpawnContractPrototype(schedule);
            }

            contract.Prototype = prototype;
            // With Prototype set and status TRIAL, the contract no longer matches the expiry
            // filter in Update.
            contract.Status = ContractStatus.TRIAL;
        }

        private void TrainScheduleFinished(object[] args) {
            var train = (Train)args[0];
            // Trains without a schedule or contract, such as prototypes detached on rejection, are
            // ignored.
            if (train.Schedule == null || train.Schedule.Contract == null) {
                return;
            }
            var contract = train.Schedule.Contract;
            // A prototype reaching its terminus ends the trial; regular trains skip to counting.
            if (train.Schedule.IsPrototype) {
                OfferFinalContract(contract);
                return;
            }
            // Every regular run reaching its terminus counts, delayed or not; reaching
            // MandatoryCount marks the contract fulfilled.
            contract.DispatchedCount++;
            if (contract.DispatchedCount >= contract.MandatoryCount) {
                contract.Status = ContractStatus.FULFILLED;
            }
        }

        /// <summary> Offer contract after successful trial. </summary>
        private void OfferFinalContract(Contract contract) {
            // not trained at all terminus, mandatory or destination
            var visitedStations = new HashSet<Station>(contract.Prototype.Stops.Select(visit => visit.Station));
            // MandatoryStop may be null; it is filtered out in the next step.
            var finalContractedStationVisits = new List<ContractedStationVisit> { contract.Origin, contract.MandatoryStop, contract.Destination };
            var unvisited = finalContractedStationVisits.Where(visit => visit != null)
                .Select(visit => visit.Station).Where(station => !visitedStations.Contains(station)).ToList();
            // If any required station was missed, the dialog's only button declines the contract.
            if (unvisited.Any()) {
                var message = string.Format("You failed in the trial for the contract #{0}.\n\nOmmited stations: {1}", contract.ContractNumber, string.Join(", ", unvisited.Select(station => station.Name)));
                ModalDialog.ShowModalDialog("Contract Revoked", message, "Continue", () => DeclineContract(contract), null, null, false);
                DetailPanel.ShowContract(contract);
                return;
            }

            // compute payment adjusment based on trial schedule
            var trialDuration = TimeController.CurrentTime - contract.Prototype.Stops[0].From;    // we can't just TimeController.CurrentTime - contract.Prototype.Stops.Last().To, because we don't know when was the train dispatched
            // Total dwell minutes over every recorded stop of the trial.
            var minStops = contract.Prototype.Stops.Sum(stop => (stop.To - stop.From).TotalMinutes);
            // Minimum run time is travel at top speed plus dwell. E.g. distance 30 at speed 90
            // gives 20 min, plus 5 min of dwell, 25 min.
            var minMinutes = 60d * contract.RoutingResult.Distance / contract.MaxSpeed + minStops;
            var rawMinPayment = contract.PaymentPerTrain;
            minMinutes *= TrainTypeConfig.DurationFactor(contract.TrainType);
            // Payment scales by minimum over actual minutes. E.g. 100000 with 25 min minimum and a
            // 50 min trial gives 50000 before Round with 1000.
            var adjustedPayment = ContractGenerator.Round(rawMinPayment * minMinutes / trialDuration.TotalMinutes, 1000);
            // A trial faster than the minimum would raise the payment (25/20 gives 125000), so it
            // is capped at the offered 100000.
            adjustedPayment = Math.Min(adjustedPayment, rawMinPayment);
            contract.PaymentPerTrain = adjustedPayment;

            // The trial run counts as one of the mandatory trains and is paid here.
            contract.DispatchedCount++; //  currently, we pay for the train run in the trial
            CryptoCurrencyWallet.PayForFinishedTrain(contract.Prototype);

            // Acceptance is automatic if the current level exists with ConfirmEachContract false,
            // or if AutoAccept is on. With no level and AutoAccept off, the dialog is shown.
            if (LevelController.CurrentLevel?.ConfirmEachContract == false || AutoAccept) {
                // automatically accept contracts
                AcceptContract(contract);
                return;
            }

            // Placeholder {2} appears only in the adjusted wording; when the payment is unchanged,
            // the raw amount is passed but not shown.
            var adjustedPaymentSentence = rawMinPayment == adjustedPayment ? "According to your result, the offered payment for each train following the schedule without delays is\n\n"
                : "Offered payment was up to {2:n0} per train. According to your result, the adjusted payment for each train following the schedule without delays is\n\n";
            var result = string.Format("You successfully completed the trial for the contract #{0} in {1:n0} min.\n\n"
                         + adjustedPaymentSentence +
                         "<pos=20px><size=130%>{3:n0}</size> per train\n\n" +
                         "Penalizations:\n<pos=20px>delay: <size=130%>{4:n0}</size> per minute\n<pos=20px>wrong platform: <size=130%>{5:n0}</size>\n<pos=20px>missed station: <size=130%>{6:n0}</size>\n\nDo you accept this contract?",
                         contract.ContractNumber, trialDuration.TotalMinutes, rawMinPayment, contract.PaymentPerTrain, contract.DelayPenalization, contract.WrongPlatformPenalization, contract.MissedStopPenalization);
            // Nothing changes until the player picks Accept or Decline.
            ModalDialog.ShowModalDialog("Contract Conditions", result, "Accept", () => AcceptContract(contract), "Decline", () => DeclineContract(contract), false);
            DetailPanel.ShowContract(contract);
        }

        private void AcceptContract(Contract contract) {
            // Must run before Prototype is cleared, since it reads the prototype's recorded stops
            // and schedule.
            ScheduleFromPrototype(contract.Prototype);
            contract.Status = ContractStatus.ACCEPTED;
            // By now the schedule's visits are the trial's actual stops, so these record where the
            // trial really began and ended.
            contract.OriginFromPrototype = contract.Prototype.Schedule.Visits.First();
            contract.DestinationFromPrototype = contract.Prototype.Schedule.Visits.Last();
            // Only the reference is dropped; the prototype train itself is not disposed here.
            contract.Prototype = null;
        }

        private void DeclineContract(Contract contract) {
            contract.Prototype.Schedule.KeepAtTerminus = false;
            contract.Prototype = null;
            contract.Status = ContractStatus.REJECTED;
            // The contract stays in the list as REJECTED, and the detail panel shown with the
            // dialog is closed.
            DetailPanel.Hide();
        }

        /// <summary> Create and add new manually specified contract and schedule its instances. </summary>
        public Contract CreateAcceptedContractFromSchedule(ScheduledTrain schedule, TrainType trainType, ReuseMode reuseMode, int contractNumber, bool stopsAtEveryStation,
            TimeSpan period, int mandatoryCount, int paymentPerTrain, int delayPenalization, int wrongPlatformPenalization) {
            // Origin and destination take their dwell from To minus From of the first and last
            // visits.
            var origin = ContractedVisitFromStationVisit(schedule.Visits.First());
            var destination = ContractedVisitFromStationVisit(schedule.Visits.Last());
            ContractedStationVisit mandatoryStop = null;
            // A middle visit becomes the mandatory stop only when there are exactly three visits;
            // any other count leaves it null.
            if (schedule.Visits.Count == 3) {
                mandatoryStop = ContractedVisitFromStationVisit(schedule.Visits[1]);
            }
            var contract = new Contract(trainType, reuseMode, contractNumber, origin, destination, mandatoryStop,
                stopsAtEveryStation, period, mandatoryCount, TimeController.CurrentTime) {
                    Status = ContractStatus.ACCEPTED,
                    PaymentPerTrain = paymentPerTrain,
                    DelayPenalization = delayPenalization,
                    WrongPlatformPenalization = wrongPlatformPenalization,
                    OriginFromPrototype = schedule.Visits.First(),  // this is bit confusing because we call the origin and destination in the contract different than origin and destination of the sample train (which can also be used for reused convertible trains)
                    DestinationFromPrototype = schedule.Visits.Last(),
                };
            schedule.Contract = contract;
            // No trial ran, so instances start at ordinal 0 with zero offset, i.e. at the
            // schedule's own times, clamped to now for the first visit.
            ScheduleInstances(schedule, TimeSpan.Zero, 0);
            // AddContract computes routing here if RoutingResult is still null.
            AddContract(contract);
            return contract;
        }

        // schedule instances, derive timetable info (origin and destination)
        private void ScheduleFromPrototype(Train prototype) {
            var schedule = prototype.Schedule;
            var contract = schedule.Contract;
            // A contract removed meanwhile, e.g. rejected during the trial, gets no instances.
            if (!Contracts.Contains(contract)) {
                return;
            }
            // The planned visits are replaced by the stops the trial train actually made, and they
            // become the template for every instance.
            schedule.Visits.Clear();
            schedule.Visits.AddRange(prototype.Stops);
            var trialDuration = TimeController.CurrentTime - prototype.Stops[0].From;    // we can't just TimeController.CurrentTime - contract.Prototype.Stops.Last().To, because we don't know when was the train dispatched
            // Offset is the larger of trial duration and period. E.g. a 40 min trial with a 30 min
            // period gives 40; a 20 min trial gives 30.
            var offset = trialDuration < contract.Period ? contract.Period : trialDuration;
            ScheduleInstances(schedule, offset);
        }

        private void ScheduleInstances(ScheduledTrain schedule, TimeSpan offset, int startNr = 1) {
            var contract = schedule.Contract;
            // direct contract
            if (schedule.ConvertsFrom == null) {
                // E.g. startNr 1 and MandatoryCount 4 give three instances at offset, offset+P and
                // offset+2P; with the trial counted at dispatch, that makes 4.
                for (var i = startNr; i < contract.MandatoryCount; i++) {
                    ScheduleInstance(schedule, offset, i);
                    offset += contract.Period;
                }
                return;
            }

            // conversion contract
            var convertibleTrains = Timetable.ByContract(schedule.ConvertsFrom.Contract).Where(scheduledTrain => !scheduledTrain.Disposed).Where(scheduledTrain => schedule != scheduledTrain).ToList();

            // For conversions, the mandatory count is redefined as the live convertible trains,
            // other than this schedule, plus those already dispatched; each gets one instance.
            contract.MandatoryCount = convertibleTrains.Count + contract.DispatchedCount;
            var ordinal = startNr;
            foreach (var convertibleTrain in convertibleTrains) {
                ScheduleInstance(schedule, offset, ordinal++, convertibleTrain);
                offset += contract.Period;
            }
        }

        private void ScheduleInstance(ScheduledTrain schedule, TimeSpan offset, int ordinal, ScheduledTrain convertsFrom = null) {
            var contract = schedule.Contract;
            // Same numbering as the trial: contract number times ten plus ordinal.
            var trainName = TrainTypeConfig.Prefix(contract.TrainType) + (contract.ContractNumber * 10 + ordinal);

            // Each time is shifted by offset and passed through CeilToNextMinute. Non-stop visits
            // keep a single passing time; others keep both times and the terminus flag.
            var visits = schedule.Visits.Select(visit => visit.NonStop
                ? new StationVisit(TimeController.CeilToNextMinute(visit.From, offset), visit.Station, visit.Track, visit.Direction)
                : new StationVisit(TimeController.CeilToNextMinute(visit.From, offset), TimeController.CeilToNextMinute(visit.To, offset), visit.Station, visit.Track, visit.Terminus, visit.Direction)).ToList();
            var scheduledTrain = new ScheduledTrain(null, trainName, schedule.MaxSpeed, visits, Vehicle.DeepCopy(schedule.Vehicles), false, contract) {
                Destination = schedule.Destination,
                Origin = schedule.Origin,
                KeepAtTerminus = schedule.KeepAtTerminus
            };
            // The source train gets this instance as its conversion, so it turns into it.
            if (convertsFrom != null) {
                convertsFrom.SetConversion(scheduledTrain);
            }

            var now = TimeController.CurrentTime;
            var initial = scheduledTrain.Visits.First();
            // A first visit already in the past starts now; a non-stop one also passes now. Later
            // visits keep their shifted times.
            if (initial.From <= now) {
                initial.From = now;
                if (initial.NonStop) {
                    initial.To = now;
                }
            }

            Timetable.AddTrain(scheduledTrain);
        }

        /// <summary>
        /// The dwell is the visit's departure minus its arrival.
        /// </summary>
        private static ContractedStationVisit ContractedVisitFromStationVisit(StationVisit originVisit) {
            return new ContractedStationVisit(originVisit.Station, (originVisit.To - originVisit.From), originVisit.Terminus);
        }

        private void TrainSpawned(object[] args) {
            var train = (Train)args[0];
            var contract = train.Schedule?.Contract;
            // Only the ACCEPTED to ACTIVE step happens here; other statuses are left as they are.
            if (contract != null && contract.Status == ContractStatus.ACCEPTED) {
                contract.Status = ContractStatus.ACTIVE;
            }
        }

        /// <summary> Reject specified contract. </summary>
        public void Reject(Contract contract) {
            if (!contract.IsRejectable) {
                return;
            }

            // contract trial
            if (contract.Status != ContractStatus.ACTIVE) {
                // Contracts not yet active are rejected at once; active ones first ask for
                // confirmation and show the penalty.
                RejectNoModal(contract);
                return;
            }
            var modalMessage = string.Format("Do you want to reject this contract for {0} penalty?", contract.RejectPenalization);
            GameController.Current.ModalDialog.ShowModalDialog("Reject Contract Penalty", modalMessage, "Reject", () => RejectNoModal(contract), "Cancel", () => { }, true);
        }

        private void RejectNoModal(Contract contract) {
            // The event fires while the status is still ACTIVE, before it changes to REJECTED.
            Contracts.Remove(contract);
            if (contract.Status == ContractStatus.ACTIVE) {
                EventManager.TriggerEvent("ActiveContractRejected", contract);
            }
            contract.Status = ContractStatus.REJECTED;
            if (contract.Prototype == null) {
                return;
            }
            // A prototype still at its origin is disposed. One already running keeps going with
            // its contract cleared, so its terminus event is ignored.
            if (contract.PrototypeInOrigin) {
                TrainController.DisposeTrain(contract.Prototype);
            }
            contract.Prototype.Schedule.Contract = null;
            contract.Prototype = null;
        }

        public DistanceMatrix<Station, AutoBlock>.RoutingResult DetermineNoShuntingRouting(Station origin, Station destination) {
            return noShuntingDistances.FindRoute(origin, destination);
        }

        public DistanceMatrix<Station, AutoBlock>.RoutingResult DetermineNoShuntingRouting(Contract contract) {
            // A missing mandatory stop is passed on as null.
            return noShuntingDistances.FindRoute(contract.Origin.Station, contract.MandatoryStop?.Station, contract.Destination.Station);
        }

        public DistanceMatrix<Station, AutoBlock>.RoutingResult DetermineBidirectionalRouting(Contract contract) {
            return bidirectionalDistances.FindRoute(contract.Origin.Station, contract.MandatoryStop?.Station, contract.Destination.Station);
        }

        public void Clear() {
            // Only the list is emptied; the state flags and matrices are left as they are.
            Contracts.Clear();
        }

        public static Train TrainForConversion(Track stationTrack) {
            // Returns null when no train waits for reuse; SingleOrDefault throws if more than one
            // does.
            return stationTrack.Trains.SingleOrDefault(t => t.WaitingForReuse);
        }

        public List<Track> TracksForConversion(Station station) {
            // Ordinal string order compares character by character, so "1000" sorts before "999".
            // A train is skipped only when its contract equals that of the train just before it.
            var trains = station.Tracks.Values.Select(TrainForConversion).Where(t => t != null).OrderBy(t => t.Schedule.ReportingNumber, StringComparer.Ordinal).ToList();
            var uniqTrains = new HashSet<Train>();
            Contract previousContract = null;
            foreach (var train in trains) {
                // handle cases like: {123 456 121 122}, {123 456 122} -> skip 121; {123 456 789 122} -> ok
                if (previousContract != null && previousContract == train.Schedule.Contract) {
                    continue;
                }
                uniqTrains.Add(train);
                previousContract = train.Schedule.Contract;
            }
            // HashSet enumeration order is unspecified, which is why NewContract sorts the
            // resulting station numbers.
            return uniqTrains.Select(train => train.Head).OfType<Track>().ToList();  // skip tunnels
        }

        [Serializable]
        public class SavedContractController {
            /// <summary>
            /// Snapshot of every contract in its saved form, together with the AutoAccept flag.
            /// </summary>
            private readonly List<Contract.SavedContract> contracts;
            private readonly bool autoAccept;

            public SavedContractController(ContractController contractController) {
                contracts = contractController.Contracts.Select(contract => new Contract.SavedContract(contract)).ToList();
                autoAccept = contractController.AutoAccept;
            }

            public void Load(ContractController contractController) {
                contractController.Contracts.Clear();
                // The matrices are rebuilt first, so AddContract can compute any routing the
                // loaded contracts lack.
                contractController.noReverseDistances.ConstructWithoutReversing(contractController.GameBoard.StationsTopology);
                contractController.noShuntingDistances.ConstructWithoutShunting(contractController.GameBoard.StationsTopology);
                contractController.bidirectionalDistances.ConstructBidirectional(contractController.GameBoard.StationsTopology);
                // Prevents Update from adding the two starter contracts to a loaded game.
                contractController.initialized = true;

                contractController.Contracts = new List<Contract>();
                var savedContracts = new Dictionary<Contract, Contract.SavedContract>();
                // Select is lazy: ForEach loads and adds one contract at a time, and the
                // dictionary fills in that same pass. Duplicates skipped by AddContract still have
                // their automation loaded next.
                contracts.Select(savedContract => {
                    var contract = savedContract.Load();
                    savedContracts.Add(contract, savedContract);
                    return contract;
                }).ForEach(contractController.AddContract);
                // Automation is restored only after every contract has been added.
                savedContracts.ForEach(pair => pair.Value.LoadAutomation(pair.Key));

                contractController.contractGenerator = new ContractGenerator(contractController);
                contractController.AutoAccept = autoAccept;
            }

            public void LoadPrototypes(ContractController contractController, TrainController trainController) {
                contracts.ForEach(savedContract => {
                    if (savedContract.Prototype == null) {
                        return;
                    }
                    // Matching is by contract number alone and takes the first hit, so contracts
                    // of different types sharing a number resolve to the first one.
                    var contract = contractController.Contracts.FirstOrDefault(c => c.ContractNumber == savedContract.ContractNumber);
                    if (contract != null) {
                        contract.Prototype = savedContract.Prototype.Load(trainController);
                    } else {
                        Debug.LogWarning(string.Format("Contract {0} not found.", savedContract.ContractNumber));
                    }
                });
            }
        }
    }
}
