/*
 * Builds a ScheduledTrain with chained calls that lay out its timetable from a running time
 * cursor. The cursor starts at the spawn time. Stops and transits move it forward; passes record
 * it without moving it. The first visit added is the only one that carries the direction.
 * Contract-based visits require PrototypeForContract first, and Build hands the collected visits
 * and vehicles to a new train with a freshly generated Uuid.
 */
using System;
using System.Collections.Generic;
using Game.Contract;
using Game.Railroad;
using Game.Train;
using UnityEngine;

namespace Game.Schedule
{
    public class ScheduledTrainBuilder
    {
        /// <summary>
        /// Speeds are kept as km/h divided by 3.6, so 160 km/h becomes about 44.4.
        /// </summary>
        public static readonly float DEFAULT_MAX_SPEED = 160 / 3.6f;
     
        private readonly string reportingNumber;
        /// <summary>
        /// Running clock of the timetable. Each visit is stamped from it, so call order equals
        /// timetable order.
        /// </summary>
        private TimeSpan time;
        private RailroadDirection direction;
        private float maxSpeed;
        private string origin;
        private string destination;
        List<StationVisit> Stations = new List<StationVisit>();
        List<Vehicle> Vehicles = new List<Vehicle>();
        /// <summary>
        /// Ensures only the first visit added, whether stop or pass, receives the direction.
        /// </summary>
        private bool firstStation = true;
        private bool prototype;
        private bool keepAtTerminus;
        private Contract.Contract contract;

        public ScheduledTrainBuilder(string reportingNumber, TimeSpan spawnTime, RailroadDirection direction)
        {
            this.reportingNumber = reportingNumber;
            time = spawnTime;
            this.direction = direction;
            maxSpeed = DEFAULT_MAX_SPEED;
        }
        
        /// <summary>
        /// The visit spans the cursor before and after adding duration. For example, a cursor at
        /// 10:00 plus a 2-minute stop gives a visit from 10:00 to 10:02, and the cursor is left at
        /// 10:02 for the next call.
        /// </summary>
        private ScheduledTrainBuilder WithStop(Station station, int trackNumber, TimeSpan duration, bool terminus)
        {
            var fromTime = time;
            time += duration;
            StationVisit stationVisit;

            Track stationTrack = StationTrack(station, trackNumber);

            if (firstStation)
            {
                stationVisit = new StationVisit(fromTime, time, station, stationTrack, terminus, direction);
                firstStation = false;
            }
            else
            {
                stationVisit = new StationVisit(fromTime, time, station, stationTrack, terminus);
            }
            
            Stations.Add(stationVisit);
            return this;
        }

        public ScheduledTrainBuilder WithStop(Station station, int trackNumber, TimeSpan duration)
        {
            return WithStop(station, trackNumber, duration, false);
        }

        public ScheduledTrainBuilder WithTerminus(Station station, int trackNumber, TimeSpan duration)
        {
            return WithStop(station, trackNumber, duration, true);
        }
        
        public ScheduledTrainBuilder WithStop(Station station, int trackNumber)
        {
            return WithStop(station, trackNumber, TrainController.DEFAULT_STOP_DURATION, false);
        }
        
        public ScheduledTrainBuilder WithTerminus(Station station, int trackNumber)
        {
            return WithStop(station, trackNumber, TrainController.DEFAULT_STOP_DURATION, true);
        } 

        /// <summary>
        /// A pass is recorded at the current cursor time and does not advance it, so the travel
        /// time to the next point must come from WithTransit.
        /// </summary>
        public ScheduledTrainBuilder WithPass(Station station, int trackNumber)
        {
            StationVisit stationVisit;

            Track stationTrack = StationTrack(station, trackNumber);

            if (firstStation)
            {
                stationVisit = new StationVisit(time, station, stationTrack, direction);
                firstStation = false;
            }
            else
            {
                stationVisit = new StationVisit(time, station, stationTrack);    
            }
            
            Stations.Add(stationVisit);
            return this;
        }

