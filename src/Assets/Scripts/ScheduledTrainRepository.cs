/*
 * Keeps scheduled trains in memory keyed by their Uuid and turns them into and out of a
 * serializable snapshot. SavedScheduledTrainRepository stores each train as a SavedScheduledTrain.
 * Its Load rebuilds the trains in two passes: the first creates and adds every train, and the
 * second resolves the ConvertsTo and ConvertsFrom links, which are saved as Uuids, against the
 * repository. The second pass must wait for the first, because a link can name a train that comes
 * later in the list. Load adds to whatever the repository already holds, so a saved Uuid that is
 * already present throws ArgumentException unless Clear ran first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using Game.Schedule;
using Game.Train;

namespace Game
{
    public class ScheduledTrainRepository
    {
        private readonly Dictionary<string, ScheduledTrain> trains = new Dictionary<string, ScheduledTrain>();

        /// <summary>
        /// Gives null for a uuid that is not stored rather than throwing; a null uuid still throws,
        /// because Dictionary rejects null keys.
        /// </summary>
        public ScheduledTrain GetTrainByUuid(string uuid) => trains.ContainsKey(uuid) ? trains[uuid] : null;

        public void AddTrain(ScheduledTrain train)
        {
            // A second train with the same Uuid is refused with a message naming the train, so one
            // Uuid never maps to two trains and the Uuid-based conversion links stay unambiguous.
            if (trains.ContainsKey(train.Uuid))
            {
                throw new ArgumentException($"Scheduled train: {train} is already in scheduled train repository");
            }

            trains.Add(train.Uuid, train);
        }

        public void Clear()
        {
            trains.Clear();
        }

        [Serializable]
        public class SavedScheduledTrainRepository
        {
            private readonly List<SavedScheduledTrain> trains;

            public SavedScheduledTrainRepository(ScheduledTrainRepository scheduledTrainRepository)
            {
                trains = scheduledTrainRepository.trains.Values.Select(train => new SavedScheduledTrain(train)).ToList();
            }

            public void Load(ScheduledTrainRepository scheduledTrainRepository, ContractController contractController)
            {
                trains.ForEach(savedTrain => scheduledTrainRepository.AddTrain(savedTrain.Load(contractController)));
                trains.ForEach(savedTrain => savedTrain.LoadConversions(scheduledTrainRepository));
            }
        }

        [Serializable]
        private class SavedScheduledTrain
        {
            private readonly string uuid;
            private readonly string reportingNumber;
            private readonly float maxSpeed;
            private readonly List<StationVisit.SavedStationVisit> visits;
            private readonly List<Vehicle.SavedVehicle> vehicles;
            private readonly bool isPrototype;
            /// <summary>
            /// Stays null when the train had no contract; Load then gets null through the ?. call
            /// instead of restoring a contract.
            /// </summary>
            private readonly Contract.Contract.SavedContractReference contract;
            private readonly string origin;
            private readonly string destination;
            private readonly bool keepAtTerminus;
            private readonly bool disposed;
            private readonly string convertsTo;
            private readonly string convertsFrom;

            public SavedScheduledTrain(ScheduledTrain train)
            {
                uuid = train.Uuid;
                reportingNumber = train.ReportingNumber;
                maxSpeed = train.MaxSpeed;
                visits = train.Visits.Select(visit => new StationVisit.SavedStationVisit(visit)).ToList();
                vehicles = train.Vehicles.Select(vehicle => new Vehicle.SavedVehicle(vehicle)).ToList();
                isPrototype = train.IsPrototype;
                if (train.Contract != null)
                {
                    contract = new Contract.Contract.SavedContractReference(train.Contract);
                }
                origin = train.Origin;
                destination = train.Destination;
                keepAtTerminus = train.KeepAtTerminus;
                disposed = train.Disposed;
                // Links are kept as Uuids, not as trains, so two trains that point at each other
                // are saved without nesting one inside the other; LoadConversions turns them back
                // into references.
                convertsTo = train.ConvertsTo?.Uuid;
                convertsFrom = train.ConvertsFrom?.Uuid;
            }

            public ScheduledTrain Load(ContractController contractController)
            {
                // ConvertsTo and ConvertsFrom are left unset here because the trains they name may
                // not have been created yet.
                return new ScheduledTrain(uuid, reportingNumber, maxSpeed, visits.Select(visit => visit.Load()).ToList(),
                    vehicles.Select(vehicle => vehicle.Load()).ToList(), isPrototype, contract?.Load(contractController))
                {
                    Origin = origin, Destination = destination, KeepAtTerminus = keepAtTerminus, Disposed = disposed
                };
            }

            public void LoadConversions(ScheduledTrainRepository scheduledTrainRepository)
            {
                // Expects the first pass to have added this train; if the repository lacks it,
                // train is null and setting a link throws. A link Uuid that no stored train has
                // becomes a null link.
                ScheduledTrain train = scheduledTrainRepository.GetTrainByUuid(uuid);
                if (convertsTo != null)
                {
                    train.ConvertsTo = scheduledTrainRepository.GetTrainByUuid(convertsTo);
                }
                if (convertsFrom != null)
                {
                    train.ConvertsFrom = scheduledTrainRepository.GetTrainByUuid(convertsFrom);
                }
            }
        }
    }
}
