/*
 * Builds and edits the railroad layout on the board, pairing each pooled visual object (track,
 * semaphore, switch, auto block) with a railroad node created by ScriptableObject.CreateInstance
 * and registered in GameController.NodeRepository. Splitting, joining and removing keep the node
 * graph consistent by recording neighbours, dropping the old nodes and wiring fresh ones back to
 * the same end points, with switch pairings restored afterwards. Grid coordinates are converted to
 * world space through ScalePoint. Once a level is loaded, ActivateAll enables every node and
 * ConstructStationsTopology turns the level's character-keyed station graph into one of Station
 * and AutoBlock objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Topology;
using JetBrains.Annotations;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Game.Board
{
    public class GameBoard : MonoBehaviour
    {
        /// <summary>
        /// Pooled prefabs for board pieces; only the station sign is created with Instantiate,
        /// which is why ClearBoard destroys signs instead of clearing them back to a pool.
        /// </summary>
        public BoardTrack TrackPrefab;
        public BoardSemaphore SemaphorePrefab;
        public BoardAutoBlock AutoBlockPrefab;
        public BoardSwitch SwitchPrefab;
        public StationSign StationSignPrefab;

        /// <summary>
        /// World units per grid cell; ScalePoint maps grid x to world x and grid y to world z.
        /// </summary>
        public const float ScaleRatioX = 96f;
        public const float ScaleRatioY = 96f;

        /// <summary>
        /// Rebuilt from scratch by each ConstructStationsTopology call; null until the first one.
        /// </summary>
        public TopologyGraph<Station, AutoBlock> StationsTopology { get; private set; }

        /// <summary>
        /// Nodes that still own a board object hand cleanup to it, and the rest are destroyed
        /// directly; the repository is emptied last so the loop above sees every node.
        /// </summary>
        public void ClearBoard()
        {
            Debug.Log("Clearing the board!");
            GameController.NodeRepository?.GetNodes().ForEach(node =>
            {
                if (node.GetBoardNode() != null)
                {
                    node.GetBoardNode().Clear();
                }
                else
                {
                    Destroy(node);
                }
            });
            foreach (var station in GameController.StationRepository.GetStations())
            {
                if (station.StationSign == null)
                {
                    continue;
                }
                station.StationSign.Clear();
                Destroy(station.StationSign.gameObject);
            }
            GameController.NodeRepository?.Clear();
        }

        /// <summary>
        /// Accepts ASCII letters only, so accented or other Unicode letters return false.
        /// </summary>
        public static bool IsStationIndication(char nextChar)
        {
            return (nextChar >= 'a' && nextChar <= 'z') || (nextChar >= 'A' && nextChar <= 'Z');
        }
        public static bool IsStationNumberIndication(char nextChar)
        {
            return nextChar >= '0' && nextChar <= '9';
        }

        /// <summary>
        /// The visual track is created and parented first because the railroad Track is initialised
        /// from it; Refresh runs after the node is registered.
        /// </summary>
        public Track CreateTrack(List<Vector2> bendpoints)
        {
            var track = TrackPrefab.GetPooledInstance<BoardTrack>();
            track.transform.SetParent(transform);
            track.InitTrack(bendpoints);
            track.gameObject.isStatic = true;
            var railroadTrack = ScriptableObject.CreateInstance<Track>();
            railroadTrack.InitTrack(track);
            GameController.NodeRepository.AddNode(railroadTrack);
            track.Refresh();
            return railroadTrack;
        }

        public Switch SplitTrackWithSwitch(Vector2 point, BoardTrack boardTrack)
        {
            return (Switch)SplitTrack(point, boardTrack, CreateSwitch);
        }

        public Semaphore SplitTrackWithSemaphore(Vector2 point, BoardTrack boardTrack, Semaphore.SemaphoreType type)
        {
            // Semaphores placed by splitting always face East.
            return (Semaphore)SplitTrack(point, boardTrack, vector => CreateSemaphore(vector, type, RailroadDirection.East));
        }

        /// <summary>
        /// Replaces one track with up to two tracks joined by a new point. Example: bends
        /// (0,0),(4,0),(4,3) split at (2,0) gives index 0, so the first list is (0,0),(2,0) and the
        /// second is (2,0),(4,0),(4,3). A split at an existing bend, such as (4,0), shares that
        /// bend instead of duplicating it.
        /// </summary>
        private Node SplitTrack(Vector2 point, BoardTrack boardTrack, Func<Vector2, Point> createAction)
        {
            var pointIndex = GetTrackPointIndex(boardTrack, point);
            var oldTrack = boardTrack.Track;
            if (pointIndex == -1)
                throw new ArgumentException("Point [" + point + "] is not on the trackPoints of the track " + oldTrack.Name);
            var firstTrackPointList = boardTrack.GridTrackPoints.GetRange(0, pointIndex + 1);
            if (!firstTrackPointList.Contains(point))
                firstTrackPointList.Add(point);
            var secondTrackPointList = boardTrack.GridTrackPoints.GetRange(pointIndex + 1,
                boardTrack.GridTrackPoints.Count - pointIndex - 1);
            if (!secondTrackPointList.Contains(point))
                secondTrackPointList.Insert(0, point);

            // Maps each switch at an old end point to the partner it was paired with through the
            // old track, so the pairing can be moved to the matching new track once the old track
            // is gone.
            var switchConnections = new Dictionary<Point, Connection>();
            oldTrack.EndPoints
                .Where(endPoint => endPoint != null)
                .ForEach((endPoint) =>
                {
                    if (endPoint is Switch switchPoint)
                    {
                        if (switchPoint.Connected[0] == boardTrack.Track)
                        {
                            switchConnections.Add(switchPoint, switchPoint.Connected[1]);
                        }
                        else if (switchPoint.Connected[1] == boardTrack.Track)
                        {
                            switchConnections.Add(switchPoint, switchPoint.Connected[0]);
                        }
                    }
                    // Detaching happens inside the same pass, after the switch pairing was read,
                    // because reading it afterwards would no longer find the old track.
                    endPoint.RemoveConnection(boardTrack.Track);
                });
            GameController.NodeRepository.RemoveNode(oldTrack);
            Track firstTrack = null;
            Track secondTrack = null;
            // A side with a single point, such as a split exactly at the track's first or last
            // point, gets no track, leaving that variable null.
            if (firstTrackPointList.Count > 1)
            {
                firstTrack = CreateTrack(firstTrackPointList);
                firstTrack.Active = true;
            }
            if (secondTrackPointList.Count > 1)
            {
                secondTrack = CreateTrack(secondTrackPointList);
                secondTrack.Active = true;
            }
            boardTrack.Clear();
            Point newPoint = createAction(point);
            newPoint.Active = true;
            // oldTrack.EndPoints is read after the old track has been removed, so this relies on
            // RemoveConnection having changed only the end points' own connections, not the old
            // track's EndPoints array.
            Node.Connect(oldTrack.EndPoints[0], firstTrack);
            Node.Connect(newPoint, firstTrack);
            if (oldTrack.EndPoints[0] != null && switchConnections.ContainsKey(oldTrack.EndPoints[0]))
            {
                Switch switchPoint = (Switch)oldTrack.EndPoints[0];
                switchPoint.SetConnected(firstTrack, switchConnections[oldTrack.EndPoints[0]]);
            }
            Node.Connect(oldTrack.EndPoints[1], secondTrack);
            Node.Connect(newPoint, secondTrack);
            if (oldTrack.EndPoints[1] != null && switchConnections.ContainsKey(oldTrack.EndPoints[1]))
            {
                Switch switchPoint = (Switch)oldTrack.EndPoints[1];
                switchPoint.SetConnected(secondTrack, switchConnections[oldTrack.EndPoints[1]]);
            }
            newPoint.GetBoardNode()?.Refresh();
            firstTrack?.GetBoardNode()?.Refresh();
            secondTrack?.GetBoardNode()?.Refresh();
            return newPoint;
        }

        /// <summary>
        /// Returns the index of the start point of the segment that contains point, or -1. For each
        /// bend it tests whether the detour previous→point→actual is within 0.01 of the straight
        /// length previous→actual. On the first pass previous is negative infinity, the difference
        /// is NaN and the test fails, so the first bend only seeds previous. After a match,
        /// previous is not advanced, and a later match overwrites border.
        /// </summary>
        public static int GetTrackPointIndex(BoardTrack boardTrack, Vector2 point)
        {
            var border = -1;
            var previous = Vector2.negativeInfinity;
            boardTrack.GridTrackPoints.ForEach(actual =>
            {
                var lineDistance = Vector2.Distance(previous, actual);
                var concatDistance = Vector2.Distance(previous, point) + Vector2.Distance(point, actual);
                if (Math.Abs(lineDistance - concatDistance) < 0.01f)
                {
                    // IndexOf returns the first occurrence, so a repeated bend point would report
                    // its earliest position.
                    border = boardTrack.GridTrackPoints.IndexOf(previous);
                    Debug.LogFormat(
                        "Track will be split after point index [{0}], last index [{1}]",
                        border,
                        boardTrack.GridTrackPoints.Count - 1
                    );
                }
                else
                {
                    previous = actual;
                }
            });
            return border;
        }

        /// <summary>
        /// Merges two tracks that meet at point into one track. Each point list is oriented so that
        /// the first track ends at point and the second starts there; Distinct then drops the
        /// shared point, along with any other repeated point.
        /// </summary>
        public Track JoinTracks(BoardTrack boardTrack1, BoardTrack boardTrack2, Vector2 point)
        {
            var pointList = new List<Vector2>();
            // These run before EndPoints are gathered below, so the gathered end points are read
            // after any change they make at the joint.
            Node.RemoveTrackEnd(boardTrack1.Track, point);
            Node.RemoveTrackEnd(boardTrack2.Track, point);
            var isFirstReverse = point == boardTrack1.GridTrackPoints.Last();
            var isSecondReverse = point == boardTrack2.GridTrackPoints.First();
            var firstTrackPointList = new List<Vector2>(boardTrack1.GridTrackPoints);
            if (!isFirstReverse)
            {
                firstTrackPointList.Reverse();
            }
            var secondTrackPointList = new List<Vector2>(boardTrack2.GridTrackPoints);
            if (!isSecondReverse)
            {
                secondTrackPointList.Reverse();
            }
            pointList.AddRange(firstTrackPointList);
            pointList.AddRange(secondTrackPointList);
            pointList = pointList.Distinct().ToList();

            // Drops a bend that lies on a straight line between its neighbours. Example:
            // (0,0),(2,0),(5,0): at (5,0) both directions are (-1,0), so (2,0) is removed, leaving
            // (0,0),(5,0). prev1 and prev2 walk the unreduced list, and the comparison is exact,
            // so directions that differ only by rounding keep their bend.
            var newBends = new List<Vector2>();
            if (pointList.Count > 1)
            {
                var prev1 = Vector2.negativeInfinity;
                var prev2 = Vector2.negativeInfinity;
                foreach (var vector2 in pointList)
                {
                    if (!prev1.Equals(Vector2.negativeInfinity) && !prev2.Equals(Vector2.negativeInfinity))
                    {
                        var dir1 = (prev1 - vector2).normalized;
                        var dir2 = (prev2 - vector2).normalized;
                        if (dir1.Equals(dir2))
                        {
                            newBends.Remove(prev1);
                        }

                        newBends.Add(vector2);
                    }
                    else
                    {
                        newBends.Add(vector2);
                    }

                    prev2 = prev1;
                    prev1 = vector2;
                }

                pointList = newBends;
            }

            // End points are collected before RemoveTrack disconnects them; otherwise the new
            // track would have nothing to reconnect to.
            var points = boardTrack1.Track.EndPoints.Union(boardTrack2.Track.EndPoints)
                .Where(endPoint => endPoint != null).Distinct().ToList();
            RemoveTrack(boardTrack1);
            RemoveTrack(boardTrack2);
            var track = CreateTrack(pointList);
            track.Active = true;
            points.ForEach(endPoint => { Node.Connect(endPoint, track); });
            return track;
        }

        /// <summary>
        /// Returns true only when the semaphore had exactly one track, which now ends at the
        /// semaphore's point; with two tracks they are joined into one, and with none only the
        /// semaphore is removed.
        /// </summary>
        public bool RemoveSemaphore(BoardSemaphore boardSemaphore)
        {
            var semaphore = boardSemaphore.Semaphore;
            var tracks = semaphore.Connections.Where(connection => connection != null).OfType<Track>().ToArray();
            if (tracks.Length == 2)
            {
                tracks[0].RemoveNeighbour(boardSemaphore.Semaphore);
                tracks[1].RemoveNeighbour(boardSemaphore.Semaphore);
                // Neighbours are removed before joining so the semaphore is not gathered as an end
                // point of the merged track.
                JoinTracks(tracks[0].BoardTrack, tracks[1].BoardTrack, boardSemaphore.Point);
                RemoveSemaphoreObject(boardSemaphore);
                return false;
            }
            if (tracks.Length == 1)
            {
                tracks[0].RemoveNeighbour(semaphore);
                RemoveSemaphoreObject(boardSemaphore);
                CreateTrackEnd(boardSemaphore.Point, tracks.First());
                return true;
            }
            RemoveSemaphoreObject(boardSemaphore);
            return false;
        }

        private void RemoveSemaphoreObject(BoardSemaphore boardSemaphore)
        {
            GameController.NodeRepository.RemoveNode(boardSemaphore.Semaphore);
            boardSemaphore.Clear();
        }

        public void RemoveSwitch(BoardSwitch boardSwitch)
        {
            var @switch = boardSwitch.Switch;
            // Every neighbour drops the switch; each track neighbour gets a TrackEnd at its
            // FreeEndGridPoint, while any other kind of neighbour is left without an end.
            foreach (var connection in @switch.Connections)
            {
                connection.RemoveNeighbour(@switch);
                if (connection is Track track)
                {
                    CreateTrackEnd(track.FreeEndGridPoint, track);
                }
            }
            RemoveSwitchObject(boardSwitch);
        }

        private void RemoveSwitchObject(BoardSwitch boardSwitch)
        {
            GameController.NodeRepository.RemoveNode(boardSwitch.Switch);
            boardSwitch.Clear();
        }

        public void RemoveTrack(BoardTrack boardTrack)
        {
            Debug.Log("Removing track: " + boardTrack.Track.Name);
            // EndPoints has two slots, one per end, and either may be null.
            for (int i = 0; i < 2; i++)
            {
                if (boardTrack.Track.EndPoints[i] != null)
                    Node.Disconnect(boardTrack.Track.EndPoints[i], boardTrack.Track);
            }
            GameController.NodeRepository.RemoveNode(boardTrack.Track);
            boardTrack.Clear();
        }

        /// <summary>
        /// The semaphore name is built from its grid coordinates; Refresh runs after registration,
        /// as with tracks.
        /// </summary>
        public Semaphore CreateSemaphore(Vector2 point, Semaphore.SemaphoreType type, RailroadDirection facing)
        {
            var boardSemaphore = SemaphorePrefab.GetPooledInstance<BoardSemaphore>();
            boardSemaphore.transform.SetParent(transform);
            boardSemaphore.InitSempahre(point);
            boardSemaphore.gameObject.isStatic = true;

            var semaphore = ScriptableObject.CreateInstance<Semaphore>();
            semaphore.InitSemaphore(facing, type, boardSemaphore);
            semaphore.SetName(point.x, point.y);
            GameController.NodeRepository.AddNode(semaphore);
            boardSemaphore.Refresh();
            return semaphore;
        }
        
        public StationSign CreateStationSign(float x, float y, string name)
        {
            var position = ScalePoint(new Vector2(x, y));
            var stationSign = Instantiate(StationSignPrefab);
            stationSign.SetName(name);
            stationSign.transform.position = position;
            stationSign.transform.SetParent(transform);
            stationSign.gameObject.isStatic = true;
            // Signs start hidden and are shown by ActivateNode when a track belonging to the
            // station is activated.
            stationSign.SignEnabled = false;
            return stationSign;
        }

        /// <summary>
        /// Unlike tracks and semaphores, the board switch is not refreshed here; SplitTrack
        /// refreshes it once its connections exist.
        /// </summary>
        public Switch CreateSwitch(Vector2 point)
        {
            var boardSwitch = SwitchPrefab.GetPooledInstance<BoardSwitch>();
            boardSwitch.transform.SetParent(transform);
            boardSwitch.InitSwitch(point);
            boardSwitch.gameObject.isStatic = true;

            var sw = ScriptableObject.CreateInstance<Switch>();
            sw.InitSwitch(boardSwitch);
            sw.SetName(point.x, point.y);
            GameController.NodeRepository.AddNode(sw);
            return sw;
        }

        /// <summary>
        /// Only the first and last points shape the visual block, and intermediate points are
        /// ignored; an empty list makes First throw. The name comes from the first point.
        /// </summary>
        public AutoBlock CreateAutoBlock(IList<Vector2> points, int blocks)
        {
            var first = points.First();
            var last = points.Last();
            var boardAutoBlock = AutoBlockPrefab.GetPooledInstance<BoardAutoBlock>();
            boardAutoBlock.transform.SetParent(transform);
            boardAutoBlock.InitAutoBlock(first, last);
            boardAutoBlock.gameObject.isStatic = true;

            var autoBlock = ScriptableObject.CreateInstance<AutoBlock>();
            autoBlock.InitAutoBlock(boardAutoBlock, blocks);
            autoBlock.SetName(first.x, first.y);
            boardAutoBlock.Refresh();
            GameController.NodeRepository.AddNode(autoBlock);
            return autoBlock;
        }

        /// <summary>
        /// The TrackEnd is not added to NodeRepository, so ClearBoard does not iterate it; it is
        /// reachable only through its connection to forTrack.
        /// </summary>
        public void CreateTrackEnd(Vector2 point, Track forTrack)
        {
            var end = ScriptableObject.CreateInstance<TrackEnd>();
            end.InitTrackEnd(point);
            Node.Connect(end, forTrack);
        }

        /// <summary>
        /// Example: grid (2,3) with elevation 0 becomes world (192,0,288).
        /// </summary>
        public static Vector3 ScalePoint(Vector2 point, float elevation = 0)
        {
            return new Vector3(point.x * ScaleRatioX, elevation, point.y * ScaleRatioY);
        }

        public void ActivateNode(Node node)
        {
            node.Active = true;
            node.GetBoardNode()?.Deselect();
            // Only tracks assigned to a station reveal that station's sign.
            if (node is Track track && track.Station != null)
            {
                track.Station.StationSign.SignEnabled = true;
            }
        }

        public void ActivateAll()
        {
            foreach (var node in GameController.NodeRepository.GetNodes())
            {
                ActivateNode(node);
            }
            // Speed limits are raised after activation, on a separate pass over the repository,
            // for tracks and auto blocks separately.
            GameController.NodeRepository.GetNodes().OfType<Track>().ForEach(track =>
            {
                track.MaxSpeedIdx = (int)Track.SpeedType.MaxType;
            });
            GameController.NodeRepository.GetNodes().OfType<AutoBlock>().ForEach(track =>
            {
                track.MaxSpeedIdx = (int)AutoBlock.SpeedType.MaxType;
            });
        }

        /// <summary>
        /// Translates the level's topology, whose nodes hold station characters and whose
        /// connections hold auto block characters, into StationsTopology. A missing station
        /// character makes the dictionary lookup throw KeyNotFoundException, and a missing auto
        /// block character throws ArgumentException.
        /// </summary>
        public void ConstructStationsTopology(
            LevelData levelData,
            Dictionary<char, Station> stationsByRef,
            Dictionary<char, List<AutoBlock>> autoBlockByRef
        )
        {
            StationsTopology = new TopologyGraph<Station, AutoBlock>();
            var pairs = new Dictionary<TopologyNode<char, char>, TopologyNode<Station, AutoBlock>>();
            // A set, so a connection reached from both of its end nodes is added only once.
            var originConnections = new HashSet<TopologyConnection<char, char>>();
            foreach (var node in levelData.StationsTopology.Nodes)
            {
                pairs[node] = StationsTopology.CreateNodeIfAbsent(stationsByRef[node.Value]);
                node.Neighbours.Values.ForEach(connection => originConnections.Add(connection));
            }
            foreach (var connection in originConnections)
            {
                var node1 = pairs[connection.Ends[0]];
                var node2 = pairs[connection.Ends[1]];
                // One connection may list several auto block characters, and each maps to a list
                // of segments, all flattened in order.
                var segments = connection.Values.SelectMany(
                    c => 
                    {
                        if (!autoBlockByRef.ContainsKey(c))
                        {
                            throw new ArgumentException($"Autoblock '{c}' not found in the game board.");
                        }
                        return autoBlockByRef[c];
                    }
                ).ToList();
                // Each connection is added once, from node1, with both end directions reversed
                // through Opposite.
                node1.AddConnection(
                    node2,
                    connection.EndDirections[0].Opposite(),
                    connection.EndDirections[1].Opposite(),
                    connection.Length,
                    segments
                );
            }
        }
    }
}
