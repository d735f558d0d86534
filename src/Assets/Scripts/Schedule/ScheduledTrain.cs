/*
 * Holds one scheduled train run: an ordered list of station visits, its vehicles, speed limit,
 * endpoints and an optional contract. A train is identified only by its Uuid, which drives
 * equality, hashing and the serializable reference that reloads it from the repository.
 * SetConversion links two runs into a chain, so one train's arrival becomes the next run's
 * departure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using Game.Railroad;
using Game.Train;
using UnityEngine;

namespace Game.Schedule
{
    public class ScheduledTrain
    {        
        public readonly string Uuid;
        public readonly string ReportingNumber;
        public readonly float MaxSpeed;
        public readonly List<StationVisit> Visits;
        public List<Vehicle> Vehicles { get; private set; }
        public string Origin;
        public string Destination;
        public ScheduledTrain ConvertsTo;
        public ScheduledTrain ConvertsFrom;
        public readonly bool IsPrototype;
        public Contract.Contract Contract;
        public bool KeepAtTerminus;

        public bool Disposed;

        public ScheduledTrain(string uuid, string reportingNumber, float maxSpeed, List<StationVisit> visits,
            List<Vehicle> vehicles, bool isPrototype, Contract.Contract contract)
        {
            if (visits == null)
            {
                throw new ArgumentNullException(nameof(visits));
            }
            
            // A null uuid is replaced with a fresh GUID string, so every instance has a usable
            // identity. Visits must be non-null, but an empty list is accepted, and it makes the
            // Visits[0]-based properties throw.
            if (uuid == null)
            {
                uuid = Guid.NewGuid().ToString();
            }
            
            Uuid = uuid;
            ReportingNumber = reportingNumber;
            MaxSpeed = maxSpeed;
            Visits = visits;
            Vehicles = vehicles;
            IsPrototype = isPrototype;
            Contract = contract;
        }

        /// <summary>
        /// A stopping train is prepared one minute before its first scheduled time. For example, a
        /// first visit from 08:00 gives 07:59. A non-stop first visit uses its own time unchanged.
        /// </summary>
        public TimeSpan PrepareTime => Visits[0].NonStop ? Visits[0].From : Visits[0].From.Subtract(TimeSpan.FromMinutes(1));

        public Station FirstStation => Visits[0].Station;

        public Track PrepareTrack => Visits[0].Track;

        /// <summary>
        /// Requires the next run to start where this one ends. It sets both links, cancels keeping
        /// this train at its terminus, and changes the next run's first visit to begin at this
        /// run's last departure time on the same track.
        /// </summary>
        public void SetConversion(ScheduledTrain convertsTo)
        {
            if (!convertsTo.Visits.First().Station.Equals(Visits.Last().Station))
            {
                throw new Exception("Bad station for conversion train.");
            }
            
            ConvertsTo = convertsTo;
            convertsTo.ConvertsFrom = this;
            KeepAtTerminus = false;
            
            convertsTo.Visits.First().From = Visits.Last().To;
            convertsTo.Visits.First().Track = Visits.Last().Track;
        }
        
        /// <summary>
        /// Persists only the Uuid. Load resolves it through the repository at load time, so the
        /// target train must already be registered there.
        /// </summary>
        [Serializable]
        public class SavedScheduledTrainReference
        {
            private readonly string uuid;

            public SavedScheduledTrainReference(ScheduledTrain scheduledTrain)
            {
                uuid = scheduledTrain.Uuid;
            }

            public ScheduledTrain Load()
            {
                return GameController.ScheduledTrainRepository.GetTrainByUuid(uuid);
            }
        }
        
        private bool Equals(ScheduledTrain other)
        {
            return string.Equals(Uuid, other.Uuid);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means a subclass instance never equals a ScheduledTrain, even
            // with the same Uuid.
            if (obj.GetType() != GetType()) return false;
            return Equals((ScheduledTrain) obj);
        }

        public override int GetHashCode()
        {
            return Uuid.GetHashCode();
        }

        public override string ToString() => $"Schedule#{ReportingNumber}:{Uuid}";
    }
}
