/*
 * Turns a track graph into the set of possible routes for an interlocking. `Build` first runs a
 * breadth-first traversal over every component reachable from the given nodes, which collects each
 * semaphore as a route origin. Then, for each origin, a second breadth-first search runs from the
 * origin's facing side. It records every sink and every semaphore reached from its acting side.
 * Each recorded search node is traced back to the origin to form a `Path`. `allNodes` and
 * `origins` persist on the instance, so repeated `Build` calls skip components already traversed
 * and re-add paths for all origins collected so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game.Railroad {
    public class InterlockingBuilder {
        private readonly HashSet<Semaphore> origins = new HashSet<Semaphore>();
        private HashSet<Node> allNodes = new HashSet<Node>();

        /// <summary>
        /// Marks nodes as seen when they are dequeued, so a node can be queued more than once. The
        /// sets ignore the repeats.
        /// </summary>
        private void TraverseOriginNodes(Node buildRoot) {
            Queue<Node> todo = new Queue<Node>();
            todo.Enqueue(buildRoot);

            while (todo.Any()) {
                Node node = todo.Dequeue();
                allNodes.Add(node);

                node.GetNeighbours().Where(neighbour => !allNodes.Contains(neighbour))
                    .ForEach(neighbour => todo.Enqueue(neighbour));

                if (node is Semaphore semaphore) {
                    origins.Add(semaphore);
                }
            }
        }

        /// <summary>
        /// The route traced from a search node reads origin, c1, P, c2, end after reversal. The end
        /// point is then dropped: for S1–c1–P–c2–S2 the path is [S1, c1, P, c2], with last
        /// connection c2 and end semaphore S2. A route into a sink gets a null end.
        /// </summary>
        private List<Path> FindPaths(Semaphore origin) {
            List<Path> result = new List<Path>();
            List<SearchTreeNode> searchTree = BreadthFirstSearch(origin);

            foreach (SearchTreeNode node in searchTree) {
                switch (node.Point) {
                    case Semaphore semaphore when semaphore.IsActingFrom(node.IncomingConnection): {
                        List<Node> route = new List<Node>();
                        node.BackwardRoute(route);
                        route.Reverse();

                        route.RemoveAt(route.Count - 1);

                        // An origin directly followed by its end, or any route not starting at a
                        // semaphore, fails here.
                        if (!(route.First() is Semaphore) || !(route.Last() is Connection)) {
                            throw new Exception();
                        }

                        Path path = new Path((Semaphore)route.First(), (Connection)route.Last(), route, semaphore);
                        result.Add(path);

                        break;
                    }
                    case Sink _: {
                        List<Node> route = new List<Node>();
                        node.BackwardRoute(route);
                        route.Reverse();
                        route.RemoveAt(route.Count - 1);

                        Path path = new Path((Semaphore)route.First(), (Connection)route.Last(), route, null);
                        result.Add(path);
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Search nodes form a tree through `Previous`. The root is the origin with no incoming
        /// connection, so `BackwardRoute` adds no connection before the origin.
        /// </summary>
        private List<SearchTreeNode> BreadthFirstSearch(Semaphore origin) {
            List<SearchTreeNode> result = new List<SearchTreeNode>();
            HashSet<Point> visited = new HashSet<Point>();
            Queue<SearchTreeNode> todo = new Queue<SearchTreeNode>();

            // The search leaves only through the connection on the side the origin faces. The
            // acting side lies behind it.
            Connection firstConnection = origin.Direction == RailroadDirection.East
                ? origin.East
                : origin.West;

            if (firstConnection == null) {
                return result;
            }

            Point firstPoint = firstConnection.OppositePoint(origin);
            if (firstPoint != null) {
                todo.Enqueue(new SearchTreeNode(firstPoint, firstConnection, new SearchTreeNode(origin, null, null)));
            }

            while (todo.Any()) {
                SearchTreeNode beingVisited = todo.Dequeue();
                // Points are marked visited on dequeue. The neighbour check below keeps the search
                // from re-expanding them once processed.
                visited.Add(beingVisited.Point);

                bool stopHere;
                bool dontLookAhead;
                switch (beingVisited.Point) {
                    case Sink _:
                        stopHere = true;
                        dontLookAhead = true;
                        break;
                    case Semaphore semaphore:
                        stopHere = semaphore.IsActingFrom(beingVisited.IncomingConnection);
                        // A shunting semaphore is recorded as an end, but the search keeps going
                        // past it. This yields both the shorter route and routes to later signals.
                        // Any other acting semaphore ends its branch.
                        dontLookAhead = stopHere && semaphore.Type != Semaphore.SemaphoreType.Shunting;
                        break;
                    default:
                        stopHere = false;
                        dontLookAhead = false;
                        break;
                }

                if (stopHere) {
                    result.Add(beingVisited);
                }

                if (dontLookAhead) {
                    continue;
                }

                // `GetDirections` gives the connections onward from the arrival side. Null
                // connections, open ends and visited points are skipped.
                beingVisited.Point.GetDirections(beingVisited.IncomingConnection).ForEach(connection => {
                    if (connection == null) {
                        return;
                    }

                    Point opposite = connection.OppositePoint(beingVisited.Point);
                    if (visited.Contains(opposite) || opposite == null) {
                        return;
                    }

                    todo.Enqueue(new SearchTreeNode(opposite, connection, beingVisited));
                });
            }

            return result;
        }

        /// <summary>
        /// Traversal starts only from nodes not yet seen, so each disconnected component is walked
        /// once per builder instance.
        /// </summary>
        public void Build(Interlocking interlocking, IEnumerable<Node> nodes) {
            foreach (Node node in nodes) {
                if (!allNodes.Contains(node)) {
                    TraverseOriginNodes(node);
                }
            }

            // Paths from all origins are added to the interlocking's `PossiblePaths`.
            origins.SelectMany(FindPaths)
                .ForEach(path => interlocking.PossiblePaths.Add(path));
        }

        private class SearchTreeNode {
            public readonly SearchTreeNode Previous;

            public readonly Point Point;
            public readonly Connection IncomingConnection;

            public SearchTreeNode(Point point, Connection incomingConnection, SearchTreeNode previous) {
                // A null point is rejected, which is why the search checks for a missing opposite
                // point before enqueuing.
                if (point == null) {
                    throw new ArgumentException("point is null");
                }

                Point = point;
                IncomingConnection = incomingConnection;
                Previous = previous;
            }

            /// <summary>
            /// Appends the point, then its incoming connection, then recurses toward the root. The
            /// list comes out end-first, and callers reverse it.
            /// </summary>
            public void BackwardRoute(List<Node> result) {
                result.Add(Point);

                if (IncomingConnection != null) {
                    result.Add(IncomingConnection);
                }

                if (Previous == null) {
                    return;
                }

                Previous.BackwardRoute(result);
            }
        }
    }
}
