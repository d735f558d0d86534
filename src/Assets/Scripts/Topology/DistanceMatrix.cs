/*
 * Builds a direction-layered copy of a track topology graph and finds shortest routes over it.
 * Construct clones every node into an east-going and a west-going layer, rewires each original
 * connection between the layers and can add extra reverse edges; one of the three Construct
 * methods must run before any FindRoute, since only they fill the two graph fields. The node-level
 * FindRoute is a Dijkstra-style search; the value-level overloads run it for every combination of
 * start, stop and end layers and keep the shortest result through ShortestRouting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using NUnit.Framework;

namespace Game.Topology
{
	public class DistanceMatrix<T, U>
	{
		/// <summary>
		/// Route lists the node values after the origin up to and including the destination, so it
		/// is empty when origin equals destination; MajorDirection is the layer the search started
		/// in and InitialDirection the direction of the first step.
		/// </summary>
		public class RoutingResult
		{
			public readonly RailroadDirection MajorDirection;
			public readonly RailroadDirection InitialDirection;

			public readonly int Distance;
			public readonly List<T> Route;

			public RoutingResult(RailroadDirection majorDirection, RailroadDirection initialDirection, int distance,
				List<T> route)
			{
				this.MajorDirection = majorDirection;
				this.Distance = distance;
				this.Route = route;
				this.InitialDirection = initialDirection;
			}

			/// <summary>
			/// Leaves MajorDirection at its default value; SetMajorDirection later copies the
			/// result with it set.
			/// </summary>
			public RoutingResult(RailroadDirection initialDirection, int distance, List<T> route)
			{
				this.InitialDirection = initialDirection;
				this.Distance = distance;
				this.Route = route;
			}
		}

		/// <summary>
		/// Cost multiplier for reverse edges in ConstructWithoutShunting: a connection of length 10
		/// costs 60 when taken backwards.
		/// </summary>
		private static int REVERSE_LENGTH_FACTOR = 6;

		private TopologyGraph<T, U> eastgoingTopologyGraph;
		private TopologyGraph<T, U> westgoingTopologyGraph;
		
		public DistanceMatrix() { }
		
		/// <summary>
		/// The three modes differ only in reverse edges: none, six times the length, or the same
		/// length (factor 1).
		/// </summary>
		public void ConstructWithoutReversing(TopologyGraph<T, U> origin) => Construct(origin, null);
		public void ConstructWithoutShunting(TopologyGraph<T, U> origin) => Construct(origin, REVERSE_LENGTH_FACTOR);
		public void ConstructBidirectional(TopologyGraph<T, U> origin) => Construct(origin, 1);

		private void Construct(TopologyGraph<T, U> origin, int? reverseLengthFactor)
		{
			// Each connection appears in the Neighbours of both its ends, so the set keeps a
			// single copy and each connection is rewired once.
			HashSet<TopologyConnection<T,U>> originConnections = new HashSet<TopologyConnection<T, U>>();
			Dictionary<RailroadDirection, Dictionary<TopologyNode<T,U>,TopologyNode<T,U>>> directionalLayers =
				new Dictionary<RailroadDirection, Dictionary<TopologyNode<T, U>, TopologyNode<T, U>>>();
			directionalLayers[RailroadDirection.East] = new Dictionary<TopologyNode<T, U>, TopologyNode<T, U>>();
			directionalLayers[RailroadDirection.West] = new Dictionary<TopologyNode<T, U>, TopologyNode<T, U>>();
			
			foreach (var originNode in origin.Nodes)
			{
				// Copies are keyed by the original node so that connections can find their
				// counterpart in either layer.
				directionalLayers[RailroadDirection.East][originNode] = new TopologyNode<T, U>(originNode.Value);
				directionalLayers[RailroadDirection.West][originNode] = new TopologyNode<T, U>(originNode.Value);
				originNode.Neighbours.Values.ForEach(connection => originConnections.Add(connection));
			}

			foreach (var originConnection in originConnections)
			{
				var end1 = originConnection.Ends[0];
				var dir1 = originConnection.EndDirections[0];
				var end2 = originConnection.Ends[1];
				var dir2 = originConnection.EndDirections[1];
				// Called a second time with the ends swapped, so the connection gets a forward
				// edge starting from each end.
				CreateConnections(directionalLayers, dir1, end1, dir2, end2, originConnection,  reverseLengthFactor);
				CreateConnections(directionalLayers, dir2, end2, dir1, end1, originConnection, reverseLengthFactor);
			}
			
			eastgoingTopologyGraph = new TopologyGraph<T, U>(new HashSet<TopologyNode<T,U>>(directionalLayers[RailroadDirection.East].Values));
			westgoingTopologyGraph = new TopologyGraph<T, U>(new HashSet<TopologyNode<T,U>>(directionalLayers[RailroadDirection.West].Values));
		}

		private void CreateConnections(
			Dictionary<RailroadDirection, Dictionary<TopologyNode<T, U>, TopologyNode<T, U>>> directionalLayers,
			RailroadDirection dir1, TopologyNode<T, U> end1, RailroadDirection dir2, TopologyNode<T, U> end2,
			TopologyConnection<T, U> topologyConnection, int? reverseLengthFactor)
		{
			// The forward edge runs from end1's copy in the layer keyed by dir1.Opposite() to
			// end2's copy in the layer keyed by dir2, keeping the original length and values.
			var newEnd1 = directionalLayers[dir1.Opposite()][end1];
			var newEnd2 = directionalLayers[dir2][end2];
			newEnd1.Neighbours[newEnd2] =
				new TopologyConnection<T, U>(topologyConnection.Length, new[] { newEnd1, newEnd2 },
					new[] { dir1, dir2 }, topologyConnection.Values);
			// With a factor, a second edge leads back from newEnd2 to newEnd1 with the same ends
			// and directions arrays but a multiplied length; a null factor leaves the edge
			// one-way.
			if (reverseLengthFactor != null)
			{
				int newLength = topologyConnection.Length * reverseLengthFactor.Value;
				newEnd2.Neighbours[newEnd1] =
					new TopologyConnection<T, U>(newLength, new[] { newEnd1, newEnd2 }, new[] { dir1, dir2 },
						topologyConnection.Values);
			}
		}

		/// <summary>
		/// Labels each of the four results with its start layer; the indexers throw if either value
		/// is missing from a layer.
		/// </summary>
		public RoutingResult FindRoute(T origin, T destination)
		{
			
			var eastEastRouting = SetMajorDirection(
				FindRoute(eastgoingTopologyGraph.NodesIdx[origin], eastgoingTopologyGraph.NodesIdx[destination]),
				RailroadDirection.East);
			var eastWestRouting = SetMajorDirection(
				FindRoute(eastgoingTopologyGraph.NodesIdx[origin], westgoingTopologyGraph.NodesIdx[destination]),
				RailroadDirection.East);
			var westEastRouting = SetMajorDirection(
				FindRoute(westgoingTopologyGraph.NodesIdx[origin], eastgoingTopologyGraph.NodesIdx[destination]),
				RailroadDirection.West);
			var westWestRouting = SetMajorDirection(
				FindRoute(westgoingTopologyGraph.NodesIdx[origin], westgoingTopologyGraph.NodesIdx[destination]),
				RailroadDirection.West);

			var routingResults = new List<RoutingResult>(){eastEastRouting, eastWestRouting, westEastRouting, westWestRouting};
			return ShortestRouting(routingResults);
		}

		private static RoutingResult SetMajorDirection(RoutingResult routing, RailroadDirection majorDirectionToSet)
		{
			if (routing != null)
			{
				routing = new RoutingResult(majorDirectionToSet, routing.InitialDirection,
					routing.Distance, routing.Route);
			}
			return routing;
		}
		/// <summary>
		/// Returns null when every candidate is null; on a tie the earliest entry wins, so in the
		/// two-value FindRoute an east-east route beats an equal one in another combination.
		/// </summary>
		private static RoutingResult ShortestRouting(List<RoutingResult>routingResults)
		{
			if (routingResults.All(routing => routing == null))
			{
				return null;
			}
			int minDistance = routingResults.Where(routing => routing != null).Min(routing => routing.Distance);
			return routingResults.First(routing => routing != null && routing.Distance == minDistance);
		}

		public RoutingResult FindRoute(T origin, T mandatoryStop, T destination, RailroadDirection? originDirection = null)
		{
			// Checks that every value exists in both layers; mandatoryStop is checked only when it
			// is given.
			Assert.True(eastgoingTopologyGraph.NodesIdx.ContainsKey(origin), origin.ToString());
			Assert.True(eastgoingTopologyGraph.NodesIdx.ContainsKey(destination), destination.ToString());
			if (mandatoryStop != null)
			{
				Assert.True(eastgoingTopologyGraph.NodesIdx.ContainsKey(mandatoryStop), mandatoryStop.ToString());
				Assert.True(westgoingTopologyGraph.NodesIdx.ContainsKey(mandatoryStop), mandatoryStop.ToString());
			}
			Assert.True(westgoingTopologyGraph.NodesIdx.ContainsKey(origin), origin.ToString());
			Assert.True(westgoingTopologyGraph.NodesIdx.ContainsKey(destination), destination.ToString());
			
			if (mandatoryStop == null)
			{
				return FindRoute(origin, destination);
			}

			TopologyGraph<T, U>[] graphs = {eastgoingTopologyGraph, westgoingTopologyGraph};
			var routingResults = new List<RoutingResult>();
			// Index 0 is the east-going graph and 1 the west-going one; originDirection filters
			// the start layer by comparing its integer value with i, so it relies on the enum
			// numbering following that order.
			for (int i = 0; i < 2; i++)
			{
				if (originDirection != null && i != (int)originDirection)
				{
					continue;
				}
				TopologyNode<T, U> originNode = graphs[i].NodesIdx[origin];
				for (int j = 0; j < 2; j++)
				{
					TopologyNode<T, U> mandatoryStopNode = graphs[j].NodesIdx[mandatoryStop];
					for (int k = 0; k < 2; k++)
					{
						TopologyNode<T, U> destinationNode = graphs[k].NodesIdx[destination];
						// Both legs must exist for a candidate. The first leg's route ends with
						// the stop and the second omits its own origin, so the joined route names
						// the stop once; legs of 12 and 8 give a distance of 20.
						var routingToStop = FindRoute(originNode, mandatoryStopNode);
						var routingFromStopToDestination = FindRoute(mandatoryStopNode, destinationNode);
						if (routingToStop == null || routingFromStopToDestination == null)
						{
							continue;
						}
						// MajorDirection is the start layer i, while InitialDirection comes from
						// the first leg.
						var routing = new RoutingResult((RailroadDirection)i, routingToStop.InitialDirection,
							routingToStop.Distance + routingFromStopToDestination.Distance,
							routingToStop.Route.Concat(routingFromStopToDestination.Route).ToList());
						routingResults.Add(routing);
					}
				}
			}

			return ShortestRouting(routingResults);
		}

		public RoutingResult FindRoute(TopologyNode<T, U> origin, TopologyNode<T, U> destination)
		{
			// Lazy Dijkstra: a node can sit in the queue several times, and visited only stops
			// edges back to nodes already dequeued. The first dequeue of destination ends the
			// search, which gives the shortest distance as long as PriorityQueue hands back the
			// lowest priority first.
			HashSet<TopologyNode<T, U>> visited = new HashSet<TopologyNode<T, U>>();
			PriorityQueue<TopologyNode<T, U>> queue = new PriorityQueue<TopologyNode<T, U>>();
			Dictionary<TopologyNode<T, U>, TopologyNode<T, U>> backTrack = new Dictionary<TopologyNode<T, U>, TopologyNode<T, U>>();
			Dictionary<TopologyNode<T, U>, int> bestDistance = new Dictionary<TopologyNode<T, U>, int>();

			queue.Add(origin, 0);
			while (!queue.IsEmpty())
			{
				// The priority has to be read before Dequeue removes the entry.
				int distance = queue.PeekPriority();
				var visitedNode = queue.Dequeue();
				visited.Add(visitedNode);
				if (visitedNode == destination)
				{
					// Walks backTrack from destination back to origin; origin itself is never
					// added to the path.
					List<T> path = new List<T>();
					TopologyNode<T, U> secondToLast = null;
					var tracedBack = destination;
					while (tracedBack != origin)
					{
						path.Add(tracedBack.Value);
						secondToLast = tracedBack;
						tracedBack = backTrack[tracedBack];
					}
					path.Reverse();
					// secondToLast ends as the node reached by the first step out of origin, and
					// stays null only when destination is origin.
					if (secondToLast == null)
					{
						// no move at all: the route keeps the direction of the layer it starts in
						var layerDirection = westgoingTopologyGraph.NodesIdx[origin.Value] == origin ? RailroadDirection.West : RailroadDirection.East;
						return new RoutingResult(layerDirection, distance, path);
					}
					// The edge of that first step sets InitialDirection through OutgoingDirection
					// on origin.
					var connection = origin.Neighbours[secondToLast];
					RailroadDirection direction = connection.OutgoingDirection(origin);
					return new RoutingResult(direction, distance, path);
				}
				visitedNode.Neighbours.Where(neighbour => !visited.Contains(neighbour.Key)).ToList().ForEach(
					neighbour =>
					{
						int newDistance = neighbour.Value.Length + distance;
						queue.Add(neighbour.Key, newDistance);
						// backTrack keeps the predecessor with the lowest distance seen so far,
						// and this is the chain the path walk follows.
						if (!backTrack.ContainsKey(neighbour.Key) || newDistance < bestDistance[neighbour.Key])
						{
							backTrack[neighbour.Key] = visitedNode;
							bestDistance[neighbour.Key] = newDistance;
						}
					});
			}

			// Reached when destination cannot be reached from origin in the layered graph.
			return null;

		}
	}
}
