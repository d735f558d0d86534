/*
 * A station asset holding its tracks by number, weights per train type and waiting trains.
 * StationBuilder gathers the values, and Build creates a ScriptableObject instance and calls
 * InitStation once, which also registers the station on its sign and on each track.
 * SavedStationReference keeps only the name and auto-accept flag and resolves the station by name
 * through the repository. Stations compare and hash by Name alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Contract;
using Game.Schedule;
using Game.Train;
using UnityEngine;

namespace Game.Railroad {
    [Serializable]
    public class Station : ScriptableObject {

        public StationSign StationSign;
        public string Name;
        public char LevelChar;
        public bool BorderStation;
        public char ClosestCoachYardRef;
        /// <summary>
        /// number is track number, the base.name is the name of the Track object
        /// </summary>
        public Dictionary<int, Track> Tracks;
        public Dictionary<TrainType, double> Weights;
        public List<ScheduledTrain> WaitingTrains = new List<ScheduledTrain>();
        public bool AutoAccept;

        /// <summary>
        /// May run once: a non-empty Name marks the station as initialized and makes a second call
        /// throw.
        /// </summary>
        public void InitStation(string stationName, StationSign stationSign, char levelChar, bool isBorder, char closestCoachYardRef,
            Dictionary<int, Track> tracks, Dictionary<TrainType, double> weights, bool autoAccept) {

            if (!string.IsNullOrEmpty(Name)) {
                throw new Exception("Station already intialized");
            }
            Name = stationName;
            StationSign = stationSign;
            if (stationSign != null) {
                stationSign.InitStationSign(this);
            }
            LevelChar = levelChar;
            BorderStation = isBorder;
            ClosestCoachYardRef = closestCoachYardRef;
            Tracks = tracks;
            Weights = weights;
            AutoAccept = autoAccept;

            foreach (var kv in tracks) {
                Track track = kv.Value;
                track.SetStation(this, kv.Key);
            }
        }

        /// <summary>
        /// Two instances with the same Name are equal, and the hash uses the same field; a null
        /// Name hashes to 0.
        /// </summary>
        protected bool Equals(Station other) {
            return string.Equals(Name, other.Name);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((Station) obj);
        }

        public override int GetHashCode() {
            return Name != null ? Name.GetHashCode() : 0;
        }

        public override string ToString() {
            return ("Station " + LevelChar + " " + Name);
        }

        /// <summary>
        /// Maps each train waiting for reuse whose contract has the given type to the number of the
        /// track it stands on.
        /// </summary>
        public Dictionary<Train.Train, int> FreeTrains(TrainType trainType) {
            Dictionary<Train.Train, int> result = new Dictionary<Train.Train, int>();
            foreach (KeyValuePair<int, Track> trackOccupation in Tracks) {
                trackOccupation.Value.Trains
                    .Where(train => train.Schedule?.Contract?.TrainType == trainType)
                    .Where(train => train.WaitingForReuse)
                    .ForEach(train => result[train] = trackOccupation.Key);
            }
            return result;
        }

        /// <summary>
        /// False when the station has no tracks.
        /// </summary>
        public bool Active => Tracks.Values.Any(track => track.Active);
    }

    [Serializable]
    public class SavedStationReference {
        private readonly string name;
        private readonly bool autoAccept;

        /// <summary>
        /// Stores only the name and flag; the rest of the station is rebuilt from the repository.
        /// </summary>
        public SavedStationReference(Station station) {
            name = station.Name;
            autoAccept = station.AutoAccept;
        }

        /// <summary>
        /// The saved flag overwrites the one on the repository's station.
        /// </summary>
        public Station Load() {
            Station station = GameController.StationRepository.GetStationByName(name);
            station.AutoAccept = autoAccept;
            return station;
        }
    }

    public class StationBuilder {
        private Dictionary<int, Track> stationTracks = new Dictionary<int, Track>();

        private StationBuilder(string name, char levelChar) {
            LevelChar = levelChar;
            Name = name;
            Weights = new Dictionary<TrainType, double>();
        }

        public char LevelChar { get; private set; }
        public string Name { get; private set; }
        public StationSign StationSign { get; private set; }
        public bool IsBorder { get; private set; }
        public Dictionary<TrainType, double> Weights { get; private set; }
        public char ClosestCoachYardRef { get; set; }

        public static StationBuilder Create(string name, char levelChar) {
            return new StationBuilder(name, levelChar);
        }

        public StationBuilder WithStationSign(StationSign stationSign) {
            StationSign = stationSign;
            return this;
        }

        public StationBuilder AddTrack(int number, Track track) {
            // Dictionary.Add throws on a duplicate track number.
            stationTracks.Add(number, track);
            return this;
        }

        public void ClearTracks() {
            stationTracks.Clear();
        }

        public StationBuilder AddWeight(TrainType trainType, string weight) {
            // Invariant culture reads "0.5" the same on every locale; bad input throws, and a
            // repeated type overwrites.
            Weights[trainType] = double.Parse(weight, System.Globalization.CultureInfo.InvariantCulture);
            return this;
        }

        public StationBuilder BeingBorder(string borderFlag) {
            // After trimming only an exact, case-sensitive "B" or "I" is accepted.
            borderFlag = borderFlag.TrimFull();
            if (borderFlag == "B") {
                IsBorder = true;
                return this;
            }

            if (borderFlag == "I") {
                IsBorder = false;
                return this;
            }

            throw new ArgumentException("borderFlag shall be 'B' or 'I', is " + borderFlag);
        }

        public Station Build() {
            Station station = ScriptableObject.CreateInstance<Station>();
            // Tracks are copied, so later AddTrack or ClearTracks calls leave the built station
            // unchanged, while Weights is the same dictionary instance; auto-accept always starts
            // true.
            station.InitStation(Name, StationSign, LevelChar, IsBorder, ClosestCoachYardRef,
                new Dictionary<int, Track>(stationTracks), Weights, true);
            return station;
        }
    }
}
