/*
 * Builds small beacon graphs by hand and checks the routes that the immediate pathfinder returns.
 * The cases are the shortest path, detours around disabled or removed arcs, and the partial route
 * given when the goal cannot be reached.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Pathfind;
using Xunit;

namespace StackTests
{
    public class PathfinderTests
    {
        // A square: a -> b -> d is short, a -> c -> d is the long way round.
        private static BeaconGraph square(out Beacon a, out Beacon b, out Beacon c, out Beacon d, out Arc ab)
        {
            // Route lengths: a to b is 10 and b to d is 30, so 40 in all. a to c is the square
            // root of 1300, about 36.1, and c to d is 30, so about 66.1 in all.
            BeaconGraph graph = new BeaconGraph();
            a = graph.addBeacon(new Vector2(0, 0), 1);
            b = graph.addBeacon(new Vector2(10, 0), 1);
            c = graph.addBeacon(new Vector2(-20, 30), 1);
            d = graph.addBeacon(new Vector2(10, 30), 1);
            // The arc from a to b is handed back so that tests can disable or remove it.
            ab = graph.addArc(a, b);
            graph.addArc(b, d);
            graph.addArc(a, c);
            graph.addArc(c, d);
            return graph;
        }

        [Fact]
        public void FindsTheShortestRoute()
        {
            Beacon a, b, c, d;
            Arc ab;
            BeaconGraph graph = square(out a, out b, out c, out d, out ab);
            Pathfinder p = graph.performImmediatePathfind(a, d, 1);
            Assert.True(p.hasFinished());
            Assert.Equal(new List<Beacon> { a, b, d }, p.route());
        }

        [Fact]
        public void GoesAroundADisabledOrMissingArc()
        {
            Beacon a, b, c, d;
            Arc ab;
            BeaconGraph graph = square(out a, out b, out c, out d, out ab);
            // With the arc from a to b off, the only way to d is through c.
            ab.IsEnabled = false;
            Assert.Equal(new List<Beacon> { a, c, d }, graph.performImmediatePathfind(a, d, 1).route());

            ab.IsEnabled = true;
            // The arc is enabled again first, so the detour here comes from the removal alone.
            graph.removeArc(ab);
            Assert.Equal(new List<Beacon> { a, c, d }, graph.performImmediatePathfind(a, d, 1).route());
        }

        [Fact]
        public void ReportsNoRouteWhereNoneExists()
        {
            BeaconGraph graph = new BeaconGraph();
            Beacon a = graph.addBeacon(new Vector2(0, 0), 1);
            Beacon b = graph.addBeacon(new Vector2(10, 0), 1);
            Beacon island = graph.addBeacon(new Vector2(50, 0), 1);
            graph.addArc(a, b);
            // b is 40 from the island and a is 50, so b is the nearest beacon that can be reached.
            Pathfinder p = graph.performImmediatePathfind(a, island, 1);
            Assert.True(p.hasFinished());
            // The route stops at the nearest approach and never reaches the end.
            Assert.Equal(new List<Beacon> { a, b }, p.route());
        }

        [Fact]
        public void ReportsNoRouteWhenOnlyABlockedArcLeadsThere()
        {
            BeaconGraph graph = new BeaconGraph();
            Beacon a = graph.addBeacon(new Vector2(0, 0), 1);
            Beacon b = graph.addBeacon(new Vector2(10, 0), 1);
            // The only arc is disabled, so b cannot appear anywhere in the route.
            graph.addArc(a, b).IsEnabled = false;
            Assert.DoesNotContain(b, graph.performImmediatePathfind(a, b, 1).route());
        }
    }
}
