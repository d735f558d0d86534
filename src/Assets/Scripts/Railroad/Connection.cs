/*
 * Abstract base for railroad pieces that span two endpoint Points. It covers neighbour lookup,
 * stepping across to the far end, swapping endpoints, and a speed limit picked by index from the
 * static Speeds table. The limit is capped while the piece is allocated for shunting. UpgradeSpeed
 * raises the tier by one and refreshes the board drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;

namespace Game.Railroad
{
    public abstract class Connection : Node
    {
        /// <summary>
        /// Exactly two slots, and a null slot is an unattached end. RemoveNeighbour produces such a
        /// null.
        /// </summary>
        public Point[] EndPoints = new Point[2];
        public abstract BoardConnection BoardConnection { get; }

        protected enum Direction
        {
            StartToEnd,
            EndToStart,
        }

        /// <summary> Index into <see cref="Speeds"/>. </summary>
        public enum SpeedType
        {
            /// <summary>
            /// Equals the last index of the four-entry Speeds list.
            /// </summary>
            MaxType = 3
        }

        public int MaxSpeedIdx { get; set; }

        /// <summary>
        /// Converts km/h to m/s, so 120 km/h gives about 33.3.
        /// </summary>
        public override float MaxSpeed => MaxSpeedKmph / 3.6f;

        /// <summary>
        /// For example, with index 2 the limit is normally 120; in the Shunting state it is the
        /// lower of 120 and Shunting.MaxSpeedKmph.
        /// </summary>
        public int MaxSpeedKmph => 
            this.AllocationState == State.Shunting ? 
                Math.Min(Speeds[MaxSpeedIdx], Shunting.MaxSpeedKmph) : 
                Speeds[MaxSpeedIdx];

        /// <summary>
        /// With four speeds, this is true only for indices 0 to 2.
        /// </summary>
        public bool Upgradable => MaxSpeedIdx < Speeds.Count - 1;

        public static readonly List<int> Speeds = new List<int>()
        {
            40, 70, 120, 200
        };
        
        public override HashSet<Node> GetNeighbours()
        {
            // Null endpoints are dropped, so this yields zero to two neighbours.
            return new HashSet<Node>(EndPoints.Where(point => point != null));
        }

        public Point GetDirections(Point from)
        {
            if (!EndPoints.Contains(from)) return null;
            return EndPoints.Single(point => point != from);
        }

        public Point GetNextInPath(Point from)
        {
            return GetDirections(@from);
        }
		
		public void RemoveNeighbour(Point point)
        {
            ReplaceNeighbour(point, null);
        }
        
        public void ReplaceNeighbour(Point oldPoint, Point newPoint)
        {
            // If oldPoint is not an endpoint, IndexOf returns -1 and the assignment throws.
            var idx = Array.IndexOf(EndPoints, oldPoint);
            EndPoints[idx] = newPoint;
        }

        public static bool EndpointSequenceMatch(Connection c1, Connection c2)
        {
            // True when the shared point ends one connection and starts the other. For example,
            // (A,B) with (B,C) gives true, but (A,B) with (C,B) gives false.
            var commonPoint = c1.EndPoints.Intersect(c2.EndPoints).FirstOrDefault();
            return (c1.EndPoints[1] == commonPoint && c2.EndPoints[0] == commonPoint) ||
                   (c1.EndPoints[0] == commonPoint && c2.EndPoints[1] == commonPoint);
        }

        /// <summary>
        /// Unlike GetDirections, this does not check membership: a point on neither end matches
        /// both endpoints, and SingleOrDefault throws.
        /// </summary>
        public Point OppositePoint(Point point) => 
            EndPoints.SingleOrDefault(endpoint => endpoint != point);

        public abstract void AddNeighbour(Point point);

        public abstract RailroadDirection HeadingFrom(Point point);

        public bool UpgradeSpeed()
        {
            // At the top tier it returns false and does not refresh.
            if (MaxSpeedIdx == Speeds.Count - 1)
            {
                return false;
            }
            
            MaxSpeedIdx++;
            BoardConnection.Refresh();
            return true;
        }
    }
}
