/*
 * A switch point that joins tracks and keeps one active link out of a set of candidate links. Each
 * time a connection is added, removed or replaced, UpdateLinks rebuilds the candidates from pairs
 * of attached tracks that meet at more than 90 degrees, keeps the current link if it is still a
 * candidate, and otherwise picks a straight 180-degree link or the first candidate. The active
 * link decides GetNextInPath. ChangeConnectionForward and ChangeConnectionBackward cycle through
 * the candidates while the switch is free, and HandleRunThrough forces the link onto a train's
 * path; both go through SetConnected, which refreshes the board switch.
 */
using System;
using System.Collections.Generic;
using Game.Board;
using System.Linq;
using Math = System.Math;
using UnityEngine;

namespace Game.Railroad {
    public class Switch : Point {
        /// <summary>
        /// Candidate links, each an unordered pair of tracks; rebuilt from scratch by UpdateLinks.
        /// </summary>
        private List<Link> possibleLinks = new List<Link>();
        /// <summary>
        /// Currently set link; null when UpdateLinks finds no candidate.
        /// </summary>
        private Link linked;

        public BoardSwitch BoardSwitch;

        /// <summary>
        /// Both entries are null when no link is set.
        /// </summary>
        public Connection[] Connected {
            get { return new Connection[] {linked?.LinkedConnections[0], linked?.LinkedConnections[1]}; }
        }

        public bool Trivial {
            get { return possibleLinks.Count == 1; }
        }

        public bool Incomplete {
            get { return !possibleLinks.Any(); }
        }

        public override Vector2 GridPoint {
            get { return BoardSwitch.Point; }
        }

        public override float Length {
            get { return 0; }
        }

        protected new void Awake() {
            base.Awake();
        }

        /// <summary>
        /// Stores the back-reference on the board switch so each side can reach the other;
        /// GridPoint and SetConnected read BoardSwitch, so they need a non-null one.
        /// </summary>
        public void InitSwitch(BoardSwitch boardSwitch) {
            BoardSwitch = boardSwitch;
            if (boardSwitch != null) {
                boardSwitch.Switch = this;
            }
        }

        /// <summary>
        /// Looks at every candidate that contains the incoming connection, not only the set one,
        /// and yields the other track of each.
        /// </summary>
        public override HashSet<Connection> GetDirections(Connection from) {
            return new HashSet<Connection>(possibleLinks
                .Where(connection => connection.LinkedConnections.Contains(from))
                .Select(connection => connection.OppositeConnection(from)));
        }

        public override Highlightable GetBoardNode() {
            return BoardSwitch;
        }

        public bool HasConnection(Connection connection) {
            return connection != null && Connections.Contains(connection);
        }

        /// <summary>
        /// Follows the set link when it contains the incoming connection; otherwise takes the
        /// candidate with the widest angle containing it, the straightest route, or null if there
        /// is none.
        /// </summary>
        public override Connection GetNextInPath(Connection from) {
            if (linked.LinkedConnections[0] == from) {
                return linked.LinkedConnections[1];
            }

            if (linked.LinkedConnections[1] == from) {
                return linked.LinkedConnections[0];
            }

            Link usefulLink = possibleLinks.Where(link => link.LinkedConnections.Contains(from))
                .OrderByDescending(link => link.Angle).FirstOrDefault();
            return usefulLink?.OppositeConnection(from);
        }

        /// <summary>
        /// Be aware that with disallowed manual run through clauses this method will never be called.
        /// </summary>
        public void HandleRunThrough(Train.Train train) {
            // The first occupied node is taken as the connection the train enters from.
            Connection from = train.OccupiedNodes.First() as Connection;
            Connection to = GetNextInPath(from);

            // A train following the set link in either direction is not a run-through.
            if (linked.LinkedConnections[0] == from && linked.LinkedConnections[1] == to) {
                return;
            }

            if (linked.LinkedConnections[1] == from && linked.LinkedConnections[0] == to) {
                return;
            }

            Debug.Log($"Switch {this} run-through!");
            EventManager.TriggerEvent("RunThrough", new object[] {this});
            SetConnected(from, to);
        }

        /// <summary>
        /// After Distinct in UpdateLinks each unordered pair appears at most once, so this finds
        /// one link or none; finding none leaves the switch with no set link.
        /// </summary>
        public void SetConnected(Connection connection1, Connection connection2) {
            if (connection1 == null || connection2 == null) return;
            Link link = possibleLinks.SingleOrDefault(l =>
                l.LinkedConnections.Contains(connection1) && l.LinkedConnections.Contains(connection2));
            linked = link;

            BoardSwitch.Refresh();
        }

        /// <summary>
        /// Pairs a track with its angle measured at this switch's grid point.
        /// </summary>
        private class AngledTrack {
            public readonly float angle;
            public readonly Track track;

            public AngledTrack(float angle, Track track) {
                this.angle = angle;
                this.track = track;
            }
        }

