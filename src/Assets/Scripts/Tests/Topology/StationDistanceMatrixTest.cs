/*
 * Checks that DistanceMatrix finds shortest routes over small hand-built TopologyNode graphs. It
 * also checks what each route reports: its distance, its initial and major RailroadDirection, and
 * the list of node names it visits. The first two tests query by node object right after wiring
 * connections, with no construct call. The last three build a TopologyGraph, call
 * ConstructWithoutShunting or ConstructBidirectional, and then query by name. Three of them wire
 * the same seven-node station layout, so the two construction modes can be compared on identical
 * input, and each test makes its own matrix and nodes.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using NUnit.Framework;

namespace Game.Topology {

public static class StationDistanceMatrixTest {
	[Test]
	public static void SimpleTestNoCycles() {
		var distanceMatrix = new DistanceMatrix<string, string>();
		
		// Node f gets no connection until the second batch, so the first batch expects no route to
		// it.
		var a = new TopologyNode<string, string>("a");
		var b = new TopologyNode<string, string>("b");
		var c = new TopologyNode<string, string>("c");
		var d = new TopologyNode<string, string>("d");
		var e = new TopologyNode<string, string>("e");
		var f = new TopologyNode<string, string>("f");

		// The first five links form a ring a-b-c-d-e-a with every length 1. The assertions read
		// the first direction as the side of the calling node and the second as the side of the
		// argument node. So a leaves East to reach b, and e's East side is joined to a's West
		// side.
		a.AddConnection(b, RailroadDirection.East, RailroadDirection.West, 1);
		b.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 1);
		c.AddConnection(d, RailroadDirection.East, RailroadDirection.West, 1);
		d.AddConnection(e, RailroadDirection.East, RailroadDirection.West, 1);
		e.AddConnection(a, RailroadDirection.East, RailroadDirection.West, 1);
		
		Assert.AreEqual(1, distanceMatrix.FindRoute(a, b).Distance);
		Assert.AreEqual(2, distanceMatrix.FindRoute(a, c).Distance);
		// From a to d, going east takes a-b-c-d at 3 and going west takes a-e-d at 2, so the
		// expected 2 is the western path, which is why d's initial direction below is West.
		Assert.AreEqual(2, distanceMatrix.FindRoute(a, d).Distance);
		Assert.AreEqual(1, distanceMatrix.FindRoute(a, e).Distance);
		// With f unconnected, the whole result is expected to be null, so reading Distance here
		// would fail.
		Assert.AreEqual(null, distanceMatrix.FindRoute(a, f));

		Assert.AreEqual(RailroadDirection.East, distanceMatrix.FindRoute(a, b).InitialDirection);
		Assert.AreEqual(RailroadDirection.East, distanceMatrix.FindRoute(a, c).InitialDirection);
		Assert.AreEqual(RailroadDirection.West, distanceMatrix.FindRoute(a, d).InitialDirection);
		Assert.AreEqual(RailroadDirection.West, distanceMatrix.FindRoute(a, e).InitialDirection);
		
		// These links are added after the queries above, on the same matrix, and the second batch
		// expects results that include them. a to c drops from 2 to 1, and f becomes reachable at
		// 1 + 2 = 3 through c.
		a.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 1);
		c.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 2);
		
		Assert.AreEqual(1, distanceMatrix.FindRoute(a, b).Distance);
		Assert.AreEqual(1, distanceMatrix.FindRoute(a, c).Distance);
		Assert.AreEqual(2, distanceMatrix.FindRoute(a, d).Distance);
		Assert.AreEqual(1, distanceMatrix.FindRoute(a, e).Distance);
		Assert.AreEqual(3, distanceMatrix.FindRoute(a, f).Distance);
	}

	[Test]
	public static void SimpleTestWithCycle() {
		var distanceMatrix = new DistanceMatrix<string, string>();
		
		var a = new TopologyNode<string, string>("a");
		var b = new TopologyNode<string, string>("b");
		var c = new TopologyNode<string, string>("c");

		// c's East side joins b's West side, and a's East side joins c's East side. So a's East
		// side leads to both b and c, and c's East side leads to both b and a, which makes every
		// pair one unit apart.
		a.AddConnection(b, RailroadDirection.East, RailroadDirection.West, 1);
		c.AddConnection(b, RailroadDirection.East, RailroadDirection.West, 1);
		a.AddConnection(c, RailroadDirection.East, RailroadDirection.East, 1);

		Assert.AreEqual(1, distanceMatrix.FindRoute(a, b).Distance);
		Assert.AreEqual(1, distanceMatrix.FindRoute(a, c).Distance);
		Assert.AreEqual(1, distanceMatrix.FindRoute(b, c).Distance);
		Assert.AreEqual(RailroadDirection.East, distanceMatrix.FindRoute(a, b).InitialDirection);
		Assert.AreEqual(RailroadDirection.East, distanceMatrix.FindRoute(a, c).InitialDirection);
		Assert.AreEqual(RailroadDirection.East, distanceMatrix.FindRoute(c, a).InitialDirection);
		// b's West side carries the link to c, so this route starts West even though every other
		// route in this test starts East.
		Assert.AreEqual(RailroadDirection.West, distanceMatrix.FindRoute(b, c).InitialDirection);
	}

	[Test]
	public static void StationTestNoCycles() {
		var distanceMatrix = new DistanceMatrix<string, string>();
		
		var w = new TopologyNode<string, string>("w");
		var c = new TopologyNode<string, string>("c");
		var e = new TopologyNode<string, string>("e");
		var y = new TopologyNode<string, string>("y");
		var f = new TopologyNode<string, string>("f");
		var d = new TopologyNode<string, string>("d");
		var m = new TopologyNode<string, string>("m");

		// y feeds c's West side at length 0, w also sits on c's West side, and c's East side
		// branches to e and f. d joins f's West side with m beyond d, so c and d both enter f from
		// its West side.
		w.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 1);
		c.AddConnection(e, RailroadDirection.East, RailroadDirection.West, 1);
		c.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 1);
		y.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 0);
		m.AddConnection(d, RailroadDirection.East, RailroadDirection.West, 1);
		d.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 1);
		
		// Every node is handed to the graph, and after construction FindRoute takes the same names
		// that were given to each node's constructor.
		var graph = new TopologyGraph<string,string>(new HashSet<TopologyNode<string, string>>(){w, c, e, y, f, d, m});
        
		distanceMatrix.ConstructWithoutShunting(graph);
		DistanceMatrix<string, string>.RoutingResult route = distanceMatrix.FindRoute("w", "c");
		Assert.AreEqual(1, route.Distance);
		Assert.AreEqual(RailroadDirection.East, route.MajorDirection);
		Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
		// Route lists the nodes after the start, so a one-hop route holds only the destination.
		Assert.IsTrue(route.Route.SequenceEqual(new List<string>{"c"}));
		DistanceMatrix<string, string>.RoutingResult wholeRoute = distanceMatrix.FindRoute("c", "w");
		Assert.AreEqual(1, wholeRoute.Distance);
		Assert.AreEqual(RailroadDirection.West, wholeRoute.MajorDirection);
		Assert.AreEqual(RailroadDirection.West, wholeRoute.InitialDirection);
		Assert.IsTrue(wholeRoute.Route.SequenceEqual(new List<string>{"w"}));

		DistanceMatrix<string, string>.RoutingResult wholeRoute1 = distanceMatrix.FindRoute("y", "e");
		Assert.AreEqual(1, wholeRoute1.Distance);
		Assert.AreEqual(RailroadDirection.East, wholeRoute1.MajorDirection);
		Assert.AreEqual(RailroadDirection.East, wholeRoute1.InitialDirection);
		Assert.IsTrue(wholeRoute1.Route.SequenceEqual(new List<string>{"c", "e"}));
		// y enters c on its West side and w also lies on c's West side, so this route turns back
		// at c. It starts East but has major direction West, and its expected distance stays 0 + 1
		// = 1.
		DistanceMatrix<string, string>.RoutingResult wholeRoute2 = distanceMatrix.FindRoute("y", "w");
		Assert.AreEqual(1, wholeRoute2.Distance);
		Assert.AreEqual(RailroadDirection.West, wholeRoute2.MajorDirection);
		Assert.AreEqual(RailroadDirection.East, wholeRoute2.InitialDirection);
		Assert.IsTrue(wholeRoute2.Route.SequenceEqual(new List<string>{"c", "w"}));

		// Track lengths along c, f, d, m sum to 0 + 1 + 1 + 1 = 3, yet 8 is expected. This route
		// turns back at f, and the bidirectional test expects 3 for the same graph and pair.
		DistanceMatrix<string, string>.RoutingResult wholeRoute3 = distanceMatrix.FindRoute("y", "m");
		Assert.AreEqual(8, wholeRoute3.Distance);
		Assert.AreEqual(RailroadDirection.West, wholeRoute3.MajorDirection);
		Assert.AreEqual(RailroadDirection.East, wholeRoute3.InitialDirection);
		
		Assert.IsTrue(wholeRoute3.Route.SequenceEqual(new List<string>{"c", "f", "d", "m"}));
	}

	[Test]
	public static void StationLargeTestWithCycle() {
		var distanceMatrix = new DistanceMatrix<string, string>();
		
		var w = new TopologyNode<string, string>("w");
		var c = new TopologyNode<string, string>("c");
		var e = new TopologyNode<string, string>("e");
		var y = new TopologyNode<string, string>("y");
		var f = new TopologyNode<string, string>("f");
		var d = new TopologyNode<string, string>("d");
		var m = new TopologyNode<string, string>("m");

		w.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 1);
		c.AddConnection(e, RailroadDirection.East, RailroadDirection.West, 1);
		c.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 1);
		// This link is the one change from the previous layout: c's East side now joins d's East
		// side directly.
		c.AddConnection(d, RailroadDirection.East, RailroadDirection.East, 1);
		y.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 0);
		m.AddConnection(d, RailroadDirection.East, RailroadDirection.West, 1);
		d.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 1);
		
		var graph = new TopologyGraph<string,string>(new HashSet<TopologyNode<string, string>>(){w, c, e, y, f, d, m});
        
		distanceMatrix.ConstructWithoutShunting(graph);
		
		DistanceMatrix<string, string>.RoutingResult route1 = distanceMatrix.FindRoute("c", "d");
		Assert.AreEqual(1, route1.Distance);
		Assert.AreEqual(RailroadDirection.East, route1.MajorDirection);
		Assert.AreEqual(RailroadDirection.East, route1.InitialDirection);
		Assert.IsTrue(route1.Route.SequenceEqual(new List<string>{"d"}));
		
		// d's link to c is on d's East side, so both directions of this pair start East and have
		// major direction East.
		DistanceMatrix<string, string>.RoutingResult route2 = distanceMatrix.FindRoute("d", "c");
		Assert.AreEqual(1, route2.Distance);
		Assert.AreEqual(RailroadDirection.East, route2.MajorDirection);
		Assert.AreEqual(RailroadDirection.East, route2.InitialDirection);
		Assert.IsTrue(route2.Route.SequenceEqual(new List<string>{"c"}));

		// y to m now runs c, d, m at 0 + 1 + 1 = 2. d is entered on its East side and m hangs off
		// its West side, so nothing turns back, unlike the 8 expected without the c-d link.
		DistanceMatrix<string, string>.RoutingResult route3 = distanceMatrix.FindRoute("y", "m");
		Assert.AreEqual(2, route3.Distance);
		Assert.AreEqual(RailroadDirection.East, route3.MajorDirection);
		Assert.AreEqual(RailroadDirection.East, route3.InitialDirection);
		Assert.IsTrue(route3.Route.SequenceEqual(new List<string>{"c", "d", "m"}));
		
		// The three-argument call is expected to give one route from m through w and then on to f.
		// w has only one link, so the route comes back through c as d, c, w, c, f. Its track
		// lengths sum to 5, but the expected distance is 15.
		DistanceMatrix<string, string>.RoutingResult route4 = distanceMatrix.FindRoute("m", "w", "f");
		Assert.AreEqual(15, route4.Distance);
		Assert.AreEqual(RailroadDirection.East, route4.MajorDirection);
		Assert.AreEqual(RailroadDirection.East, route4.InitialDirection);
		Assert.IsTrue(route4.Route.SequenceEqual(new List<string>{"d", "c", "w", "c", "f"}));

		// These pairs repeat those of the previous test and expect the same answers, so the added
		// c-d link leaves them unchanged.
		DistanceMatrix<string, string>.RoutingResult wholeRoute = distanceMatrix.FindRoute("w", "c");
		Assert.AreEqual(1, wholeRoute.Distance);
		Assert.AreEqual(RailroadDirection.East, wholeRoute.MajorDirection);
		Assert.AreEqual(RailroadDirection.East, wholeRoute.InitialDirection);
		Assert.IsTrue(wholeRoute.Route.SequenceEqual(new List<string>{"c"}));
		DistanceMatrix<string, string>.RoutingResult wholeRoute2 = distanceMatrix.FindRoute("c", "w");
		Assert.AreEqual(1, wholeRoute2.Distance);
		Assert.AreEqual(RailroadDirection.West, wholeRoute2.MajorDirection);
		Assert.AreEqual(RailroadDirection.West, wholeRoute2.InitialDirection);
		Assert.IsTrue(wholeRoute2.Route.SequenceEqual(new List<string>{"w"}));

		DistanceMatrix<string, string>.RoutingResult wholeRoute3 = distanceMatrix.FindRoute("y", "e");
		Assert.AreEqual(1, wholeRoute3.Distance);
		Assert.AreEqual(RailroadDirection.East, wholeRoute3.MajorDirection);
		Assert.AreEqual(RailroadDirection.East, wholeRoute3.InitialDirection);
		Assert.IsTrue(wholeRoute3.Route.SequenceEqual(new List<string>{"c", "e"}));
		DistanceMatrix<string, string>.RoutingResult wholeRoute4 = distanceMatrix.FindRoute("y", "w");
		Assert.AreEqual(1, wholeRoute4.Distance);
		Assert.AreEqual(RailroadDirection.West, wholeRoute4.MajorDirection);
		Assert.AreEqual(RailroadDirection.East, wholeRoute4.InitialDirection);
		Assert.IsTrue(wholeRoute4.Route.SequenceEqual(new List<string>{"c", "w"}));
	}

	[Test]
	public static void StationTestBidirectional() {
		var distanceMatrix = new DistanceMatrix<string, string>();
		
		var w = new TopologyNode<string, string>("w");
		var c = new TopologyNode<string, string>("c");
		var e = new TopologyNode<string, string>("e");
		var y = new TopologyNode<string, string>("y");
		var f = new TopologyNode<string, string>("f");
		var d = new TopologyNode<string, string>("d");
		var m = new TopologyNode<string, string>("m");

		// Same seven-node layout as StationTestNoCycles, this time built with
		// ConstructBidirectional, and no MajorDirection is asserted.
		w.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 1);
		c.AddConnection(e, RailroadDirection.East, RailroadDirection.West, 1);
		c.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 1);
		y.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 0);
		m.AddConnection(d, RailroadDirection.East, RailroadDirection.West, 1);
		d.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 1);
		
		var graph = new TopologyGraph<string,string>(new HashSet<TopologyNode<string, string>>(){w, c, e, y, f, d, m});
        
		distanceMatrix.ConstructBidirectional(graph);
		DistanceMatrix<string, string>.RoutingResult route = distanceMatrix.FindRoute("w", "c");
		Assert.AreEqual(1, route.Distance);
		Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
		Assert.IsTrue(route.Route.SequenceEqual(new List<string>{"c"}));
		
		DistanceMatrix<string, string>.RoutingResult wholeRoute = distanceMatrix.FindRoute("c", "w");
		Assert.AreEqual(1, wholeRoute.Distance);
		Assert.AreEqual(RailroadDirection.West, wholeRoute.InitialDirection);
		Assert.IsTrue(wholeRoute.Route.SequenceEqual(new List<string>{"w"}));

		DistanceMatrix<string, string>.RoutingResult wholeRoute1 = distanceMatrix.FindRoute("y", "e");
		Assert.AreEqual(1, wholeRoute1.Distance);
		Assert.AreEqual(RailroadDirection.East, wholeRoute1.InitialDirection);
		Assert.IsTrue(wholeRoute1.Route.SequenceEqual(new List<string>{"c", "e"}));
		// y to w still turns back at c and keeps the expected distance of 1.
		DistanceMatrix<string, string>.RoutingResult wholeRoute2 = distanceMatrix.FindRoute("y", "w");
		Assert.AreEqual(1, wholeRoute2.Distance);
		Assert.AreEqual(RailroadDirection.East, wholeRoute2.InitialDirection);
		Assert.IsTrue(wholeRoute2.Route.SequenceEqual(new List<string>{"c", "w"}));

		// Here y to m is the plain track sum 0 + 1 + 1 + 1 = 3. It follows the same node sequence
		// for which ConstructWithoutShunting expects 8.
		DistanceMatrix<string, string>.RoutingResult wholeRoute3 = distanceMatrix.FindRoute("y", "m");
		Assert.AreEqual(3, wholeRoute3.Distance);
		Assert.AreEqual(RailroadDirection.East, wholeRoute3.InitialDirection);
		Assert.IsTrue(wholeRoute3.Route.SequenceEqual(new List<string>{"c", "f", "d", "m"}));
	}
}

}
