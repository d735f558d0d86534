/*
 * Builds an undirected graph whose nodes are indexed by their value and whose edges each carry a
 * length, a list of values and a railroad direction for each end. One TopologyConnection object is
 * shared by both endpoint nodes, so both neighbour dictionaries see the same connection. Each
 * end's direction is stored reversed when the connection is made, and OutgoingDirection reverses
 * it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;

namespace Game.Topology {
public class TopologyNode<T, U> {
	public T Value;
	public Dictionary<TopologyNode<T, U>, TopologyConnection<T, U>> Neighbours = new Dictionary<TopologyNode<T, U>, TopologyConnection<T, U>>();
	
	public TopologyNode([JetBrains.Annotations.NotNull] T value) {
		if (value == null) throw new ArgumentNullException("value");
		Value = value;
	}

	public void AddConnection(TopologyNode<T, U> otherNode, RailroadDirection outgoingDirectionFromThisNode,
	                          RailroadDirection outgoingDirectionFromOtherNode, int length,
	                          List<U> connectionValues = null) {
		// Both outgoing directions are stored as their opposites, so OutgoingDirection must apply
		// Opposite again to recover the value that was passed in here.
		var connection = new TopologyConnection<T,U>(length, 
			new[]{this, otherNode}, 
			new[]{outgoingDirectionFromThisNode.Opposite(), outgoingDirectionFromOtherNode.Opposite()}, 
		connectionValues);
		
		// Linking the same pair twice replaces the earlier connection on both sides. Linking a
		// node to itself leaves one entry.
		Neighbours[otherNode] = connection;
		otherNode.Neighbours[this] = connection;
	}

	public override string ToString() {
		return "TopologyNode<T>-" + Value;
	}
}

public class TopologyConnection<T, U> {
	public readonly TopologyNode<T, U>[] Ends;
	public readonly RailroadDirection[] EndDirections;
	public readonly List<U> Values; // Value of connection
	public readonly int Length;
	public TopologyConnection(int length, TopologyNode<T, U>[] ends, RailroadDirection[] endDirections, List<U> connectionValues = null) {
		// The caller's list is copied into a fresh list, so later changes to that list do not
		// reach this connection.
		Values = new List<U>();
		
		Ends = ends;
		EndDirections = endDirections;
		if (connectionValues != null) Values.AddRange(connectionValues);
		Length = length;
	}

	public RailroadDirection OutgoingDirection(TopologyNode<T, U> end) {
		if (end == Ends[0]) return EndDirections[0].Opposite();
		if (end == Ends[1]) return EndDirections[1].Opposite();
		throw new ArgumentException("Not one of ends of this connection: " + end); 
	}
}

public class TopologyGraph<T,U> {
	public Dictionary<T, TopologyNode<T, U>> NodesIdx { get; private set; }

	public HashSet<TopologyNode<T, U>> Nodes {
		get { return new HashSet<TopologyNode<T, U>>(NodesIdx.Values); }
	}

	public TopologyGraph(HashSet<TopologyNode<T,U>> nodes = null) {
		nodes = nodes ?? new HashSet<TopologyNode<T, U>>();
		// ToDictionary throws if two supplied nodes share a Value.
		NodesIdx = nodes.ToDictionary(node => node.Value);
	}

	/// <summary>
	/// Creates the node if it does not already exist in the graph.
	/// </summary>
	public TopologyNode<T, U> CreateNodeIfAbsent(T value) {
		if (!NodesIdx.ContainsKey(value)) {
			NodesIdx[value] = new TopologyNode<T, U>(value);
		}
		return NodesIdx[value];
	}

	public IEnumerable<T> Neighbours(T node) {
		if (!NodesIdx.ContainsKey(node)) {
			return Enumerable.Empty<T>();
		}
		// This is lazy over the live dictionary, so adding connections to the node while
		// enumerating throws.
		return NodesIdx[node].Neighbours.Keys.Select(n => n.Value);
	}

	public IEnumerable<U> NeighboursConnectionValues(T node) {
		if (!NodesIdx.ContainsKey(node)) {
			return Enumerable.Empty<U>();
		}
		// ToList takes a snapshot of the values of every connection, in order. Values that appear
		// on several connections are kept each time.
		return NodesIdx[node].Neighbours.Values.SelectMany(connection => connection.Values).ToList();
	}
}
}
