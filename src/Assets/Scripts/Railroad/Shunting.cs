/*
 * Manages several trains sharing one track during shunting. Each query builds a TrainSpan per
 * train, giving its stretch on this track measured from EndPoints[0] and its signed speed towards
 * EndPoints[1], and sorts the spans by Start. ShallStopBesideTrain finds the nearest train ahead
 * of a running train, either on this track or reached from outside within its lookahead, and
 * grades the gap as collision, braking or none. TrainsToMerge returns the first neighbouring pair
 * that is close enough and closing in.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Train;
using Game.Board;
using UnityEngine.Assertions;
using UnityEngine;

namespace Game.Railroad {
    public class Shunting {
        public static readonly int MaxSpeedKmph = 30;
        /// <summary>
        /// Converts km/h to m/s: 30 / 3.6 ≈ 8.33.
        /// </summary>
        public static readonly float MaxSpeed = MaxSpeedKmph / 3.6f;

        public Track Track;

        public HashSet<Train.Train> Trains => Track.Trains;

        public Shunting(Track track) {
            Track = track;
        }

        /// <summary>
        /// The running train must already be on this track, otherwise this throws.
        /// </summary>
        public StopMode ShallStopBesideTrain(Train.Train runningTrain) {
            if (!Trains.Contains(runningTrain)) {
                throw new System.NotImplementedException("runningTrain outside managed Track is not supported yet");
            }

            List<TrainSpan> trackAllocation = Trains.ToList() // Copy - we cannot iterate over a changing collection...
                .Select(train => new TrainSpan(this, train))
                .OrderBy(span => span.Start).ToList();
            NextTrain nextTrain = ResolveNextTrain(runningTrain, trackAllocation);
            if (nextTrain == null) {
                return StopMode.NONE;
            }
            // The collision check comes first, so a gap under the margin never reports only
            // braking.
            if (nextTrain.distance < TrainMetrics.SafetyMargin) {
                return StopMode.COLISION;
            }
            // Both trains' lookaheads are added: with 50 and 40 against a gap of 80, 90 > 80 gives
            // BRAKING.
            if (runningTrain.NecessaryLookahead + nextTrain.trainSpan.Train.NecessaryLookahead > nextTrain.distance) {
                return StopMode.BRAKING;
            }
            return StopMode.NONE;
        }

        /// <summary>
        /// Returns the first matching pair, or null when none matches.
        /// </summary>
        public Train.Train[] TrainsToMerge() {
            List<TrainSpan> trackAllocation = Trains.ToList() // Copy - we cannot iterate over a changing collection...
                .Select(train => new TrainSpan(this, train))
                .OrderBy(span => span.Start).ToList();
            List<Train.Train[]> empty = new List<Train.Train[]>();
            // Skipping one shifts the index, so idx is the position of t1 in the full list and
            // each t2 is paired with its direct neighbour towards EndPoints[0].
            return trackAllocation.Skip(1).SelectMany((t2, idx) => {
                TrainSpan t1 = trackAllocation[idx];
                var distance = t2.Start - t1.End;
                if (distance > TrainMetrics.SafetyMargin) {
                    return empty;
                }
                // A negative difference means the gap is closing: t1 at +2 and t2 at -1 gives -3;
                // t1 at +2 and t2 at +3 gives +1 and is skipped.
                if (t2.SpeedTowardsEnd - t1.SpeedTowardsEnd >= 0.0f) {
                    return empty;
                }

                // Do not try to merge trains that cannot move
                if (t1.Start == 0.0f || t2.End == Track.Length) {
                    return empty;
                }
                return new List<Train.Train[]> { new[] { t1.Train, t2.Train }};
            }).FirstOrDefault();
        }

        private class TrainSpan {
            public readonly Train.Train Train;
            public readonly float Start, End;
            public readonly float SpeedTowardsEnd;

            public TrainSpan(Shunting shunting, Train.Train train) {
                Train = train;
                // Only the segment of the train's length that lies on this track sets Start and
                // End.
                List<Node.Segment> segments = Train.Head.SegmentsAhead(Train.Head.Length - Train.HeadPosition,
                    Train.Length, Train.BacksFrom);
                Node.Segment segmentOnThisTrack = segments.SingleOrDefault(segment => segment.Node == shunting.Track);
                Start = segmentOnThisTrack.Start;
                End = segmentOnThisTrack.End;
                Point headsTowards;
                // When the head is elsewhere, the direction comes from whichever end point of this
                // track appears first among the train's segments.
                if (train.Head == shunting.Track) {
                    headsTowards = Train.HeadsTowards;
                } else {
                    headsTowards = segments.First(segment => shunting.Track.EndPoints.Contains(segment.Node)).Node as Point;
                }

                // Positive speed means moving towards EndPoints[1], negative towards EndPoints[0].
                if (headsTowards == shunting.Track.EndPoints[1]) {
                    SpeedTowardsEnd = train.CurrentSpeed;
                } else {
                    SpeedTowardsEnd = -train.CurrentSpeed;
                }
            }
        }

        private class NextTrain {
            public readonly TrainSpan trainSpan;
            public readonly float distance;

            public NextTrain(TrainSpan trainSpan, float distance) {
                this.trainSpan = trainSpan;
                this.distance = distance;
            }
        }

        private NextTrain ResolveNextTrain(Train.Train runningTrain, List<TrainSpan> trackAllocation) {
            if (!trackAllocation.Any()) {
                return null;
            }
            List<Train.Train> queue = trackAllocation.Select(trainSpan => trainSpan.Train).ToList();

            float distanceToNext;
            TrainSpan nextTrainSpan;
            // With the head on this track, the next train is the neighbour in the sorted list on
            // the side the head faces.
            if (runningTrain.Head == Track) {
                int runningTrainIndex = queue.IndexOf(runningTrain);
                if (runningTrain.HeadsTowards == Track.EndPoints[1]) {
                    if (runningTrain == trackAllocation.Last().Train) {
                        return null;
                    }
                    nextTrainSpan = trackAllocation[runningTrainIndex + 1];
                    // Gap is the next train's Start minus this train's End.
                    distanceToNext = nextTrainSpan.Start - trackAllocation[runningTrainIndex].End;
                    return new NextTrain(nextTrainSpan, distanceToNext);
                } else if (runningTrain.HeadsTowards == Track.EndPoints[0]) {
                    if (runningTrainIndex == 0) {
                        return null;
                    }
                    nextTrainSpan = trackAllocation[runningTrainIndex - 1];
                    distanceToNext = trackAllocation[runningTrainIndex].Start - nextTrainSpan.End;
                    return new NextTrain(nextTrainSpan, distanceToNext);
                } else {
                    throw new AssertionException("Error in code - conditions shall be complementary but are not", null);
                }
            } else {
                // A train that is partly on this track but has its head elsewhere gets no next
                // train here.
                if (runningTrain.occupiedNodes.Contains(Track)) {
                    return null;
                }
                // Otherwise searches ahead within the train's lookahead for an end point of this
                // track.
                List<Node.Segment> segmentsAhead = runningTrain.SegmentsAhead(runningTrain.NecessaryLookahead);
                Node.Segment firstSegmentToApproach = segmentsAhead.FirstOrDefault(segment => Track.EndPoints.Contains(segment.Node));
                if (firstSegmentToApproach == null) {
                    return null;
                }
                // Distance to that end point is the summed length of the segments before it.
                float nonTrackSegmentingPart = segmentsAhead.TakeWhile(segment => segment != firstSegmentToApproach)
                    .Sum(segment => segment.Length);

                Point touchingEndPoint = firstSegmentToApproach.Node as Point;
                float startTrackPart;
                // Entering at EndPoints[0], the first train is nearest: 12 m outside plus a Start
                // of 5 m gives 17 m.
                if (touchingEndPoint == Track.EndPoints[0]) {
                    nextTrainSpan = trackAllocation.First();
                    startTrackPart = nextTrainSpan.Start;
                } else {
                    nextTrainSpan = trackAllocation.Last();
                    // Entering at EndPoints[1], the distance inside is Length minus the last
                    // train's End.
                    startTrackPart = Track.Length - nextTrainSpan.End;
                }

                distanceToNext = nonTrackSegmentingPart + startTrackPart;
                return new NextTrain(nextTrainSpan, distanceToNext);
            }
        }

        public enum StopMode {
            NONE,
            BRAKING,
            COLISION
        }
    }
}
