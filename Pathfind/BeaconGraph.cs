using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Pathfind
{
	/// <summary>
	/// Owns the beacon and arc lists. Arcs must be created through addArc so they appear both here
	/// and on their endpoints.
	/// </summary>
	public class BeaconGraph : IDisposable
	{
		#region Private variables
		private List<Beacon> _beacons;
		private List<Arc> _arcs;
		#endregion
		
		#region Public properties
		public List<Beacon> Beacons
		{
			get { return _beacons; }
		}

		public List<Arc> Arcs
		{
			get { return _arcs; }
		}
		#endregion
		
		#region BeaconGraph instance methods - creation and destruction
		/// <summary>
		/// Constructor, creates an empty BeaconGraph
		/// </summary>
		public BeaconGraph()
		{
			_beacons=new List<Beacon>(16);
			_arcs=new List<Arc>(16);
		}        
		
		/// <summary>
		/// Adds a beacon with the specified radius at the specified position.
		/// </summary>
		public Beacon addBeacon(Vector2 position, float radius)
		{
			Beacon newBeacon=new Beacon(this, position, radius);
			_beacons.Add(newBeacon);
			return newBeacon;
		}
		
		/// <summary>
		/// Adds an arc between two specified beacons.
		/// </summary>
		public Arc addArc(Beacon frombeacon, Beacon toBeacon)
		{
			Arc newArc=new Arc(frombeacon, toBeacon);
			_arcs.Add(newArc);
			return newArc;
		}

		/// <summary>
		/// Disposing the beacon removes its connected arcs through removeArc, so the graph's arc
		/// list stays consistent.
		/// </summary>
		public void removeBeacon(Beacon b)
		{
			_beacons.Remove(b);
			b.Dispose();
		}
		
		public void removeArc(Arc a)
		{
			_arcs.Remove(a);
			a.Dispose();
		}
		

		/// <summary>
		/// Performs a pathfind from the specified beacon to the other, via beacons with a radius
		/// of at least 'minRadius'
		/// </summary>
		public Pathfinder performImmediatePathfind(Beacon from, Beacon to, float minRadius)
		{
			// construct a pathfind and get it to perform a pathfind "immediately", i.e. within 100ms
			Pathfinder pathfind=new Pathfinder(this, from, to, minRadius);
			// Update ignores the time budget, so this always finishes the search before returning.
			pathfind.update(100);
			return pathfind;
		}   
		
		/// <summary>
		/// Find the nearest beacon of at least radius 'minRadius' to the specified position.
		/// </summary>
		public Beacon nearestBeacon(Vector2 position, float minRadius)
		{
			Beacon nearest=null;
			float distanceSquared=0.0f;
			foreach (Beacon b in _beacons)
			{
				// The minRadius test is inclusive; null is returned when no beacon is wide enough
				// or the graph is empty.
				if (b.Radius>=minRadius)
				{
					float thisDistanceSquared=Vector2.DistanceSquared(b.Position, position);
					if (nearest==null || thisDistanceSquared<distanceSquared)
					{
						nearest=b;
						distanceSquared=thisDistanceSquared;
					}
				}
			}
			return nearest;
		}
		
		/// <summary>
		/// Cleans up the BeaconGraph before destruction. All arcs and beacons are removed from the
		/// BeaconGraph.
		/// </summary>
		public void Dispose()
		{
			// Remove all beacons and arcs from the graph, cleaning them up nicely
			foreach (Arc a in _arcs)
			{
				// Arc.Dispose only touches endpoint lists, so iterating _arcs here is not
				// disturbed. Beacons then find no arcs left, so their Dispose calls removeArc on
				// none.
				a.Dispose();
			}
			foreach (Beacon b in _beacons)
			{
				b.Dispose();
			}
			
			_arcs.Clear();
			_beacons.Clear();
		}
		#endregion
	}
}
