/*
 * Defines the shared base for railroad nodes, which are Unity ScriptableObjects. Each node keeps
 * an allocation state, the set of trains on it, an active flag and a generated name, and refreshes
 * its board highlight whenever these change. Trains enter through ReceiveTrain and leave through
 * ReleaseTrain, and these calls drive AllocationState. Setting the state to Free also tells the
 * interlocking captured in Awake. SegmentsAhead walks alternating connections and points from this
 * node to list the stretch of railroad within a given distance, and the static helpers link and
 * unlink points and connections on both sides.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Train;
using UnityEngine;

namespace Game.Railroad {
    public abstract class Node : ScriptableObject {
        public enum State {
            Free,
            Allocated,
            Occupied,
            Shunting
        }

        /// <summary>
        /// Serialized so the state survives in the asset; the AllocationState property is the way
        /// to change it, since it also notifies the interlocking and the board.
        /// </summary>
        [SerializeField] private State allocationState;
        private Interlocking interlocking;
        private string nodeName;

        [SerializeField] private bool active;
        public bool Destroyed;

        public abstract float Length { get; }

        public virtual float MaxSpeed => 33.333336f;
        public HashSet<Train.Train> Trains { get; private set; }

        /// <summary>
        /// The setter forwards the new name to the board node, if one exists, so the displayed
        /// label stays in sync.
        /// </summary>
        public string Name {
            get { return nodeName; }
            private set {
                nodeName = value;
                if (GetBoardNode() != null) {
                    GetBoardNode().SetName(value);
                }
            }
        }

        public bool Active {
            get { return active; }
            set {
                // Activate runs only on a false-to-true change, and before the field is updated,
                // so inside Activate the Active property still reads false.
                if (value && !active) {
                    Activate();
                }

                active = value;

                if (GetBoardNode() != null) {
                    GetBoardNode().Refresh();
                }
            }
        }

        protected void Awake() {
            if (GameController.Current != null) {
                interlocking = GameController.Current.Interlocking;
            }

            // The shared counter is post-incremented, so each node created gets a distinct number
            // in its default name, for example "Node:Track:7".
            int nodeNum = NodeRepository.NodeNum++;
            Name = "Node:" + GetType().Name + ":" + nodeNum;
            Trains = new HashSet<Train.Train>();
        }

        public virtual State AllocationState {
            get { return allocationState; }
            set {
                // Freeing a node releases it from the interlocking before the state is stored;
                // other states only store and refresh.
                if (value == State.Free) {
                    interlocking.DeallocateNode(this);
                }

                allocationState = value;

                if (GetBoardNode() != null) {
                    GetBoardNode().Refresh();
                }
            }
        }

        private void OnDestroy() {
            Destroyed = true;
        }

        public abstract Game.Board.Highlightable GetBoardNode();

        public abstract HashSet<Node> GetNeighbours();

        /// <summary>
        /// Same walk as SegmentsAhead, keeping only the node of each segment, so points appear
        /// between the connections they join.
        /// </summary>
        public List<Node> NodesAhead(float offset, float distance, Point towards) {
            return SegmentsAhead(offset, distance, towards)
                .Select(segment => segment.Node)
                .ToList();
        }

        public List<Segment> SegmentsAhead(
            float offset,
            float distance,
            Point towards) {
            // The walk treats this node as a Connection and alternates: connection, then the point
            // leading onward, then the next connection from that point.
            Connection current = this as Connection;
            Point nextPoint = towards;
            if (distance <= 0) {
                return new List<Segment>();
            }

            List<Segment> segments = new List<Segment>();
            float startAt = offset;
            float aheadLength = distance;

            do {
                float nodeLength = current.Length;
                float subtractedOffset = startAt;
                // The offset is consumed across nodes: a node shorter than the remaining offset is
                // skipped without adding a segment, and the rest of the offset carries on to the
                // next node.
                if (startAt > 0) {
                    if (nodeLength < startAt) {
                        startAt -= nodeLength;
                    } else {
                        nodeLength -= startAt;
                        startAt = 0;
                    }
                }

                if (startAt <= 0) {
                    float lengthOnCurrent = System.Math.Min(aheadLength, nodeLength);

                    float start;
                    float end;
                    // Heading toward EndPoints[0] means travelling from the far end, so the range
                    // is measured back from Length. For example, with length 10, offset 3 and 5 to
                    // go, this gives 2 to 7; in the other direction it gives 3 to 8.
                    if (nextPoint == current.EndPoints[0]) {
                        end = current.Length - subtractedOffset;
                        start = end - lengthOnCurrent;
                    } else {
                        start = subtractedOffset;
                        end = start + lengthOnCurrent;
                    }

                    segments.Add(new Segment(current, start, end));
                    aheadLength -= lengthOnCurrent;

                    // A zero-length segment for the point is added only if more distance remains,
                    // so the list never ends on a point.
                    if (nextPoint != null && aheadLength > 0) {
                        segments.Add(new Segment(nextPoint, 0, 0));
                    }
                }

                // The loop stops when a point or path has no continuation (a null here) or when
                // the distance is used up, so the result can cover less than the requested
                // distance.
                Connection nextConnection = nextPoint != null ? nextPoint.GetNextInPath(current) : null;
                if (nextConnection != null) {
                    nextPoint = nextConnection.GetNextInPath(nextPoint);
                }

                current = nextConnection;
            } while (current != null && aheadLength > 0);

            return segments;
        }

        /// <summary>
        /// Start and End are positions along Node, so Length is their difference; points use 0 to
        /// 0.
        /// </summary>
        public class Segment {
            public readonly Node Node;
            public readonly float Start;
            public readonly float End;

            public Segment(Node node, float start, float end) {
                if (node == null) {
                    throw new System.ArgumentNullException(nameof(node));
                }

                Node = node;
                Start = start;
                End = end;
            }

            public float Length => End - Start;
        }

        protected virtual void AfterReceiveTrain(Train.Train train) {
        }

        protected virtual void AfterReleaseTrain(Train.Train train) {
        }

        protected virtual void Activate() {
        }

        public void ReceiveTrain(Train.Train train) {
            Trains.Add(train);
            // Shunting is kept while a train enters; any other state becomes Occupied.
            AllocationState = AllocationState == State.Shunting ? State.Shunting : State.Occupied;
            AfterReceiveTrain(train);
        }

        public void ReleaseTrain(Train.Train train) {
            Trains.Remove(train);

            // The node is freed only when its last train leaves, and that triggers deallocation
            // through the AllocationState setter.
            AllocationState = Trains.Any() ? AllocationState : State.Free;
            AfterReleaseTrain(train);
        }

        public virtual bool CanEnter(Node from) {
            // The base rule looks only at this node's own state: it must be free and active.
            return AllocationState == State.Free && Active;
        }

        public void SetName(float x, float y) {
            Name = string.Format("Node:{0}:{1}:{2}", GetType().Name, x, y);
        }

        public void SetName(float x, float y, float xx, float yy, int count) {
            // The count argument is placed second, so x=1, y=2, xx=4, yy=5, count=3 gives
            // "Node:<Type>:3:1,2-4,5".
            Name = string.Format("Node:{0}:{5}:{1},{2}-{3},{4}", GetType().Name, x, y, xx, yy, count);
        }

        public override string ToString() {
            return Name;
        }

        public static void Connect(Point point, Connection connection) {
            if (point == null || connection == null) {
                return;
            }

            // Both sides are updated so the point knows the connection and the connection knows
            // the point. Null arguments are ignored.
            point.AddConnection(connection);
            connection.AddNeighbour(point);
        }

        public static void Disconnect(Point point, Connection connection) {
            if (point == null || connection == null) {
                return;
            }

            point.RemoveConnection(connection);
            connection.RemoveNeighbour(point);
        }

        public static void RemoveTrackEnd(Track track, Vector2 at) {
            // Checks both ends of the track, destroying any TrackEnd at the given grid position
            // and clearing its slot.
            for (int i = 0; i < 2; i++) {
                if (!(track.EndPoints[i] is TrackEnd) || track.EndPoints[i].GridPoint != at) {
                    continue;
                }

                Destroy(track.EndPoints[i]);
                track.EndPoints[i] = null;
            }
        }
    }
}
