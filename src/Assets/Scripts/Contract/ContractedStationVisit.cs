/*
 * A single planned stop of a contract at a station, with the stop duration and whether the station
 * ends the route. A zero duration means the train passes without stopping. Value equality covers
 * all three fields, and the nested saved form keeps a station reference so the visit can be
 * rebuilt after loading.
 */
using System;
using Game.Railroad;
using JetBrains.Annotations;

namespace Game.Contract
{
    public class ContractedStationVisit
    {
        [NotNull] public readonly Station Station;
        public readonly TimeSpan Duration;
        public readonly bool IsTerminus;

        /// <summary>
        /// Also true when the three-argument constructor is given a zero duration explicitly.
        /// </summary>
        public bool NonStop
        {
            get { return Duration == TimeSpan.Zero; }
        }

        /// <summary>
        /// Turns the flag into a duration: zero for non-stop, otherwise
        /// TrainController.DEFAULT_STOP_DURATION.
        /// </summary>
        public ContractedStationVisit([NotNull] Station station, bool nonStop, bool isTerminus = false) :
            this(station, nonStop ? TimeSpan.Zero : TrainController.DEFAULT_STOP_DURATION, isTerminus)
        {
        }

        public ContractedStationVisit([NotNull] Station station, TimeSpan duration, bool isTerminus)
        {
            // Enforces the NotNull contract, so Station is never null afterwards and Equals and
            // GetHashCode can call it without checks.
            if (station == null) throw new ArgumentNullException("station");
            Station = station;
            Duration = duration;
            IsTerminus = isTerminus;
        }

        bool Equals(ContractedStationVisit other)
        {
            return Station.Equals(other.Station) && Duration.Equals(other.Duration) && IsTerminus == other.IsTerminus;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ContractedStationVisit) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the same three fields that Equals compares, so equal visits hash alike.
                int hashCode = Station.GetHashCode();
                hashCode = (hashCode*397) ^ Duration.GetHashCode();
                hashCode = (hashCode*397) ^ IsTerminus.GetHashCode();
                return hashCode;
            }
        }

        [Serializable]
        public class SavedContractedStationVisit
        {
            [NotNull] readonly SavedStationReference stationReference;
            readonly TimeSpan duration;
            readonly bool isTerminus;

            public SavedContractedStationVisit(ContractedStationVisit contractedStationVisit)
            {
                stationReference = new SavedStationReference(contractedStationVisit.Station);
                duration = contractedStationVisit.Duration;
                isTerminus = contractedStationVisit.IsTerminus;
            }

            /// <summary>
            /// Rebuilds through the checking constructor, so a station reference that loads to null
            /// raises ArgumentNullException.
            /// </summary>
            public ContractedStationVisit Load()
            {
                Station station = stationReference.Load();
                return new ContractedStationVisit(station, duration, isTerminus);
            }
        }
    }
}
