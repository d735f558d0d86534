/*
 * Models a dead end of the railroad. It is a point with zero length at a fixed grid position,
 * named after its coordinates by InitTrackEnd. It offers no onward directions, no next connection
 * in a path and no board node to highlight.
 */
using Game.Board;
using Game.Train;
using UnityEngine;

namespace Game.Railroad {
    /// <summary>
    ///     A <c>Point</c> with no <c>BoardSemaphore</c>.
    ///     See <c>Point</c> class for details.
    /// </summary>
    /// <seealso cref="Point" />
    public class TrackEnd : Point {
        private Vector2 gridPoint;

        public override float Length => 0;

        public override Vector2 GridPoint => gridPoint;

        public void InitTrackEnd(Vector2 gridPoint) {
            this.gridPoint = gridPoint;
            SetName(gridPoint.x, gridPoint.y);
        }

        /// <summary>
        /// The empty set means routing can never continue past this point.
        /// </summary>
        public override System.Collections.Generic.HashSet<Connection> GetDirections(Connection from) {
            return new System.Collections.Generic.HashSet<Connection>();
        }
        
        public override Highlightable GetBoardNode() => null;
        
        public override Connection GetNextInPath(Connection from) {
            return null;
        }

        public override void AddConnection(Connection connection) {
            base.AddConnection(connection);
        }
    }
}
