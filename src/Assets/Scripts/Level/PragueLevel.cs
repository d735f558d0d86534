/*
 * Sets up an endless, economy-scored level in which three free locomotives are spawned and two
 * one-time hint dialogs teach the player how to use them. It also holds a static library of
 * factory methods that build scheduled trains. Start spawns the locomotives and records their ids.
 * Save and Load carry those ids and the two hint flags across sessions, and both Start and Load
 * then subscribe the event handlers. Each hint handler unsubscribes itself and sets its flag after
 * showing its dialog, so it fires at most once per save, and right-click events close a hint that
 * is up. TrainLibray needs Setup to be called with a station dictionary before any factory method,
 * because every factory reads the static station fields that Setup fills.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Level;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using UnityEngine;
using UnityEngine.Events;
using Node = Game.Railroad.Node;

namespace Game.Level
{
    public class PragueLevel : LevelDefinition
    {
        private readonly GameController gameController;
        /// <summary>
        /// True while one of this level's hint dialogs is on screen. RightClicked hides the board
        /// dialog only when this is set, so a right-click never closes a dialog this level did not
        /// open.
        /// </summary>
        private bool dialogUp;
        /// <summary>
        /// Ids of the free locomotives spawned by Start or restored by Load. Both hint handlers use
        /// this set to recognise those locomotives among all trains.
        /// </summary>
        private readonly HashSet<string> locomotives = new HashSet<string>();
        /// <summary>
        /// Set once the train-info hint has been shown. It is saved, and StartListening checks it
        /// so a loaded game does not show the hint again.
        /// </summary>
        private bool trainInfoHintShown;
        /// <summary>
        /// Set once the shunting hint has been shown. It is saved and checked the same way as
        /// trainInfoHintShown.
        /// </summary>
        private bool directionHintShown;

        public PragueLevel(GameController gameController)
        {
            this.gameController = gameController;
        }

        public string Name => "prague";
        public bool IsEndless => true;
        public bool IsBuildingEnabled => false;
        public ScoringModel ScoringModel => ScoringModel.ECONOMY;
        public int InitialScore => 0;
        public bool ContractsEnabled => true;
        public bool ConfirmEachContract => true;

        /// <summary>
        /// Returns an empty timetable, so no scheduled trains are created from this level
        /// definition.
        /// </summary>
        public List<ScheduledTrain> CreateTimetable(Dictionary<string, Railroad.Station> stations)
        {
            return new List<ScheduledTrain>();
        }

        public void Start()
        {
            gameController.GameBoard.ActivateAll();
            // Cleared before spawning so a restart does not keep ids of locomotives from an
            // earlier run.
            locomotives.Clear();
            // The Uuid is read with ?., so a spawn that returns null adds a null entry to the set
            // instead of throwing. The same pattern is used for the other two spawns.
            locomotives.Add(gameController.SpawnFreeLocomotive(GameController.StationRepository.GetStationByName("Liben").Tracks[4], RailroadDirection.West)?.Uuid);
            locomotives.Add(gameController.SpawnFreeLocomotive(GameController.StationRepository.GetStationByName("Wilson Station").Tracks[4], RailroadDirection.East)?.Uuid);
            locomotives.Add(gameController.SpawnFreeLocomotive(GameController.StationRepository.GetStationByName("Vrsovice").Tracks[3], RailroadDirection.East)?.Uuid);
            // Subscribing only after the ids are in the set lets the handlers recognise the new
            // locomotives from the first event.
            StartListening();
        }

        private void StartListening()
        {
            // A hint listener is registered only while its flag is still false, so after Load a
            // hint that was already seen stays off.
            if (!trainInfoHintShown)
                EventManager.StartListening("trainInfoShown", TrainInfoShown, true);
            // Both a right-click on empty space and disabling routing go to the same handler,
            // which closes an open hint.
            EventManager.StartListening("nothingRightClicked", RightClicked, true);
            EventManager.StartListening("routingDisabled", RightClicked, true);
            if (!directionHintShown)
                EventManager.StartListening("trainDirectionChanged", TrainDirectionChanged, true);
        }

        public LevelDefinitionState Save()
        {
            // ToList copies the set into a new list for the saved state.
            return new SavedPragueLevel(locomotives.ToList(), trainInfoHintShown, directionHintShown);
        }

        public void Load(LevelDefinitionState state)
        {
            // Direct cast: a state of any other type throws InvalidCastException.
            var savedState = (SavedPragueLevel) state;
            // UnionWith adds the saved ids to whatever is already in the set rather than replacing
            // it.
            locomotives.UnionWith(savedState.Locomotives);
            trainInfoHintShown = savedState.TrainInfoHintShown;
            directionHintShown = savedState.DirectionHintShown;
            // Listeners are registered after the flags are restored, so hints already shown are
            // skipped.
            StartListening();
        }

        /// <summary>
        /// Serializable snapshot of the level: the locomotive ids plus the two hint flags.
        /// </summary>
        [System.Serializable]
        public class SavedPragueLevel : LevelDefinitionState
        {
            public readonly List<string> Locomotives;
            public readonly bool TrainInfoHintShown;
            public readonly bool DirectionHintShown;

            public SavedPragueLevel(List<string> locomotives, bool trainInfoHintShown, bool directionHintShown)
            {
                Locomotives = locomotives;
                TrainInfoHintShown = trainInfoHintShown;
                DirectionHintShown = directionHintShown;
            }
        }

        /// <summary>
        /// Expects the inspected Train as the first event argument. Trains outside the locomotive
        /// set are ignored, and the listener stays registered until one of the free locomotives is
        /// inspected.
        /// </summary>
        private void TrainInfoShown(params object[] attributes)
        {
            var train = (Train.Train) attributes[0];
            if (!locomotives.Contains(train.Uuid)) return;
            // The dialog is anchored at the board position of the locomotive's head node.
            gameController.DisplayBoardDialog(train.Head.GetBoardNode().GetPosition(), "This is a free locomotive. You can use it for pulling trains with their original locomotive at the opposite end.\n\nRight-click to blank space to hide this hint!");
            dialogUp = true;
            // Unsubscribing and setting the flag together make this a one-shot hint, and Save
            // persists the flag.
            EventManager.StopListening("trainInfoShown", TrainInfoShown);
            trainInfoHintShown = true;
        }

        private void RightClicked(params object[] attributes)
        {
            // Does nothing when no hint of this level is open.
            if (!dialogUp) return;
            gameController.HideBoardDialog();
            dialogUp = false;
        }
        
        /// <summary>
        /// Shows the shunting hint when a train whose first vehicle has no control post changes
        /// direction, provided a free locomotive stands on a track reachable from the semaphore at
        /// the end of the head track.
        /// </summary>
        private void TrainDirectionChanged(params object[] attributes)
        {
            var train = (Train.Train) attributes[0];
            var vehicle = train.Vehicles.First();
            // If the first vehicle has a control post, the handler returns without showing the
            // hint.
            if (vehicle.HasControlPost) return;
            // The head must be a Track; otherwise no endpoint can be read from it.
            if (!(train.Head is Track newHead)) return;
            // Picks the endpoint in the direction of travel: EndPoints[1] for East and
            // EndPoints[0] for West. For example, an eastbound train whose head track is the one
            // shown yields that track's second endpoint.
            Node endOfTrain = train.Direction == RailroadDirection.East ? newHead.EndPoints[1] : newHead.EndPoints[0]; 
            if (!(endOfTrain is Semaphore semaphore)) return;
            // From the destinations the interlocking returns for that semaphore (called with
            // true), takes the first Track currently holding any train whose id is in the
            // locomotive set.
            var track = gameController.Interlocking.GetPossibleDestinations(semaphore, true).OfType<Track>().FirstOrDefault(t => t.Trains.Any(tr => locomotives.Contains(tr.Uuid)));
            // With no reachable free locomotive, the handler returns while still subscribed, so
            // the check runs again on the next direction change.
            if (track == null) return;
            gameController.DisplayBoardDialog(track.GetBoardNode().GetPosition(), "Use this locomotive for pulling the train, it will go faster. Create shunting route for the locomotive to the occupied track. It will attach to the train automatically.\n\nPress & hold 'Ctrl' to enter shunting mode while creating the route to the occupied track!");
            dialogUp = true;
            train.ChangeDirection();
            // The listener is removed and the flag set only after a matching track was found.
            EventManager.StopListening("trainDirectionChanged", TrainDirectionChanged);
            directionHintShown = true;
        }

    }

    /// <summary>
    /// Static factories for ScheduledTrain objects. Each one builds a route from the station fields
    /// set by Setup and the shared segment durations below.
    /// </summary>
    public static class TrainLibray
    {
        /// <summary>
        /// Segment durations are reused in both directions. For example, EastToWest and WestToEast
        /// both get 4 + 3 = 7 minutes of transit between their end stations.
        /// </summary>
        private static readonly System.TimeSpan west2CentralDuration = new System.TimeSpan(0, 3, 0);

        private static readonly System.TimeSpan central2EastDuration = new System.TimeSpan(0, 4, 0);

        private static readonly System.TimeSpan
            minestownToGreatDam = System.TimeSpan.FromMinutes(4);

        private static readonly System.TimeSpan greatDamToIronFalls = System.TimeSpan.FromMinutes(6);

        private static readonly System.TimeSpan coachYard2CentralDuration = System.TimeSpan.FromMinutes(1);

        private static readonly System.TimeSpan central2IronFallsDuration = System.TimeSpan.FromMinutes(4);

        private static readonly System.TimeSpan dejvice2BubnyDuration = System.TimeSpan.FromMinutes(3);

        private static readonly System.TimeSpan portToBubnyDuration = System.TimeSpan.FromMinutes(2);

        /// <summary>
        /// Filled by Setup. A name missing from the dictionary leaves its field null, and that null
        /// is then handed to the builder.
        /// </summary>
        private static Station eastEnd;
        private static Station central;
        private static Station westEnd;
        private static Station minestown;
        private static Station greatDam;
        private static Station ironFalls;
        private static Station coachYard;
        private static Station industrial;
        private static Station dejvice;
        private static Station bubny;
        private static Station port;
        /// <summary>
        /// Origin and destination names are plain strings; they are not looked up in the station
        /// dictionary.
        /// </summary>
        private static string manchester;
        private static string liverpool;
        private static string redmouth;

        /// <summary>
        /// Must run before any factory method. A later call with another dictionary replaces every
        /// field and affects all trains built afterwards.
        /// </summary>
        public static void Setup(Dictionary<string, Railroad.Station> stations)
        {
            eastEnd = StationOrNull(stations, "East End");
            central = StationOrNull(stations, "Central");
            westEnd = StationOrNull(stations, "West End");
            minestown = StationOrNull(stations, "Minestown");
            greatDam = StationOrNull(stations, "Great Dam");
            ironFalls = StationOrNull(stations, "Iron Falls");
            coachYard = StationOrNull(stations, "Coach Yard");
            industrial = StationOrNull(stations, "Industrial spur - Mines");
            dejvice = StationOrNull(stations, "Dejvice");
            bubny = StationOrNull(stations, "Bubny");
            port = StationOrNull(stations, "Docks");
            manchester = "Manchester";
            redmouth = "Redmouth";
            liverpool = "Liverpool";
        }

        /// <summary>
        /// Returns null for a missing key instead of throwing KeyNotFoundException, as the
        /// dictionary indexer would.
        /// </summary>
        private static Station StationOrNull(IReadOnlyDictionary<string, Railroad.Station> stations, string name)
        {
            return stations.ContainsKey(name) ? stations[name] : null;
        }

        /// <summary>
        /// Cargo train with a 23-minute transit from the industrial spur to the coach yard. The
        /// reverse run in CoachYardToIndustrial takes 18 minutes, and both are built with
        /// RailroadDirection.East.
        /// </summary>
        public static ScheduledTrain IndustrialToCoachYard(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithStop(industrial, 1)
                .WithTransit(new System.TimeSpan(0, 23, 0))
                .WithStop(coachYard, 1)
                .HavingLocomotive()
                .HavingCargoCars(3)
                .Build();
        }

        public static ScheduledTrain CoachYardToIndustrial(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithStop(coachYard, 1)
                .WithTransit(new System.TimeSpan(0, 18, 0))
                .WithStop(industrial, 1)
                .HavingLocomotive()
                .HavingCargoCars(3)
                .Build();
        }

        /// <summary>
        /// Westbound through train: passes East End, stops at Central after 4 minutes, then passes
        /// West End 3 minutes later. It is labelled with the manchester origin and liverpool
        /// destination names.
        /// </summary>
        public static ScheduledTrain EastToWest(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .Origin(manchester)
                .WithPass(eastEnd, 1)
                .WithTransit(central2EastDuration)
                .WithStop(central, 1)
                .WithTransit(west2CentralDuration)
                .WithPass(westEnd, 1)
                .Destination(liverpool)
                .HavingLocomotive()
                .HavingPassengerCars(4)
                .Build();
        }

        public static ScheduledTrain WestToEast(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .Origin(liverpool)
                .WithPass(westEnd, 2)
                .WithTransit(west2CentralDuration)
                .WithStop(central, 2)
                .WithTransit(central2EastDuration)
                .WithPass(eastEnd, 2)
                .Destination(manchester)
                .HavingLocomotive()
                .HavingPassengerCars(4)
                .Build();
        }

        /// <summary>
        /// Short shuttles between Central and the end stations are capped at a maximum speed of 100
        /// and use two passenger cars.
        /// </summary>
        public static ScheduledTrain CentralToEast(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithStop(central, 3)
                .WithTransit(central2EastDuration)
                .WithStop(eastEnd, 2)
                .HavingMaxSpeed(100)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        /// <summary>
        /// The first stop has an extra one-minute TimeSpan argument, and the route ends with
        /// WithTerminus at Central, whereas CentralToEast ends with a plain stop.
        /// </summary>
        public static ScheduledTrain EastToCentral(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .WithStop(eastEnd, 1, System.TimeSpan.FromMinutes(1))
                .WithTransit(central2EastDuration)
                .WithTerminus(central, 3)
                .HavingMaxSpeed(100)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        public static ScheduledTrain CentralToWest(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .WithStop(central, 4)
                .WithTransit(west2CentralDuration)
                .WithStop(westEnd, 1)
                .HavingMaxSpeed(100)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        public static ScheduledTrain WestToCentral(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithStop(westEnd, 2, System.TimeSpan.FromMinutes(1))
                .WithTransit(west2CentralDuration)
                .WithTerminus(central, 4)
                .HavingMaxSpeed(100)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        /// <summary>
        /// Runs 6 minutes from Iron Falls to Great Dam, then 4 minutes on to Minestown, 10 minutes
        /// of transit in all, with a speed cap of 80.
        /// </summary>
        public static ScheduledTrain IronFallsToMinestown(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .WithStop(ironFalls, 2, System.TimeSpan.FromMinutes(1))
                .WithTransit(greatDamToIronFalls)
                .WithStop(greatDam, 1)
                .WithTransit(minestownToGreatDam)
                .WithTerminus(minestown, 1)
                .HavingMaxSpeed(80)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        public static ScheduledTrain MinestownToIronFalls(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithStop(minestown, 1, System.TimeSpan.FromMinutes(1))
                .WithTransit(minestownToGreatDam)
                .WithStop(greatDam, 2)
                .WithTransit(greatDamToIronFalls)
                .WithTerminus(ironFalls, 2)
                .HavingMaxSpeed(80)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        /// <summary>
        /// Passes the coach yard, reaches Central 1 minute later, then Iron Falls after another 4
        /// minutes: 5 minutes of transit in total.
        /// </summary>
        public static ScheduledTrain CoachYardToIronFalls(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithPass(coachYard, 1)
                .WithTransit(coachYard2CentralDuration)
                .WithStop(central, 4)
                .WithTransit(central2IronFallsDuration)
                .WithStop(ironFalls, 1)
                .Destination(redmouth)
                .HavingLocomotive()
                .HavingPassengerCars(3)
                .Build();
        }

        public static ScheduledTrain EastToCoachYard(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .WithPass(eastEnd, 1)
                .WithTransit(central2EastDuration)
                .WithStop(central, 5)
                .WithTransit(coachYard2CentralDuration)
                .WithPass(coachYard, 1)
                .HavingLocomotive()
                .HavingPassengerCars(3)
                .Build();
        }

        /// <summary>
        /// The Central stop has a five-minute TimeSpan argument, the longest one passed to WithStop
        /// in this class.
        /// </summary>
        public static ScheduledTrain EastToIronFalls(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .WithStop(eastEnd, 1)
                .WithTransit(central2EastDuration)
                .WithStop(central, 4, System.TimeSpan.FromMinutes(5))
                .WithTransit(central2IronFallsDuration)
                .WithStop(ironFalls, 1)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        /// <summary>
        /// The WithPass calls for industrial and greatDam follow each other with no WithTransit
        /// between them; only the 6-minute leg to Iron Falls is given a duration.
        /// </summary>
        public static ScheduledTrain IndustrialToIronFalls(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithPass(industrial, 1)
                .WithPass(greatDam, 2)
                .WithTransit(greatDamToIronFalls)
                .WithPass(ironFalls, 1)
                .Destination(redmouth)
                .HavingLocomotive()
                .HavingCargoCars(4)
                .Build();
        }

        public static ScheduledTrain WestToIronFalls(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithPass(westEnd, 2)
                .WithTransit(west2CentralDuration)
                .WithStop(central, 6)
                .WithTransit(central2IronFallsDuration)
                .WithStop(ironFalls, 1)
                .Destination(redmouth)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .Build();
        }

        /// <summary>
        /// HavingLocomotive is called both before and after HavingPassengerCars, so the builder
        /// receives two locomotive calls for this train.
        /// </summary>
        public static ScheduledTrain DejviceToBubny(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithStop(dejvice, 2, System.TimeSpan.FromMinutes(1))
                .WithTransit(dejvice2BubnyDuration)
                .WithTerminus(bubny, 2)
                .HavingMaxSpeed(100)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .HavingLocomotive()
                .Build();
        }

        public static ScheduledTrain BubnyToDejvice(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .WithStop(bubny, 2)
                .WithTransit(dejvice2BubnyDuration)
                .WithStop(dejvice, 1, System.TimeSpan.FromMinutes(1))
                .HavingMaxSpeed(100)
                .HavingLocomotive()
                .HavingPassengerCars(2)
                .HavingLocomotive()
                .Build();
        }

        /// <summary>
        /// Three WithTransit calls in a row, of 3, 2 and 2 minutes, with no station between them.
        /// </summary>
        public static ScheduledTrain DejviceToPort(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.East)
                .WithPass(dejvice, 2)
                .WithTransit(dejvice2BubnyDuration)
                .WithTransit(System.TimeSpan.FromMinutes(2))
                .WithTransit(portToBubnyDuration)
                .WithPass(port, 1)
                .HavingMaxSpeed(80)
                .HavingLocomotive()
                .HavingCargoCars(5)
                .Build();
        }

        /// <summary>
        /// Uses the same transits as DejviceToPort, but the consist calls come in the opposite
        /// order: cargo cars first, then the locomotive.
        /// </summary>
        public static ScheduledTrain PortToDejvice(string reportingNumber, System.TimeSpan beginTime)
        {
            return new ScheduledTrainBuilder(reportingNumber, beginTime, RailroadDirection.West)
                .WithPass(port, 1)
                .WithTransit(dejvice2BubnyDuration)
                .WithTransit(System.TimeSpan.FromMinutes(2))
                .WithTransit(portToBubnyDuration)
                .WithPass(dejvice, 1)
                .HavingMaxSpeed(80)
                .HavingCargoCars(5)
                .HavingLocomotive()
                .Build();
        }
    }
}
