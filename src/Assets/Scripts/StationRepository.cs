/*
 * Holds a copy of the level's stations keyed by name, answers lookups by name or by level
 * character, and destroys the stations as Unity objects on Clear.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;

namespace Game
{
    public class StationRepository
    {
        private Dictionary<string, Station> stations = new Dictionary<string, Station>();

        public void SetStations(Dictionary<string, Station> levelStations)
        {
            stations = new Dictionary<string, Station>(levelStations);
        }

        public Station GetStationByName(string stationName) =>
            stations.ContainsKey(stationName) ? stations[stationName] : null;

        /// <summary>
        /// Scans every station; if two share a LevelChar, the first in dictionary order wins, and
        /// none gives null.
        /// </summary>
        public Station GetStationByRef(char levelChar) =>
            stations.Values.FirstOrDefault(station => station.LevelChar == levelChar);

        /// <summary>
        /// Throws InvalidOperationException when no stations are set.
        /// </summary>
        public Station GetFirst() => stations.Values.First();

        public IEnumerable<Station> GetStations() => stations.Values;

        public int GetStationsCount() => stations.Count;

        public Dictionary<string, Station> GetStationMap() => stations;

        public void Clear()
        {
            stations.ForEach(station => UnityEngine.Object.Destroy(station.Value));
            stations.Clear();
        }
    }
}
