/*
 * Builds the railroad network for a level from its character grid. LoadBoardForLevel sweeps every
 * cell and turns semaphore, sink and switch cells into nodes in a fresh EndpointRegistry. From
 * each node, LookupTrackAhead walks the drawn track in every direction not yet walked and turns
 * the walk into a Track or AutoBlock. That piece is connected to the node at its start and
 * registered at its end, so a node created there later links to it. visitedDirections is a
 * per-cell bitmask shared with LookupTrackBuilder and stops a track being walked again from its
 * far end. Finally the station builders are built into a LevelInstance and the station topology is
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board.Build;
using Game.Railroad;
using JetBrains.Annotations;
using UnityEngine;

namespace Game.Board
{
    public class GameBoardBuilder : MonoBehaviour
    {
        public GameBoard GameBoard;
        public GameGrid GameGrid;
        public EndpointRegistry Endpoints;
        /// <summary>
        /// Autoblocks grouped by the station letter met while walking them. Only walks that passed
        /// a letter are stored here, and the map is handed to ConstructStationsTopology.
        /// </summary>
        private Dictionary<char, List<AutoBlock>> AutoBlockByRef { get; } = new Dictionary<char, List<AutoBlock>>();
        /// <summary>
        /// Per-cell bitmask of directions already walked, using the bits from
        /// TrackDefinition.DirectionMasks. The same dictionary is passed to every
        /// LookupTrackBuilder, which sets the arrival-side bit on the node where it stops.
        /// </summary>
        private Dictionary<GridCell, byte> visitedDirections;

        public LevelInstance LoadBoardForLevel(LevelData levelData)
        {
            // All build state is recreated on every call, because the previous registry was
            // cleared and nulled at the end of the last build.
            Endpoints = new EndpointRegistry();
            AutoBlockByRef.Clear();
            visitedDirections = new Dictionary<GridCell, byte>();
            // Columns form the outer loop and rows the inner one, so the grid is swept column by
            // column starting from column 0.
            for (var c = 0; c < GameGrid.ColumnsCount(); c++)
            {
                for (var r = 0; r < GameGrid.RowsCount(); r++)
                {
                    var charAt = levelData.CharAt(r, c);
                    var gridCell = GameGrid.GetGridCell(r, c);
                    if (!visitedDirections.ContainsKey(gridCell))
                        visitedDirections.Add(gridCell, 0);
                    // A station letter with a blank cell directly to its left or right is read as
                    // a station name sign, not as a track label. It only creates the sign and
                    // skips all other handling of the cell. The checks on c keep the c+1 and c-1
                    // lookups inside the row.
                    if (GameBoard.IsStationIndication(charAt) && ((c < levelData.MaxColumns - 1 && levelData.Level[r][c + 1] == ' ')
                                                                  || (c > 0 && levelData.Level[r][c - 1] == ' ')))
                    {
                        var stationBuilder = levelData.StationMap[charAt];
                        var stationSign = GameBoard.CreateStationSign(c, r, stationBuilder.Name);
                        stationBuilder.WithStationSign(stationSign);
                        continue;
                    }

                    if (gridCell.IsSemaphore())
                    {
                        // East-facing semaphores get RailroadDirection.Even and all others get
                        // Odd. The type is Auto for either auto content, Manual for either manual
                        // content, and Shunting for anything else.
                        var facing = (gridCell.Content == GridCell.ContentType.AutoSemaphoreEast
                                      || gridCell.Content == GridCell.ContentType.ManualSemaphoreEast
                                      || gridCell.Content == GridCell.ContentType.ShuntingSemaphoreEast)
                            ? RailroadDirection.Even
                            : RailroadDirection.Odd;
                        var type = gridCell.Content == GridCell.ContentType.AutoSemaphoreEast
                                   || gridCell.Content == GridCell.ContentType.AutoSemaphoreWest
                            ? Semaphore.SemaphoreType.Auto
                            : gridCell.Content == GridCell.ContentType.ManualSemaphoreEast
                              || gridCell.Content == GridCell.ContentType.ManualSemaphoreWest
                                ? Semaphore.SemaphoreType.Manual
                                : Semaphore.SemaphoreType.Shunting;
                        CreateAndConnectSemaphore(c, r, facing, type);
                    }

                    if (gridCell.IsSink())
                    {
                        CreateSink(c, r);
                        // A sink walks only eastward here. The general direction loop below skips
                        // sinks through the continue that follows.
                        LookupTrackAhead(gridCell, GridDirection.E, levelData.StationMap);
                        visitedDirections[gridCell] |= TrackDefinition.DirectionMasks[GridDirection.E];
                    }

                    if (gridCell.IsSwitch())
                        CreateAndConnectSwitch(c, r);

                    // Only semaphores and switches go on to walk their track directions. Plain
                    // track cells are reached only by walks started from nodes.
                    if (!gridCell.IsSemaphore() && !gridCell.IsSwitch()) continue;

                    foreach (var direction in GridDirection.AllDirections)
                        if (gridCell.HasConnection(GridCell.ConnectionType.Track, direction))
                        {
                            // Skips a direction that is already marked, whether it was walked from
                            // this cell or by a walk that ended here arriving from that side.
                            if ((visitedDirections[gridCell] & TrackDefinition.DirectionMasks[direction]) != 0) continue;
                            LookupTrackAhead(gridCell, direction, levelData.StationMap);
                            visitedDirections[gridCell] |= TrackDefinition.DirectionMasks[direction];
                        }
                }
            }

            visitedDirections.Clear();
            // The registry is needed only while building. After this call it holds a null map.
            Endpoints.Clear();
            // Each StationBuilder is built into a Station keyed by its name. ToDictionary throws
            // if two stations share a name.
            var stations = levelData.StationMap.Select(keyValuePair => keyValuePair.Value.Build()).ToDictionary(station => station.Name, station => station);
            var levelInstance = new LevelInstance(stations);
            GameBoard.ConstructStationsTopology(levelData, levelInstance.StationsByRef, AutoBlockByRef);
            return levelInstance;
        }

        /// <summary>
        /// A walk with fewer than two points creates nothing. A walk that crossed autoblock cells
        /// becomes an AutoBlock, filed under the station letter if one was seen; a NodeName of 0
        /// means no letter was seen. Any other walk becomes a Track, which is added to its station
        /// as a numbered track only when both a letter and a number above 0 were met.
        /// </summary>
        private void LookupTrackAhead(GridCell gridCell, GridDirection direction, Dictionary<char, StationBuilder> stationBuilders)
        {
            var lookupTrackBuilder = LookupTrackBuilder.From(gridCell, direction, visitedDirections);
            var points = lookupTrackBuilder.GetPoints();
            if (points.Count > 1)
            {
                if (lookupTrackBuilder.BlocksCount > 0)
                {
                    var autoBlock = CreateAndConnectAutoBlock(points, lookupTrackBuilder.BlocksCount);
                    if (lookupTrackBuilder.NodeName != 0)
                    {
                        if (!AutoBlockByRef.ContainsKey(lookupTrackBuilder.NodeName))
                            AutoBlockByRef[lookupTrackBuilder.NodeName] = new List<AutoBlock>();
                        AutoBlockByRef[lookupTrackBuilder.NodeName].Add(autoBlock);
                    }
                }
                else
                {
                    var track = CreateAndConnectTrack(points);
                    if (lookupTrackBuilder.NodeName != 0 && lookupTrackBuilder.TrackNumber > 0)
                    {
                        // A track labelled with a letter that has no station definition stops the
                        // build.
                        if (!stationBuilders.ContainsKey(lookupTrackBuilder.NodeName))
                            throw new Exception("Station [" + lookupTrackBuilder.NodeName + "] not found in station definitions.");
                        stationBuilders[lookupTrackBuilder.NodeName].AddTrack(lookupTrackBuilder.TrackNumber, track);
                    }
                }
            }
        }

        private Track CreateAndConnectTrack(List<Vector2> bendpoints)
        {
            var endpoint = Endpoints.GetOrCreateEndpoint(bendpoints.First());
            // A start point that already has incoming tracks but no node would join two tracks
            // directly, so this is rejected. Tracks may only meet through a node.
            if (endpoint.Point == null && endpoint.WesternTracks.Any()) throw new ArgumentException("Can not extend track justy by another track");
            var track = GameBoard.CreateTrack(bendpoints);
            // Only the first point is connected now. The last point is registered so that the node
            // there connects to the track when it is created.
            Node.Connect(endpoint.Point, track);
            Endpoints.RegisterTrack(bendpoints.Last(), track);
            return track;
        }

        private Semaphore CreateAndConnectSemaphore(float x, float y, RailroadDirection facing, Semaphore.SemaphoreType type)
        {
            var location = new Vector2(x, y);
            var endpoint = Endpoints.GetOrCreateEndpoint(location);
            if (endpoint.IsOccupied) throw new ArgumentException("Semaphore / switch / verticalSwitch / sink already present there: " + location);
            var semaphore = GameBoard.CreateSemaphore(location, type, facing);
            // Links the new semaphore to every track that already ends at this position.
            endpoint.WesternTracks.ForEach(connection => { Node.Connect(semaphore, connection); });
            Endpoints.RegisterSemaphore(location, semaphore);
            return semaphore;
        }

        private Switch CreateAndConnectSwitch(float x, float y)
        {
            var location = new Vector2(x, y);
            var endpoint = Endpoints.GetOrCreateEndpoint(location);
            if (endpoint.IsOccupied) throw new ArgumentException("Semaphore / switch / sink already present there: " + location);
            var swich = GameBoard.CreateSwitch(location);
            // A switch may collect several tracks, and each one is linked in both directions with
            // the switch.
            endpoint.WesternTracks.ForEach(connection =>
            {
                swich.AddConnection(connection);
                connection.AddNeighbour(swich);
            });
            Endpoints.RegisterSwitch(location, swich);
            return swich;
        }

        private Sink CreateSink(float x, float y)
        {
            var location = new Vector2(x, y);
            var endpoint = Endpoints.GetOrCreateEndpoint(location);
            if (endpoint.IsOccupied) throw new ArgumentException("Semaphore / switch / sink already present there:" + location);
            // A sink accepts at most one incoming track. With no track, Node.Connect receives a
            // null connection.
            if (endpoint.WesternTracks.Count > 1) throw new ArgumentException("Multiple tracks merge here - switch needed: " + location);
            var connection = endpoint.WesternTracks.Count == 0 ? null : endpoint.WesternTracks[0];
            // Unlike the other nodes, which GameBoard creates, a sink is created here as a
            // ScriptableObject and added to NodeRepository directly.
            var sink = ScriptableObject.CreateInstance<Sink>();
            sink.InitSink(location);
            Node.Connect(sink, connection);
            sink.SetName(x, y);
            Endpoints.RegisterSink(location, sink);
            GameController.NodeRepository.AddNode(sink);
            return sink;
        }

        private AutoBlock CreateAndConnectAutoBlock(IList<Vector2> points, int blocks)
        {
            var first = points.First();
            var last = points.Last();
            var endpoint = Endpoints.GetOrCreateEndpoint(first);
            // An autoblock must start at a semaphore, which it is connected to. Its last point is
            // registered for whatever node is found there.
            if (endpoint.Semaphore == null) throw new ArgumentException("Autoblock must be placed between semaphores.");
            if (endpoint.WesternTracks.Count > 1) throw new ArgumentException("Multiple tracks merge here - switch needed");
            var autoBlock = GameBoard.CreateAutoBlock(points, blocks);
            Node.Connect(endpoint.Semaphore, autoBlock);
            Endpoints.RegisterAutoBlock(last, autoBlock);
            return autoBlock;
        }
    }
}
