/*
 * Describes one scheduled or actual call of a train at a station: a time window, the station and
 * track, whether it is a non-stop pass or a terminus, an optional direction and a departed flag.
 * Schedule and scoring code compare visits with Matches and Equals, and SavedStationVisit takes a
 * serializable snapshot that Load turns back into a new visit through the same constructors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Train;
using UnityEngine;

namespace Game.Schedule
{
    public class StationVisit
    {
        /// <summary>
        /// Arrival and departure times; for a non-stop pass both hold the same instant.
        /// </summary>
        public TimeSpan From;
        public TimeSpan To;

        public Station Station;
        public Track Track;
        
        public bool NonStop;
        public bool Terminus;

        /// <summary>
        /// Holds East whenever no direction was given; read it only through Direction, which checks
        /// firstVisit first.
        /// </summary>
        private RailroadDirection direction;
        /// <summary>
        /// True only when a non-null direction was assigned, so the getter can tell "no direction"
        /// from a real East.
        /// </summary>
        private bool firstVisit;

        public bool Departed;

        public StationVisit(TimeSpan from, TimeSpan to, Station station, Track track, bool terminus, RailroadDirection? direction = null)
        {
            From = from;
            To = to;
            Station = station;
            Track = track;
            Terminus = terminus;
            Direction = direction;
            NonStop = false;
        }

        /// <summary>
        /// A pass-through visit: the window has zero length, NonStop is true and the visit is never
        /// a terminus.
        /// </summary>
        public StationVisit(TimeSpan at, Station station, Track track, RailroadDirection? direction = null)
        {
            From = at;
            To = at;
            Station = station;
            Track = track;
            Terminus = false;
            Direction = direction;
            NonStop = true;
        }

        public RailroadDirection? Direction
        {
            // Gives back null unless a direction was set, so callers never see the East
            // placeholder.
            get => !firstVisit ? (RailroadDirection?) null : direction;
            
            set
            {
                if (value == null)
                {
                    this.direction = RailroadDirection.East;
                    firstVisit = false;
                    return;
                }
                firstVisit = true;
                this.direction = value.GetValueOrDefault();
            }
        }

        public void ChangeTrackNumber(int newTrackNumber)
        {
            // The number is an index into the station's own track list, so it has to lie within
            // Station.Tracks.
            Track = Station.Tracks[newTrackNumber];
        }
        
        /// <summary>
        /// Overlap test with strict bounds, so windows that only touch do not match: a visit from
        /// 10:00 to 10:05 checked against 10:05 to 10:10 fails because To &gt; from is false.
        /// </summary>
        public bool Matches(Station station, TimeSpan from, TimeSpan to)
        {
            return Station == station 
                && To > from
                && From < to;
        }

        [Serializable]
        public class SavedStationVisit
        {
            /// <summary>
            /// Raw fields are copied here, not the Direction property, so Load can rebuild the same
            /// null-or-value direction from firstVisit.
            /// </summary>
            readonly TimeSpan from;
            readonly TimeSpan to;
            readonly SavedStationReference stationReference;
            readonly SavedNodeReference track;
            readonly RailroadDirection direction;
            readonly bool firstVisit;
            readonly bool departed;
            readonly bool nonStop;
            readonly bool terminus;
            [NonSerialized] readonly StationVisit original;
            
            public SavedStationVisit(StationVisit stationVisit)
            {
                from = stationVisit.From;
                to = stationVisit.To;
                stationReference = new SavedStationReference(stationVisit.Station);
                // A visit without a track leaves this reference null, and Load then passes a null
                // Track back through the ?. call.
                if (stationVisit.Track != null) {
                    track = new SavedNodeReference(stationVisit.Track);    
                }
                direction = stationVisit.direction;
                firstVisit = stationVisit.firstVisit;
                departed = stationVisit.Departed;
                nonStop = stationVisit.NonStop;
                terminus = stationVisit.Terminus;
                original = stationVisit;
            }
        
            public StationVisit Load()
            {
                StationVisit visit;
                // Rebuilds the nullable direction so the constructor's Direction setter sets
                // firstVisit and direction again.
                RailroadDirection? direction = !firstVisit ? (RailroadDirection?) null : this.direction;
                if (nonStop)
                {
                    // A pass-through is rebuilt with its single time, so the saved To and terminus
                    // are not used here.
                    visit = new StationVisit(from, stationReference.Load(), (Track) track?.GetNode(), direction);
                }
                else
                {
                    visit = new StationVisit(from, to, stationReference.Load(), (Track) track?.GetNode(), terminus, direction);    
                }
                // Departed is not a constructor argument, so it is restored after the visit is
                // built.
                visit.Departed = departed;
                return visit;
            }
        }

        private bool Equals(StationVisit other)
        {
            // Stations are compared by LevelChar and tracks by reference or, when both are
            // present, by Name; GetHashCode uses the same keys so equal visits hash alike.
            return From.Equals(other.From) 
                   && To.Equals(other.To) 
                   && Equals(Station.LevelChar, other.Station.LevelChar) 
                   && (ReferenceEquals(Track, other.Track) || !ReferenceEquals(Track, null) && !ReferenceEquals(other.Track, null) && Equals(Track.Name, other.Track.Name))
                   && NonStop == other.NonStop 
                   && Terminus == other.Terminus 
                   && direction == other.direction 
                   && firstVisit == other.firstVisit 
                   && Departed == other.Departed;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((StationVisit) obj);
        }

        public override int GetHashCode()
        {
            // Each field is folded in with multiply-by-397 and XOR, and missing station or track
            // adds 0.
            int hashCode = From.GetHashCode();
            hashCode = (hashCode * 397) ^ To.GetHashCode();
            hashCode = (hashCode * 397) ^ (Station != null ? Station.LevelChar.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Track != null ? Track.Name.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ NonStop.GetHashCode();
            hashCode = (hashCode * 397) ^ Terminus.GetHashCode();
            hashCode = (hashCode * 397) ^ (int) direction;
            hashCode = (hashCode * 397) ^ firstVisit.GetHashCode();
            hashCode = (hashCode * 397) ^ Departed.GetHashCode();
            return hashCode;
        }

        public override string ToString()
        {
            return $"{Station}[{Track}]: {From}-{To}";
        }
    }
}
