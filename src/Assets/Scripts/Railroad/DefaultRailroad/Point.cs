/*
 * Abstract track point in the board graph. It keeps the set of connections attached to it and
 * reports them as its graph neighbours. Subclasses decide its grid position and which connection
 * follows an incoming one.
 */
using System.Collections.Generic;
using Game.Board;
using UnityEngine;

namespace Game.Railroad {
    public abstract class Point : Node {
        public HashSet<Connection> Connections = new HashSet<Connection>();
        public abstract Vector2 GridPoint { get; }

        public override HashSet<Node> GetNeighbours() {
            return new HashSet<Node>(Connections);
        }

        public abstract HashSet<Connection> GetDirections(Connection from);
        public abstract Connection GetNextInPath(Connection from);

        public virtual void AddConnection(Connection connection) {
            Connections.Add(connection);
        }

        public virtual void RemoveConnection(Connection connection) {
            Connections.Remove(connection);
        }

        /// <summary>
        /// Removal runs first, so passing the same connection as both arguments leaves it in the
        /// set.
        /// </summary>
        public virtual void ReplaceConnection(Connection oldConnection, Connection newConnection) {
            Connections.Remove(oldConnection);
            Connections.Add(newConnection);
        }
    }
}
