/*
 * A dead-end point at a fixed grid position: it offers no onward directions, no next connection in
 * a path and no board node, and reports a length of 10000.
 */
using System.Collections.Generic;
using Game.Board;
using UnityEngine;

namespace Game.Railroad {
    public class Sink : Point {
        private Vector2 gridPoint;
        
        public override float Length => 10000f;

        public override Vector2 GridPoint => gridPoint;

        /// <summary>
        /// Sets the position GridPoint reports; until this is called it is the zero vector.
        /// </summary>
        public void InitSink(Vector2 gridPoint) {
            this.gridPoint = gridPoint;
        }

        public override HashSet<Connection> GetDirections(Connection from) {
            return new HashSet<Connection>();
        }

        public override Highlightable GetBoardNode() {
            return null;
        }

        public override Connection GetNextInPath(Connection from) {
            return null;
        }

        public override void AddConnection(Connection connection) {
            base.AddConnection(connection);
        }
    }
}