        private void UpdateLinks() {
            // One connection gives no pair to link, so the candidates and the set link are
            // cleared.
            if (Connections.Count == 1) {
                possibleLinks?.Clear();
                linked = null;
                return;
            }

            // Only Track connections take part, sorted by their angle at the switch.
            List<AngledTrack> angledTracks = Connections.OfType<Track>()
                .Select(track => new AngledTrack(track.BoardTrack.Angle(GridPoint), track))
                .OrderBy(angledTrack => angledTrack.angle).ToList();

            // Builds every ordered pair, a track with itself included. The filter drops self-pairs
            // (difference 0) and sharp turns: tracks at 0 and 170 give 170 and are kept, tracks at
            // 10 and 350 give min(340, 20) = 20 and are dropped.
            possibleLinks = angledTracks.SelectMany(source =>
                angledTracks.Select(destination =>
                    new Link(source.track, destination.track, SmallerAngleDifference(source.angle, destination.angle))))
                .Where(link => link.Angle > 90).ToList();

            // Link equality ignores order, so (A,B) and (B,A) collapse into the first one found.
            possibleLinks = possibleLinks.Distinct().ToList();
            // Keeps the previous setting when it is still a candidate, so a rebuild does not flip
            // the switch.
            if (!possibleLinks.Contains(linked)) {
                linked = null;
            }

            if (linked == null) {
                // An exact 180-degree link runs straight through and is preferred as the default.
                linked = possibleLinks.FirstOrDefault(link => 180f == link.Angle);
            }

            if (linked == null) {
                linked = possibleLinks.FirstOrDefault();
            }

            GetBoardNode()?.Refresh();
        }

        /// <summary>
        /// Returns the shorter way round the circle; for 30 and 300 the difference is 270, so
        /// min(270, 90) gives 90.
        /// </summary>
        private static float SmallerAngleDifference(float a1, float a2) {
            if (a1 > a2) {
                (a1, a2) = (a2, a1);
            }

            float diff = a2 - a1;
            return Math.Min(diff, 360 - diff);
        }

        /// <summary>
        /// Each structural change re-derives the candidates and may change the set link.
        /// </summary>
        public override void AddConnection(Connection connection) {
            base.AddConnection(connection);
            UpdateLinks();
        }

        public override void RemoveConnection(Connection connection) {
            base.RemoveConnection(connection);
            UpdateLinks();
        }

        public override void ReplaceConnection(Connection oldConnection, Connection newConnection) {
            base.ReplaceConnection(oldConnection, newConnection);
            UpdateLinks();
        }

        /// <summary>
        /// Only a free switch may be thrown. The index wraps: with 3 candidates index 2 goes to 0,
        /// and an unset link (index -1) goes to 0.
        /// </summary>
        public bool ChangeConnectionForward() {
            if (AllocationState != State.Free) {
                return false;
            }

            int currentIndex = possibleLinks.IndexOf(linked);
            int newIndex = currentIndex + 1;
            newIndex %= possibleLinks.Count;
            Link link = possibleLinks[newIndex];
            // Use SetConnected to fire events
            SetConnected(link.LinkedConnections[0], link.LinkedConnections[1]);
            return true;
        }

        /// <summary>
        /// Count is added before the modulo so the index stays non-negative: with 3 candidates
        /// index 0 goes to 2, and an unset link (-1) goes to 1.
        /// </summary>
        public bool ChangeConnectionBackward() {
            if (AllocationState != State.Free) {
                return false;
            }

            int currentIndex = possibleLinks.IndexOf(linked);
            int newIndex = currentIndex - 1 + possibleLinks.Count;
            newIndex %= possibleLinks.Count;
            Link link = possibleLinks[newIndex];
            // Use SetConnected to fire events
            SetConnected(link.LinkedConnections[0], link.LinkedConnections[1]);
            return true;
        }

        /// <summary>
        /// An unordered pair of tracks with the smaller angle between them at the switch.
        /// </summary>
        private class Link {
            public readonly Track[] LinkedConnections;
            public readonly float Angle;

            public Link(Track connection1, Track connection2, float angle) {
                LinkedConnections = new Track[2];
                LinkedConnections[0] = connection1;
                LinkedConnections[1] = connection2;
                Angle = angle;
            }

            /// <summary>
            /// Returns the first track that is not the given one; for a connection outside the link
            /// that is element 0.
            /// </summary>
            public Connection OppositeConnection(Connection from) {
                return LinkedConnections.First(track => track != from);
            }

            /// <summary>
            /// Equal when the same two tracks appear in either order.
            /// </summary>
            protected bool Equals(Link other) {
                if (Equals(LinkedConnections[0], other.LinkedConnections[0]) &&
                    Equals(LinkedConnections[1], other.LinkedConnections[1])) {
                    return true;
                }

                return Equals(LinkedConnections[0], other.LinkedConnections[1]) &&
                       Equals(LinkedConnections[1], other.LinkedConnections[0]);
            }

            public override bool Equals(object obj) {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != this.GetType()) return false;
                return Equals((Link) obj);
            }

            /// <summary>
            /// The product is commutative, so it matches the order-free equality; a null track
            /// counts as 1.
            /// </summary>
            public override int GetHashCode() {
                return (LinkedConnections[0] != null ? LinkedConnections[0].GetHashCode() : 1) *
                       (LinkedConnections[1] != null ? LinkedConnections[1].GetHashCode() : 1);
            }
        }
    }
}
