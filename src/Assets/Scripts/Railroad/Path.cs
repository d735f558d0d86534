/*
 * Describes a route from a semaphore to a destination connection, tracking which route nodes have
 * been deallocated and checking whether the route can currently be used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game.Railroad {
    public class Path {
        public readonly Semaphore Origin;
        public readonly Connection Destination;
        public readonly List<Node> Route;
        public List<Node> Deallocated;
        public readonly Semaphore NextSemaphore;

        public Path(Semaphore origin, Connection destination, List<Node> route, Semaphore nextSemaphore) {
            Origin = origin;
            Destination = destination;
            Route = route;
            NextSemaphore = nextSemaphore;
            Deallocated = new List<Node>();
        }

        public Path(Semaphore origin, Connection destination, List<Node> route, List<Node> deallocated,
            Semaphore nextSemaphore) : this(origin, destination, route, nextSemaphore) {
            Deallocated = deallocated;
        }

        /// <summary>
        /// Only tracks count toward length; points add nothing.
        /// </summary>
        public float Length =>
            Route.OfType<Track>()
                .Sum(track => track.Length);

        public bool CanUseForRouting(bool shunting) {
            // Every node except the last must accept entry from its predecessor; the first is
            // checked with a null predecessor.
            for (
                int i = 0;
                i < Route.Count - 1;
                i++) {
                Node prev = i == 0 ? null : Route[i - 1];
                if (!Route[i].CanEnter(prev)) {
                    return false;
                }
            }

            // A normal route also needs the last node enterable, which requires at least two nodes
            // in Route.
            if (!shunting) {
                return Route.Last().CanEnter(Route[Route.Count - 2]);
            }

            // A shunting move must end on a Track that is already Occupied or Shunting, and every
            // train on it must be stopped and have a target speed of zero.
            if (!(Destination is Track destination) ||
                destination.AllocationState == Node.State.Free ||
                destination.AllocationState == Node.State.Allocated) {
                return false;
            }

            return destination.Trains.All(train => train.CurrentSpeed == 0 && train.TargetSpeed == 0);
        }

        /// <summary>
        /// A route is worth building only while at least one of its nodes is still inactive.
        /// </summary>
        public bool CanUseForBuilding() {
            return Route.Count(node => !node.Active) > 0;
        }

        private bool Equals(Path other) {
            // Two paths are equal when they share origin and destination, whatever their routes;
            // the hash uses the same two fields to match.
            return Equals(Origin, other.Origin) && Equals(Destination, other.Destination);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }

            if (ReferenceEquals(this, obj)) {
                return true;
            }

            if (obj.GetType() != GetType()) {
                return false;
            }

            return Equals((Path) obj);
        }

        public override int GetHashCode() {
            unchecked {
                return ((Origin != null ? Origin.GetHashCode() : 0) * 397) ^
                       (Destination != null ? Destination.GetHashCode() : 0);
            }
        }

        public void DeallocateNode(Node node) {
            // Nodes outside the route are ignored, so Deallocated stays a subset of Route.
            if (Route.Contains(node)) {
                Deallocated.Add(node);
            }
        }
    }
}
