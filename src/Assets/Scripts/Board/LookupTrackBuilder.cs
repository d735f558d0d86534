/*
 * Follows a drawn track across grid cells from a starting cell until it reaches a switch,
 * semaphore or sink, or a dead end, and collects the corner points of the path. The constructor
 * performs the whole walk, so From returns a finished result. GetPoints, NodeName, TrackNumber and
 * BlocksCount are read afterwards. On reaching a node, the builder sets that node's arrival-side
 * bit in the shared visitedDirections map, so the caller does not walk the same track back.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Board.Build;
using UnityEngine;

namespace Game.Board
{
    public class LookupTrackBuilder
    {
        private readonly Dictionary<GridCell, byte> visitedDirections;
        private GridDirection lastDirection;
        private GridCell gridCell;
        private readonly List<Vector2> points = new List<Vector2>();

        private LookupTrackBuilder(GridCell gridCell, GridDirection direction, Dictionary<GridCell, byte> visitedDirections)
        {
            this.gridCell = gridCell;
            this.visitedDirections = visitedDirections;
            lastDirection = GridDirection.Zero;
            BlocksCount = 0;
            Move(direction);
        }

        public char NodeName { get; private set; }

        public int TrackNumber { get; private set; }
        public int BlocksCount { get; private set; }

        public static LookupTrackBuilder From(GridCell gridCell, GridDirection direction, Dictionary<GridCell, byte> visitedDirections)
        {
            return new LookupTrackBuilder(gridCell, direction, visitedDirections);
        }

        private void AddPoint()
        {
            var point = gridCell.GetPoint();
            // Skips a point equal to the previous one, so stopping on an already-added cell does
            // not duplicate it.
            if (points.Count == 0 || points.Last() != point)
                points.Add(point);
        }

        private void Move(GridDirection direction)
        {
            while (true)
            {
                // A point is added only where the direction changes, so a straight run contributes
                // just its ends. The first pass always adds the start cell because lastDirection
                // starts as Zero.
                if (!lastDirection.Equals(direction)) AddPoint();
                lastDirection = direction;
                var newGridCell = gridCell.Move(direction);
                // Letter and digit cells passed over set NodeName or TrackNumber, and the last one
                // seen wins. For example, the character '3' minus '0' gives track number 3.
                if (GameBoard.IsStationIndication(newGridCell.Symbol)) NodeName = newGridCell.Symbol;
                else if (GameBoard.IsStationNumberIndication(newGridCell.Symbol)) TrackNumber = newGridCell.Symbol - '0';
                // Stops on the node, adds its point and marks the side it was entered from.
                if (newGridCell.IsSwitch() || newGridCell.IsSemaphore() || newGridCell.IsSink())
                {
                    MadeMove(newGridCell);
                    AddPoint();
                    if (!visitedDirections.ContainsKey(newGridCell)) visitedDirections.Add(newGridCell, 0);
                    visitedDirections[newGridCell] |= TrackDefinition.DirectionMasks[direction.Opposite()];
                    return;
                }

                // Platform and autoblock cells always continue eastward, whatever the incoming
                // direction. Each autoblock cell adds one to BlocksCount.
                if (newGridCell.Content == GridCell.ContentType.Platform)
                {
                    MadeMove(newGridCell);
                    direction = GridDirection.E;
                    continue;
                }

                if (newGridCell.Content == GridCell.ContentType.AutoBlock)
                {
                    BlocksCount++;
                    MadeMove(newGridCell);
                    direction = GridDirection.E;
                    continue;
                }

                var track = newGridCell.Connections[GridCell.ConnectionType.Track];
                // XOR clears the bit for the side just entered from and leaves the exits. For
                // example, a straight cell with W and E bits entered while heading E loses W and
                // keeps E. A result of 0 means a dead end, so the walk stops on that cell.
                var availableDirections = (byte) (track ^ TrackDefinition.DirectionMasks[lastDirection.Opposite()]);
                if (track != 0)
                {
                    if (availableDirections != 0)
                    {
                        MadeMove(newGridCell);
                        direction = TrackDefinition.DirectionMasksReversed[availableDirections];
                        continue;
                    }

                    MadeMove(newGridCell);
                    AddPoint();
                    break;
                }

                // A cell with no track ends the walk. Only Null content adds a closing point, and
                // that point is the current cell, the last track cell reached.
                if (newGridCell.Content == GridCell.ContentType.Null)
                    AddPoint();

                break;
            }
        }

        private void MadeMove(GridCell newGridCell)
        {
            gridCell = newGridCell;
        }

        public List<Vector2> GetPoints()
        {
            return points;
        }
    }
}
