/*
 * A signal point that sits between at most two connections, east and west. It faces one
 * `Direction`, and it acts only on trains arriving through the connection on the other side. It
 * can walk the track to the next signal that faces the same way. It keeps its board counterpart in
 * sync: setting the direction refreshes it, and every allocation change deselects it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using UnityEngine;

namespace Game.Railroad {
    public class Semaphore : Point {
        public enum SemaphoreType {
            Manual,
            Auto,
            Shunting
        }

        private RailroadDirection direction;
        public BoardSemaphore BoardSemaphore;
        public SemaphoreType Type;
        public bool IsActing = true;

        public RailroadDirection Direction {
            get { return direction; }
            set {
                direction = value;
                if (BoardSemaphore != null) {
                    BoardSemaphore.UpdateDirection();
                }
            }
        }

        public override float Length => 0;

        /// <summary>
        /// The acting side is the first connection that does not head out in `Direction`. For
        /// example, a semaphore facing East acts on trains arriving over its West connection.
        /// </summary>
        public Connection ActingFrom =>
            Connections.FirstOrDefault(connection =>
                connection.HeadingFrom(this) != Direction);

        /// <summary>
        /// A signal freed from allocation starts acting again. The board semaphore is deselected on
        /// every state change.
        /// </summary>
        public override State AllocationState {
            set {
                if (value == State.Free) {
                    IsActing = true;
                }

                BoardSemaphore.Deselect();
                base.AllocationState = value;
            }
        }

        public bool Locked { get; set; }

        public override Vector2 GridPoint => BoardSemaphore.Point;

        /// <summary>
        /// `SingleOrDefault` throws if two connections head out East. `West` below works the same
        /// way.
        /// </summary>
        public Connection East =>
            Connections.SingleOrDefault(connection =>
                connection.HeadingFrom(this) == RailroadDirection.East);

        public Connection West =>
            Connections.SingleOrDefault(connection =>
                connection.HeadingFrom(this) == RailroadDirection.West);

        /// <summary>
        /// Throws if a board semaphore is already linked. It links both ways before `Direction` is
        /// set, so the setter's `UpdateDirection` call sees the finished link.
        /// </summary>
        public void InitSemaphore(RailroadDirection direction, SemaphoreType type, BoardSemaphore boardSemaphore) {
            if (BoardSemaphore != null) {
                throw new Exception("Sempahore already initialized.");
            }

            Type = type;
            BoardSemaphore = boardSemaphore;
            if (boardSemaphore != null) {
                boardSemaphore.Semaphore = this;
            }

            Direction = direction;
        }

        public override HashSet<Connection> GetDirections(Connection from) {
            // A dead-end semaphore leads nowhere.
            if (Connections.Count == 1) {
                return new HashSet<Connection>();
            }

            // `Single` needs exactly one connection other than `from`. With two connections,
            // `from` must be one of them, or this throws.
            Connection next = Connections.Single((connection) => connection != from);
            return new HashSet<Connection> {next};
        }

        public override Highlightable GetBoardNode() {
            return BoardSemaphore;
        }

        public override Connection GetNextInPath(Connection from) {
            return GetDirections(from).SingleOrDefault();
        }

        public bool IsActingFrom(Connection connection) {
            return connection == ActingFrom;
        }

        /// <summary>
        /// Walks forward from this semaphore and collects alternating points and connections: this,
        /// c1, P, c2, and so on. It stops before the first semaphore that acts on the connection
        /// the walk arrives through, and that semaphore is not added. If the track ends first, the
        /// list ends on the last point or connection reached.
        /// </summary>
        public List<Node> PathToNextSemaphore() {
            Connection from = ActingFrom;
            Point startingFrom = this;
            List<Node> result = new List<Node>();

            do {
                Connection to = startingFrom.GetNextInPath(from);

                result.Add(startingFrom);
                if (to != null) {
                    result.Add(to);
                }

                // The connection itself picks the point beyond it, given the point it was entered
                // from.
                startingFrom = to == null ? null : to.GetNextInPath(startingFrom);
                from = to;
            } while (startingFrom != null && !(startingFrom is Semaphore semaphore && semaphore.IsActingFrom(from)));

            return result;
        }

        public override void AddConnection(Connection connection) {
            // Attaching an auto-block connection locks this semaphore.
            if (connection is AutoBlock) {
                Locked = true;
            }

            base.AddConnection(connection);
        }
    }
}
