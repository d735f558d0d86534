/*
 * Builds randomized train contracts for the contract controller and returns null when no
 * acceptable one is found within the retry limits. RandomContract draws a distance cap,
 * RandomByType picks a train type by weighted lottery, and a type-specific builder picks origin,
 * destination and an optional mandatory stop from weighted stations, then prices the contract from
 * its routed distance. Every random choice goes through RouletteWheel, and every builder runs
 * inside GenerateWithRetries, which turns a null result or a WheelFailedException into another
 * attempt. The one shared System.Random and the growing maxKnownDistance are the only state
 * carried between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using JetBrains.Annotations;
using UnityEngine;

namespace Game.Contract {
    public class ContractGenerator {
        private readonly ContractController contractController;

        private readonly System.Random random = new System.Random();

        /// <summary>
        /// Upper bound for the distance cap drawn in RandomContract; it starts at 20 and only
        /// grows, whenever a generated contract routes farther than the current value.
        /// </summary>
        private int maxKnownDistance = 20;

        public ContractGenerator(ContractController contractController) {
            this.contractController = contractController;
        }

        /// <summary>
        /// Draws a cap in 1..maxKnownDistance, for example 1..20 at start, and keeps asking
        /// RandomByType until a contract fits under it, so short contracts are favoured; with
        /// nested retries this is up to 10 times 10 builder attempts.
        /// </summary>
        public Contract RandomContract() {
            var maxDistance = random.Next(maxKnownDistance) + 1;
            var contract = GenerateWithRetries(() => {
                var randomByType = RandomByType();
                if (randomByType == null) {
                    return null;
                }

                // Updated before the distance test, so even a rejected long contract raises the
                // cap range for later calls.
                maxKnownDistance = Math.Max(maxKnownDistance, randomByType.RoutingResult.Distance);

                return randomByType.RoutingResult.Distance <= maxDistance ? randomByType : null;
            });
            if (contract != null) {
                Debug.Log(
                    $"Random contract with distance of {contract.RoutingResult.Distance} for maxDistance {maxDistance}");
            }

            return contract;
        }

        /// <summary>
        /// Contract types are weighted 30% freight, 28% IC, 0% regional and 42% commuter; the type
        /// is drawn once, outside the retry loop, so all ten attempts build the same type.
        /// </summary>
        private Contract RandomByType() {
            var type = RouletteWheel(0.3, 0.28, 0, 0.42);
            // A WheelFailedException thrown from a builder, for example when every candidate
            // station has weight zero, is caught here and counts as a failed attempt.
            return GenerateWithRetries(() => {
                Contract result;
                switch (type) {
                    case 0:
                        result = RandomFreightContract();
                        break;
                    case 1:
                        result = RandomICContract();
                        break;
                    case 2:
                        result = RandomRegContract();
                        break;
                    default:
                        result = RandomCommuterContract();
                        break;
                }

                if (result == null) {
                    return null;
                }

                // At least one station should be active otherwise it is pointless
                if (result.Origin.Station.Active) {
                    return result;
                }

                if (result.Destination.Station.Active) {
                    return result;
                }


                if (result.MandatoryStop != null && result.MandatoryStop.Station.Active) {
                    return result;
                }

                return null;
            });
        }

        private Contract RandomFreightContract() {
            // The four weights follow the TrainRouting order: border to border 50%, border to
            // station 20%, station to border 20%, station to station 10%.
            var routing = (TrainRouting)RouletteWheel(0.5, 0.2, 0.2, 0.1);
            ReuseMode reuseMode;
            switch (routing) {
                case TrainRouting.BORDER2BORDER:
                    reuseMode = ReuseMode.ARRIVE_EXIT;
                    break;
                case TrainRouting.BORDER2STATION:
                    reuseMode = ReuseMode.ARRIVE_DISAPPEAR;
                    break;
                case TrainRouting.STATION2BORDER:
                    reuseMode = ReuseMode.SPAWN_EXIT;
                    break;
                case TrainRouting.STATION2STATION:
                    reuseMode = ReuseMode.SPAWN_DISAPPEAR;
                    break;
                default:
                    throw new NotImplementedException("Unknown routing: " + routing);
            }

            // The origin is a border station exactly when the train comes in from the border;
            // otherwise it is a station where the train spawns.
            var originStation = RandomStation(routing == TrainRouting.BORDER2BORDER ||
                                              routing == TrainRouting.BORDER2STATION, TrainType.FREIGHT);
            if (originStation == null) {
                return null;
            }
            var originSpawns = routing == TrainRouting.STATION2BORDER || routing == TrainRouting.STATION2STATION;
            var origin = new ContractedStationVisit(originStation, !originSpawns);

            var destinationStation = RandomStation(routing == TrainRouting.BORDER2BORDER ||
                                                   routing == TrainRouting.STATION2BORDER, TrainType.FREIGHT);
            if (destinationStation == null) {
                return null;
            }
            var destinationSpawns = routing == TrainRouting.BORDER2STATION || routing == TrainRouting.STATION2STATION;
            // The last flag is set only when the train ends at a station rather than leaving over
            // the border, which is also the case where reuseMode is one of the DISAPPEAR modes.
            var destination = new ContractedStationVisit(destinationStation, !destinationSpawns, destinationSpawns);

            ContractedStationVisit mandatoryStation = null;
            // A 15-minute mandatory stop is added half of the time, and always when origin and
            // destination coincide, since such a contract needs an intermediate stop; without one
            // that case is dropped.
            if (random.NextDouble() < 0.5 || originStation == destinationStation) {
                mandatoryStation = GenerateWithRetries(() => {
                    var station = RandomStation(false, TrainType.FREIGHT);
                    if (station == null || station == originStation || station == destinationStation) {
                        return null;
                    }

                    return new ContractedStationVisit(station, TimeSpan.FromMinutes(15), false);
                });
                if (mandatoryStation == null && originStation == destinationStation) {
                    return null;
                }
            }

            // The offset is 3 to 12 minutes, because Next(10) yields 0..9.
            var waitUntil = Game.Time.TimeController.CeilToNextMinute(
                contractController.TimeController.CurrentTime, TimeSpan.FromMinutes(random.Next(10) + 3));

            var contract = new Contract(TrainType.FREIGHT, reuseMode, random.Next(100, 999), origin,
                destination, mandatoryStation, false, TimeSpan.FromHours(1),
                5, waitUntil);
            // Routing must be set before pricing, because payment is 1000 per distance unit; for a
            // distance of 7 the mean payment is 7000, spread in steps of 1000.
            contract.RoutingResult = contractController.DetermineNoShuntingRouting(contract);
            contract.PaymentPerTrain = GaussianRounded(1000 * contract.RoutingResult.Distance, 1000);
            contract.DelayPenalization = GaussianRounded(200, 50);
            contract.WrongPlatformPenalization = GaussianRounded(100, 50);
            return contract;
        }

        private Contract RandomICContract() {
            // Only three weights, so only the first three routings can be drawn (60/20/20);
            // station to station never occurs, and all three map to ARRIVE_EXIT.
            var routing = (TrainRouting)RouletteWheel(0.6, 0.2, 0.2);
            ReuseMode reuseMode;
            switch (routing) {
                case TrainRouting.BORDER2BORDER:
                    reuseMode = ReuseMode.ARRIVE_EXIT;
                    break;
                case TrainRouting.BORDER2STATION:
                    reuseMode = ReuseMode.ARRIVE_EXIT;
                    break;
                case TrainRouting.STATION2BORDER:
                    reuseMode = ReuseMode.ARRIVE_EXIT;
                    break;
                default:
                    throw new NotImplementedException("Unknown / unsupported routing: " + routing);
            }

            var originStation = RandomStation(routing == TrainRouting.BORDER2BORDER ||
                                              routing == TrainRouting.BORDER2STATION, TrainType.IC);
            if (originStation == null) {
                return null;
            }
            var originSpawns = routing == TrainRouting.STATION2BORDER;
            var origin = new ContractedStationVisit(originStation, !originSpawns);

            var destinationStation = RandomStation(routing == TrainRouting.BORDER2BORDER ||
                                                   routing == TrainRouting.STATION2BORDER, TrainType.IC);
            if (destinationStation == null) {
                return null;
            }
            var destinationSpawns = routing == TrainRouting.BORDER2STATION || routing == TrainRouting.STATION2STATION;
            var destination = new ContractedStationVisit(destinationStation, !destinationSpawns, false);

            if (originStation == destinationStation) {
                return null;
            }

            ContractedStationVisit mandatoryStation = null;
            // Border-to-border IC trains get at most one mandatory stop: the highest-IC-weight
            // non-border station with a positive weight, taken from all stations 90% of the time
            // and only from stations on the no-shunting route the other 10%.
            if (routing == TrainRouting.BORDER2BORDER) {
                var mayGoOverRegular = RouletteWheel(0.9, 0.1) == 0;
                var route = mayGoOverRegular
                    ? new List<Station>(GameController.StationRepository.GetStations())
                    : contractController.DetermineNoShuntingRouting(originStation, destinationStation).Route;

                // Only logs the first station that has no IC weight; it does not affect the
                // candidates.
                if (GameController.StationRepository.GetStations().Any(station => station.Weights.ContainsKey(TrainType.IC) == false)) {
                   var first = GameController.StationRepository.GetStations().First(station => station.Weights.ContainsKey(TrainType.IC) == false);
                    Debug.Log("Station without ic weigth"+first.Name);
                }
                var candidates = route
                    .Where(station => station != originStation && station != destinationStation &&
                                      !station.BorderStation &&
                                      station.Weights.ContainsKey(TrainType.IC)).OrderByDescending(station=>station.Weights[TrainType.IC]).Where(station=>station.Weights[TrainType.IC]>0);

                var mandatoryCandidate = candidates.FirstOrDefault();

                if (mandatoryCandidate != null) {
                    mandatoryStation = new ContractedStationVisit(mandatoryCandidate, false, false);
                }
            } else {
                // For a train that starts or ends at a station, that station becomes the mandatory
                // stop and the spawning end moves to its closest coach yard. STATION2BORDER:
                // origin becomes the stop and the yard becomes the origin; BORDER2STATION:
                // destination becomes the stop and the yard the destination.
                mandatoryStation = originSpawns ? origin : destination;
                var coachYard = GameController.StationRepository.GetStationByRef(mandatoryStation.Station.ClosestCoachYardRef);
                // An inactive coach yard makes this attempt fail, so RandomByType tries again.
                if (!coachYard.Active) {
                    return null; // Retry other contract
                }
                var coachYardMandatory = new ContractedStationVisit(coachYard, true);
                if (routing == TrainRouting.STATION2BORDER) {
                    origin = coachYardMandatory;
                } else {
                    destination = coachYardMandatory;
                }
            }

            var waitUntil = Game.Time.TimeController.CeilToNextMinute(
                contractController.TimeController.CurrentTime, TimeSpan.FromMinutes(random.Next(10) + 3));

            var contract = new Contract(TrainType.IC, reuseMode, random.Next(100, 999), origin,
                destination, mandatoryStation, false, TimeSpan.FromHours(1),
                10, waitUntil);
            contract.RoutingResult = contractController.DetermineNoShuntingRouting(contract);
            contract.PaymentPerTrain = GaussianRounded(1000 * contract.RoutingResult.Distance, 1000);
            contract.DelayPenalization = GaussianRounded(1000, 100);
            contract.WrongPlatformPenalization = GaussianRounded(1000, 100);
            return contract;
        }

        private Contract RandomRegContract() {
            return null;
        }

        private Contract RandomCommuterContract() {
            // Commuter routing is 40% border to station and 60% station to border; the other two
            // weights are zero. It is drawn once, so the retries below only redraw stations.
            var routing = (TrainRouting)RouletteWheel(0, 0.4, 0.6, 0);
            ReuseMode reuseMode;
            ContractedStationVisit origin;
            ContractedStationVisit destination;
            return GenerateWithRetries(() => {
                switch (routing) {
                    case TrainRouting.BORDER2STATION: {
                        // A train arriving from the border runs to an inner station and is kept
                        // there, which makes it available to later station-to-border commuter
                        // contracts.
                        reuseMode = ReuseMode.ARRIVE_KEEP;
                        var originStation = RandomStation(true, TrainType.COMMUTER);
                        if (originStation == null) {
                            return null;
                        }

                        origin = new ContractedStationVisit(originStation, false);
                        var destinationStation = RandomStation(false, TrainType.COMMUTER);
                        if (destinationStation == null) {
                            return null;
                        }

                        destination = new ContractedStationVisit(destinationStation, false, true);
                        break;
                    }
                    case TrainRouting.STATION2BORDER: {
                        reuseMode = ReuseMode.REUSE_EXIT;
                        // The origin must be a station where a commuter train is already waiting
                        // for reuse; with none waiting this attempt returns null.
                        var originStation = RandomStationWithFreeTrain(TrainType.COMMUTER);
                        if (originStation == null) {
                            return null;
                        }

                        origin = new ContractedStationVisit(originStation, false);
                        // The explicit Active test means the neighbour-of-active-station allowance
                        // in RandomStation can never apply to this destination.
                        var destinationStation = RandomStation(TrainType.COMMUTER,
                            station => station.BorderStation && station.Active);
                        if (destinationStation == null) {
                            return null;
                        }

                        destination = new ContractedStationVisit(destinationStation, false);
                        break;
                    }
                    default:
                        throw new NotImplementedException("Commuter contract for routing " + routing);
                }

                var waitUntil = Game.Time.TimeController.CeilToNextMinute(
                    contractController.TimeController.CurrentTime, TimeSpan.FromMinutes(random.Next(10) + 3));

                var contract = new Contract(TrainType.COMMUTER, reuseMode, random.Next(100, 999), origin,
                    destination, null, true, TimeSpan.FromHours(1),
                    10, waitUntil);
                // Commuter contracts use bidirectional routing, unlike freight and IC, which use
                // no-shunting routing.
                contract.RoutingResult = contractController.DetermineBidirectionalRouting(contract);
                contract.PaymentPerTrain = GaussianRounded(1000 * contract.RoutingResult.Distance, 1000);
                contract.DelayPenalization = GaussianRounded(1000, 100);
                contract.WrongPlatformPenalization = GaussianRounded(1000, 100);
                return contract;
            });
        }

        /// <summary>
        /// Runs the generator up to 10 times and returns its first non-null result, or null
        /// (default) after ten failures; WheelFailedException counts as a failure, while any other
        /// exception propagates to the caller.
        /// </summary>
        private static T GenerateWithRetries<T>([InstantHandle] Func<T> resultGenerator) {
            for (var i = 0; i < 10; i++) {
                T result;
                try {
                    result = resultGenerator();
                } catch (WheelFailedException) {
                    continue;
                }

                if (result != null) {
                    return result;
                }
            }

            return default(T);
        }

        /// <summary>
        /// Returns a normally distributed integer centred on mean with a standard deviation of 2
        /// times range, rounded to a multiple of range and never below range.
        /// </summary>
        private int GaussianRounded(int mean, int range) {
            // Random generator using Box-Muller
            var u1 = 1.0 - random.NextDouble(); //uniform(0,1] random doubles
            var u2 = 1.0 - random.NextDouble();
            var randStdNormal = Math.Sqrt(-2.0 * Math.Log(u1)) *
                           Math.Sin(2.0 * Math.PI * u2); //random normal(0,1)

            var randNormal =
                mean + 2 * range * randStdNormal; //random normal(mean,stdDev^2)
            // Example with mean 200, range 50: a draw of -0.5 gives 150, which stays 150; a draw
            // of -3 gives -100, which is raised to the floor of 50.
            return Math.Max(range, Round(randNormal, range));
        }

        /// <summary>
        /// Snaps to the nearest multiple of range. Math.Round rounds midpoints to even, so
        /// Round(125, 50) gives 2.5, rounded to 2, giving 100, while Round(175, 50) gives 4, giving
        /// 200.
        /// </summary>
        public static int Round(double value, int range) {
            return (int) Math.Round(value / range) * range;
        }

        /// <summary>
        /// Selects only border stations or only non-border stations, as the flag says, weighted by
        /// the train type.
        /// </summary>
        private Station RandomStation(bool borderStation, TrainType trainType) {
            return RandomStation(trainType, station => station.BorderStation == borderStation);
        }

        /// <summary>
        /// Gives one entry per waiting train, so a station where several reusable trains wait is
        /// proportionally more likely to be chosen; returns null if no train of this type is
        /// waiting.
        /// </summary>
        private Station RandomStationWithFreeTrain(TrainType trainType) {
            var stationStream = contractController.TrainController.Trains
                .Where(train => train.WaitingForReuse && train.Schedule.Contract != null &&
                                train.Schedule.Contract.TrainType == trainType)
                .Select(train => {
                    // A train's station is the first occupied track that belongs to a station; if
                    // none of its tracks does, its last scheduled station is used.
                    var occupiedTrack = train.OccupiedNodes.OfType<Track>()
                        .FirstOrDefault(track => track.Station != null);
                    if (occupiedTrack != null) {
                        return occupiedTrack.Station;
                    }

                    return train.LastStation.Station;
                }).ToList();

            return stationStream.Any() ? stationStream[random.Next(stationStream.Count)] : null;
        }

        /// <summary>
        /// Filters by the predicate, by activity and by having a weight for the train type, then
        /// picks by weight. It returns null when nothing qualifies and throws WheelFailedException
        /// when every weight is zero.
        /// </summary>
        private Station RandomStation(TrainType trainType, [InstantHandle] Predicate<Station> predicate) {
            // Sometimes we use stations without active tracks by spawning/dissappearing trains at active neighbours
            var includingNeighbours = random.NextDouble() < 0.3;
            var candidates = GameController.StationRepository.GetStations().Where(s => predicate(s))
                .Where(s => s.Active || (includingNeighbours && contractController.GameBoard.StationsTopology
                                             .Neighbours(s).Any(s1 => s1.Active)))
                .Where(s => s.Weights.ContainsKey(trainType))
                .ToList();
            var weights = candidates.Select(s => s.Weights[trainType]).ToArray();
            if (weights.Length == 0) {
                return null;
            }

            return candidates[RouletteWheel(weights)];
        }
        /// <summary>
        /// Builds cumulative sums and returns the first index whose sum is above a uniform draw.
        /// Example: weights 0.3, 0.28, 0, 0.42 give 0.3, 0.58, 0.58, 1.0; a draw of 0.45 selects 1,
        /// and a zero weight, like index 2, can never be selected.
        /// </summary>
        private int RouletteWheel(params double[] weights) {
            var wheel = new double[weights.Length];
            var sum = 0.0;
            for (var i = 0; i < weights.Length; i++) {
                sum += weights[i];
                wheel[i] = sum;
            }

            // When all weights are zero there is nothing to pick, and the exception lets
            // GenerateWithRetries treat this as a failed attempt.
            if (sum == 0) {
                throw new WheelFailedException();
            }

            var target = random.NextDouble() * wheel.Last();
            for (var i = 0; i < wheel.Length; i++) {
                if (target < wheel[i]) {
                    return i; // Found segment to be selected
                }
            }

            throw new Exception("big error in code");
        }

        /// <summary>
        /// Thrown only by RouletteWheel and caught only by GenerateWithRetries.
        /// </summary>
        class WheelFailedException : Exception {
        }

        /// <summary>
        /// The values must match the index order of the weights passed to RouletteWheel, because
        /// the drawn index is cast straight to this enum.
        /// </summary>
        enum TrainRouting {
            BORDER2BORDER = 0,
            BORDER2STATION = 1,
            STATION2BORDER = 2,
            STATION2STATION = 3
        }
    }
}