        /// <summary>
        /// Turns a contract visit into a pass, terminus or plain stop, in that priority, using the
        /// contract's own duration.
        /// </summary>
        public ScheduledTrainBuilder WithContractedStationVisit(ContractedStationVisit visit, int trackNumber)
        {
            if (contract == null)
            {
                throw new Exception("WithContractedStationVisit can be called only after PrototypeForContract call.");
            }
            
            if (visit.NonStop)
            {
                return WithPass(visit.Station, trackNumber);
            }

            if (visit.IsTerminus)
            {
                return WithTerminus(visit.Station, trackNumber, visit.Duration);                
            }
            
            return WithStop(visit.Station, trackNumber, visit.Duration);
        }

        /// <summary>
        /// Passes -1 as the track number, which StationTrack maps to no track, leaving the visit
        /// without an assigned track.
        /// </summary>
        public ScheduledTrainBuilder WithContractedStationVisit(ContractedStationVisit visit)
        {
            if (contract == null)
            {
                throw new Exception("WithContractedStationVisit can be called only after PrototypeForContract call.");
            }

            if (visit.NonStop)
            {
                return WithPass(visit.Station, -1);
            }

            if (visit.IsTerminus)
            {
                return WithTerminus(visit.Station, -1, visit.Duration);                
            }
            
            return WithStop(visit.Station, -1, visit.Duration);
        }

        /// <summary>
        /// Adds travel time between visits. For example, a cursor at 10:02 plus 15 minutes places
        /// the next visit at 10:17.
        /// </summary>
        public ScheduledTrainBuilder WithTransit(TimeSpan duration)
        {
            time += duration;
            return this;
        }

        public ScheduledTrainBuilder Origin(string station)
        {
            origin = station;
            return this;
        }
        
        public ScheduledTrainBuilder Destination(string station)
        {
            destination = station;
            return this;
        }
        
        public ScheduledTrainBuilder HavingPassengerCars(int count)
        {
            for (var i = 0; i < count; i++)
            {
                Vehicles.Add(new PassengerCar());
            }
            return this;
        }

        public ScheduledTrainBuilder HavingCargoCars(int count)
        {
            for (var i = 0; i < count; i++)
            {
                Vehicles.Add(new CargoCar());
            }
            return this;
        }

        public ScheduledTrainBuilder HavingLocomotive()
        {
            Vehicles.Add(new Locomotive());
            return this;
        }

        /// <summary>
        /// Replaces any earlier speed. Integer km/h are converted the same way as the default, so
        /// 120 becomes about 33.3.
        /// </summary>
        public ScheduledTrainBuilder HavingMaxSpeed(int speedKmph)
        {
            maxSpeed = speedKmph / 3.6f;
            return this;
        }

        /// <summary>
        /// Besides marking the train as a prototype, keeps it at its terminus only when the
        /// contract's reuse mode is ARRIVE_KEEP.
        /// </summary>
        public ScheduledTrainBuilder PrototypeForContract(Contract.Contract contract)
        {
            prototype = true;
            this.contract = contract;
            keepAtTerminus = contract.ReuseMode == ReuseMode.ARRIVE_KEEP;
            return this;
        }
        
        /// <summary>
        /// Track numbers of zero or less mean no track and return null. A positive number must
        /// exist in the station's tracks, otherwise it throws.
        /// </summary>
        private Track StationTrack(Station station, int trackNumber)
        {
            Track stationTrack = null;
            if (trackNumber > 0)
            {
                if (!station.Tracks.ContainsKey(trackNumber))
                {
                    throw new Exception("Wrong track number [" + trackNumber + "] for station: " + station.Name);
                }

                stationTrack = station.Tracks[trackNumber];
            }

            return stationTrack;
        }
        
        /// <summary>
        /// A null uuid makes the train generate a new GUID. The builder's own lists are passed, not
        /// copies, so adding to this builder after Build also changes the built train.
        /// </summary>
        public ScheduledTrain Build()
        {
            return new ScheduledTrain(null, reportingNumber, maxSpeed, Stations, Vehicles, prototype, contract)
                { Destination = destination, Origin = origin, KeepAtTerminus = keepAtTerminus };
        }
    }
}
