/*
 * Holds the built stations indexed two ways: by name, as passed in, and by each station's level
 * letter. Two stations with the same letter make the constructor throw.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;

namespace Game.Board
{
    public class LevelInstance
    {
        public readonly Dictionary<string, Station> Stations;
        public readonly Dictionary<char, Station> StationsByRef;

        public LevelInstance(Dictionary<string, Station> stations)
        {
            Stations = stations;
            StationsByRef = stations.Values.ToDictionary(station => station.LevelChar, station => station);
        }
    }
}
