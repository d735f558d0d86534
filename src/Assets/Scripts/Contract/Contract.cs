/*
 * Describes a train contract: its train type, origin, destination, optional mandatory stop, how
 * many trains must run and at what period, plus payment and penalty amounts that are set after
 * construction. Derived properties compute penalties from those amounts and check whether the
 * prototype train sits wholly in the origin station. Two contracts are equal when train type and
 * contract number match. SavedContract snapshots a contract for serialization and rebuilds it
 * through Load and then LoadAutomation. SavedContractReference keeps only the number and looks the
 * contract up again in a ContractController.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Automation;
using Game.Railroad;
using Game.Schedule;
using Game.Topology;
using Game.Train;
using UnityEngine;

namespace Game.Contract
{
    public class Contract
    {
        public readonly TrainType TrainType;
        public readonly ReuseMode ReuseMode;
        public readonly int ContractNumber;
        public readonly ContractedStationVisit Origin;
        public readonly ContractedStationVisit Destination;
        /// <summary>
        /// May be null when the contract has no mandatory stop; the save and load code checks for
        /// this.
        /// </summary>
        public readonly ContractedStationVisit MandatoryStop;
        /// <summary>
        /// Null unless assigned; SavedContract stores and restores it only when present, and
        /// likewise for DestinationFromPrototype.
        /// </summary>
        public StationVisit OriginFromPrototype;
        public StationVisit DestinationFromPrototype;
        public readonly bool StopsAtEveryStation;
        public readonly TimeSpan Period;
        /// <summary>
        /// MandatoryCount is the number of trains owed and DispatchedCount the number already sent;
        /// their difference drives RejectPenalization.
        /// </summary>
        public int MandatoryCount;
        public int DispatchedCount;
        public readonly TimeSpan OfferedUntil;
        /// <summary>
        /// Starts empty and is replaced wholesale by SavedContract.LoadAutomation on load.
        /// </summary>
        public List<TrainAutomation> Automation = new List<TrainAutomation>();

        public Contract(
            TrainType trainType,
            ReuseMode reuseMode,
            int contractNumber,
            ContractedStationVisit origin,
            ContractedStationVisit destination,
            ContractedStationVisit mandatoryStop,
            bool stopsAtEveryStation,
            TimeSpan period,
            int mandatoryCount,
            TimeSpan offeredUntil)
        {
            TrainType = trainType;
            ReuseMode = reuseMode;
            ContractNumber = contractNumber;
            Origin = origin;
            Destination = destination;
            MandatoryStop = mandatoryStop;
            StopsAtEveryStation = stopsAtEveryStation;
            Period = period;
            MandatoryCount = mandatoryCount;
            OfferedUntil = offeredUntil;
            // Every new contract starts as NEW; a loaded contract has this overwritten by its
            // saved status.
            Status = ContractStatus.NEW;
            this.ReuseMode = reuseMode;
        }

        public DistanceMatrix<Station, AutoBlock>.RoutingResult RoutingResult { get; set; }

        public int PaymentPerTrain { get; set; }

        public int DelayPenalization { get; set; }

        public int WrongPlatformPenalization { get; set; }

        /// <summary>
        /// Always twice the per-train payment, e.g. a payment of 100 gives a penalty of 200.
        /// </summary>
        public int MissedStopPenalization
        {
            get { return PaymentPerTrain*2; }
        }

        public Train.Train Prototype { get; set; }

        public ContractStatus Status { get; set; }

        public int MaxSpeed
        {
            get { return TrainTypeConfig.MaxSpeed(TrainType); }
        }

        /// <summary>
        /// True only for NEW, TRIAL, ACCEPTED and ACTIVE; any other status cannot be rejected.
        /// </summary>
        public bool IsRejectable
        {
            get
            {
                return new[]
                {
                    ContractStatus.NEW, ContractStatus.TRIAL, ContractStatus.ACCEPTED, ContractStatus.ACTIVE
                }.Contains(Status);
            }
        }

        /// <summary>
        /// Charges the payment for each train still owed, e.g. 5 mandatory, 2 dispatched, payment
        /// 100 gives (5 - 2) * 100 = 300.
        /// </summary>
        public int RejectPenalization
        {
            get { return (MandatoryCount - DispatchedCount)*PaymentPerTrain; }
        }

        /// <summary>
        /// False when there is no prototype or when any occupied node is not a Track or belongs to
        /// another station. A prototype with no occupied nodes counts as in origin, since All is
        /// true on an empty sequence.
        /// </summary>
        public bool PrototypeInOrigin
        {
            get
            {
                return Prototype != null &&
                       Prototype.occupiedNodes.All(
                           node =>
                           {
                               var track = node as Track;
                               if (track == null) return false;
                               return track.Station == Origin.Station;
                           }
                       );
            }
        }

        /// <summary>
        /// Identity rests on train type and contract number only; stations, counts and status are
        /// ignored.
        /// </summary>
        bool Equals(Contract other)
        {
            return TrainType == other.TrainType && ContractNumber == other.ContractNumber;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Contract) obj);
        }

        /// <summary>
        /// Combines the same two fields Equals compares, so equal contracts share a hash, e.g. type
        /// value 2 and number 5 give (2 * 397) ^ 5 = 794 ^ 5 = 799.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked { return ((int) TrainType*397) ^ ContractNumber; }
        }

        /// <summary>
        /// Serializable snapshot that swaps live objects for their saved forms: stations become
        /// saved visits and the prototype becomes a train reference.
        /// </summary>
        [Serializable]
        public class SavedContract
        {
            readonly TrainType trainType;
            readonly ReuseMode reuseMode;
            public readonly int ContractNumber;
            readonly ContractedStationVisit.SavedContractedStationVisit origin;
            readonly ContractedStationVisit.SavedContractedStationVisit destination;
            readonly ContractedStationVisit.SavedContractedStationVisit mandatoryStop;
            readonly StationVisit.SavedStationVisit originFromPrototype;
            readonly StationVisit.SavedStationVisit destinationFromPrototype;
            readonly bool stopsAtEveryStation;
            readonly TimeSpan period;
            readonly int count;
            readonly TimeSpan offeredUntil;
            readonly int paymentPerTrain;
            readonly int delayPenalization;
            readonly int wrongPlatformPenalization;
            readonly int dispatchedCount;
            public readonly Train.Train.SavedTrainReference Prototype;
            readonly ContractStatus status;
            readonly List<TrainAutomation.SavedTrainAutomation> automation;
            [NonSerialized] readonly Contract original;

            /// <summary>
            /// Optional parts (prototype, mandatory stop, the two prototype visits) are left null
            /// when the contract lacks them, and Load turns those nulls back into nulls.
            /// </summary>
            public SavedContract(Contract contract)
            {
                trainType = contract.TrainType;
                reuseMode = contract.ReuseMode;
                ContractNumber = contract.ContractNumber;
                period = contract.Period;
                count = contract.MandatoryCount;
                offeredUntil = contract.OfferedUntil;
                if (contract.Prototype != null)
                {
                    Prototype = new Train.Train.SavedTrainReference(contract.Prototype);
                }
                origin = new ContractedStationVisit.SavedContractedStationVisit(contract.Origin);
                destination = new ContractedStationVisit.SavedContractedStationVisit(contract.Destination);
                if (contract.MandatoryStop != null)
                {
                    mandatoryStop = new ContractedStationVisit.SavedContractedStationVisit(contract.MandatoryStop);
                }
                stopsAtEveryStation = contract.StopsAtEveryStation;
                status = contract.Status;
                paymentPerTrain = contract.PaymentPerTrain;
                delayPenalization = contract.DelayPenalization;
                wrongPlatformPenalization = contract.WrongPlatformPenalization;

                if (contract.OriginFromPrototype != null)
                {
                    originFromPrototype = new StationVisit.SavedStationVisit(contract.OriginFromPrototype);
                }
                if (contract.DestinationFromPrototype != null)
                {
                    destinationFromPrototype = new StationVisit.SavedStationVisit(contract.DestinationFromPrototype);
                }

                dispatchedCount = contract.DispatchedCount;
                original = contract;
                automation =
                    contract.Automation
                        .Select(trainAutomation => new TrainAutomation.SavedTrainAutomation(trainAutomation)).ToList();
            }

            public Contract Load()
            {
                ContractedStationVisit origin = this.origin.Load();
                ContractedStationVisit destination = this.destination.Load();
                ContractedStationVisit mandatoryStop = this.mandatoryStop == null ? null : this.mandatoryStop.Load();
                StationVisit originFromPrototype = this.originFromPrototype == null
                    ? null
                    : this.originFromPrototype.Load();
                StationVisit destinationFromPrototype = this.destinationFromPrototype == null
                    ? null
                    : this.destinationFromPrototype.Load();
                // Payment, penalties, status, prototype visits and dispatched count are not
                // constructor parameters, so they are restored through the object initializer.
                // Prototype is not set here; the public saved Prototype reference is exposed for
                // resolution elsewhere.
                return new Contract(trainType, reuseMode, ContractNumber, origin, destination, mandatoryStop, stopsAtEveryStation, period, count, offeredUntil) { Status = status, PaymentPerTrain = paymentPerTrain, DelayPenalization = delayPenalization, WrongPlatformPenalization = wrongPlatformPenalization, OriginFromPrototype = originFromPrototype, DestinationFromPrototype = destinationFromPrototype, DispatchedCount = dispatchedCount };
            }

            /// <summary>
            /// Second loading step: it needs the Contract returned by Load and replaces that
            /// contract's empty Automation list with the loaded entries.
            /// </summary>
            public void LoadAutomation(Contract contract)
            {
                contract.Automation =
                    automation.Select(trainAutomation => trainAutomation.Load())
                        .ToList();
            }
        }

        /// <summary>
        /// Persists a contract by its number alone, without the train type that Equals also uses.
        /// </summary>
        [Serializable]
        public class SavedContractReference
        {
            readonly int contractNumber;

            public SavedContractReference(Contract contract)
            {
                contractNumber = contract.ContractNumber;
            }

            /// <summary>
            /// Returns the first contract in the controller with the saved number. When none
            /// matches, it logs a warning and returns null, so callers must handle null.
            /// </summary>
            public Contract Load(ContractController contractController)
            {
                Contract contract =
                    contractController.Contracts.FirstOrDefault(c => c.ContractNumber == contractNumber);
                if (contract == null)
                {
                    Debug.LogWarning("Contract " + contractNumber + " not found.");
                }
                return contract;
            }
        }
    }
}
