/*
 * Models a line section split into fixed-length blocks and tracks which train occupies each block
 * in a dictionary keyed by block index. Trains report their head position through
 * UpdateTrainPosition, and ShallStop uses the same block mapping to check whether the next block
 * is taken. CanEnter, AfterReceiveTrain and AfterReleaseTrain control entry at the two end points,
 * end 0 holding block 0 and end 1 the last block. InitAutoBlock must run first, since it creates
 * the dictionary.
 */
using System.Collections.Generic;
using Game.Board;
using Game.Train;
using UnityEngine;
using System.Linq;

namespace Game.Railroad
{
    public class AutoBlock : Connection
    {
        /// <summary>
        /// Each block spans 1000 units, so Length for three blocks is 3000.
        /// </summary>
        private const float BlockLength = 1000;

        public Dictionary<int, Train.Train> TrainInBlock { get; private set; }
        public BoardAutoBlock BoardAutoBlock;
        public override BoardConnection BoardConnection => BoardAutoBlock;

        public int BlocksCount { get; private set; }

        public override float Length => BlockLength * BlocksCount;
        
        public override float MaxSpeed => 55.555555555555f;

        private Direction trafficDirection;

        public void InitAutoBlock(BoardAutoBlock boardAutoBlock, int blocksCount)
        {
            TrainInBlock = new Dictionary<int, Train.Train>();
            // Every index gets a null entry, so later index lookups within range find a key.
            for (var i = 0; i < blocksCount; ++i)
            {
                TrainInBlock.Add(i, null);
            }
            
            BoardAutoBlock = boardAutoBlock;
            BlocksCount = blocksCount;
            if (boardAutoBlock != null)
            {
                boardAutoBlock.AutoBlock = this;
            }
        }

        public override Highlightable GetBoardNode()
        {
            return BoardAutoBlock;
        }

        public void UpdateTrainPosition(Train.Train train)
        {
            var blockIndex = GetBlockIndex(train.HeadPosition, train.Direction);
            var rearPosition = train.HeadPosition - train.Length;
            if (rearPosition < 0) rearPosition = 0f;
            var blockRearIndex = GetBlockIndex(rearPosition, train.Direction);

            // Keys are copied into a list before clearing, because changing a dictionary while
            // enumerating it would throw.
            var blockIndexes = TrainInBlock.Where(pair => pair.Value == train).Select(pair => pair.Key).ToList();
            blockIndexes.ForEach(i => TrainInBlock[i] = null);
            
            // Only the head and rear blocks are marked; blocks between them stay null for a train
            // spanning three or more.
            TrainInBlock[blockIndex] = train;
            TrainInBlock[blockRearIndex] = train;
            GetBoardNode().Refresh();
        }

        private int GetBlockIndex(float position, RailroadDirection trainDirection)
        {
            // For example, position 2500 with three blocks gives index 2, and a westbound train
            // maps it to 0; positions past the end clamp to the last block.
            var blockIndex = (int)(position / BlockLength);
            if (blockIndex >= BlocksCount) blockIndex = BlocksCount - 1;
            if (trainDirection == RailroadDirection.West) blockIndex = BlocksCount - 1 - blockIndex;
            return blockIndex;
        }
        
        public override bool CanEnter(Node from)
        {
            if (AllocationState == State.Allocated) return false;
            if (!Active) return false;
            
            // Entry from end 1 needs the last block free, entry from end 0 needs block 0 free;
            // either way traffic must match any train already inside.
            if (from == EndPoints[1] && IsApplicableDirection(Direction.EndToStart) && TrainInBlock[BlocksCount - 1] == null)
                return true;
            
            return @from == EndPoints[0] && IsApplicableDirection(Direction.StartToEnd) && TrainInBlock[0] == null;
        }

        protected override void AfterReceiveTrain(Train.Train train)
        {
            // A train still occupying end 0 came in from the start side.
            var directionFrom = train.OccupiedNodes.Contains(EndPoints[0]) ? Direction.StartToEnd : Direction.EndToStart;
            // An eastbound train arriving into an occupied block 0 ends the game as a crash.
            if (train.Direction == RailroadDirection.East && TrainInBlock[0] != null)
            {
                GameController.Current.TrainCrashGameOver(train.Schedule.ReportingNumber, TrainInBlock[0].Schedule.ReportingNumber);
            }
            
            if (train.Direction == RailroadDirection.West && TrainInBlock[BlocksCount - 1] != null)
            {
                GameController.Current.TrainCrashGameOver(train.Schedule.ReportingNumber, TrainInBlock[BlocksCount - 1].Schedule.ReportingNumber);
            }
            
            trafficDirection = directionFrom;
        }

        protected override void AfterReleaseTrain(Train.Train train)
        {
            // An eastbound train leaves through the last block, a westbound one through block 0.
            if (train.Direction == RailroadDirection.East)
            {
                TrainInBlock[BlocksCount - 1] = null;
            }
            else
            {
                TrainInBlock[0] = null;
            }
            
            GetBoardNode().Refresh();
        }

        private bool IsApplicableDirection(Direction direction)
        {
            // An empty section accepts either direction.
            return Trains.Count == 0 || trafficDirection == direction;
        }

        public bool ShallStop(float headPosition, float lookAhead, RailroadDirection direction)
        {
            var blockIndex = GetBlockIndex(headPosition, direction);
            var blockIndexAhead = GetBlockIndex(headPosition + lookAhead, direction);
            // Stops only when the look-ahead crosses into a different, occupied block: head 900
            // with look-ahead 200 checks block 1.
            return blockIndex != blockIndexAhead && TrainInBlock[blockIndexAhead] != null;
        }

        public override void AddNeighbour(Point point)
        {
            for (var i = 0; i < 2; ++i)
            {
                // A point is stored at the end whose grid point it matches; unmatched points are
                // ignored.
                if (point.GridPoint != BoardAutoBlock.GridPoints[i]) continue;
                EndPoints[i] = point;
                break;
            }
        }

        public override RailroadDirection HeadingFrom(Point point)
        {
            // Heading is East when the far end lies at a larger x than the given point.
            if (point == EndPoints[0])
                return (EndPoints[1].GetBoardNode().GetPosition().x > point.GetBoardNode().GetPosition().x)
                    ? RailroadDirection.East
                    : RailroadDirection.West;

            return (point.GetBoardNode().GetPosition().x > EndPoints[0].GetBoardNode().GetPosition().x)
                ? RailroadDirection.West
                : RailroadDirection.East;
        }
    }
}
