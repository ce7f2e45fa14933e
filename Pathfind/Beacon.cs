using System;
using System.Collections.Generic;
using System.Linq;
namespace Pathfind
{
	/// <summary>
	/// Besides its position, radius and arcs, a beacon stores the working data for a single search
	/// at a time, tagged with that search's id, so two searches interleaving on shared beacons
	/// would corrupt each other.
	/// </summary>
	public class Beacon : IDisposable
	{
		#region Private variables
		private BeaconGraph _graph;  // graph that this beacon belongs to
		private List<Arc> _arcs;     // arcs connecting from this beacon
		private Microsoft.Xna.Framework.Vector2 _position;   // position in space of this beacon

		// beacons have pathfinding variables because a specific beacon is always
		// used on one pathfinding at a time; we have 'stamping' values to make sure
		// we avoid using stale data from the previous pathfind
		private float pathFindDestinationEstimate_;
		private float pathFindCostToHere_;
		private float pathFindTotalEstimate_;
		private float sqrNearestBeaconDistance_;
		private float nearestExteriorCostToHere_;
		private Beacon pathFindPreviousBeacon_;
		private Beacon nearestExteriorPreviousBeacon_;
		private int lastPathFindId_;
		private int lastNearestExteriorId_;
		private int attributeMask_;   // stores the interior/exterior state of a beacon

		// this variable stores the state of this beacon in the current pathfind (it has
		// not been visited yet, it's in the open list or it's closed)
		private PathFindState pathFindState_;
		private PathFindState nearestExteriorState_;

		// our new IsInterior/IsExterior bools
		private bool isInterior_;

		// MarkII - a small radius means this beacon won't be included in any serious path
		private float radius_;
		#endregion

		#region Public properties
		/// <returns>
		/// List of arcs connected to this beacon.
		/// </returns>
		public List<Arc> Arcs()
		{
			return _arcs;
		}

		/// <returns>
		/// Position of beacon.
		/// </returns>
		public Microsoft.Xna.Framework.Vector2 Position
		{
			get { return _position; }
		}

		/// <value>
		/// Radius (or it could be the depth, who knows) of the islands this beacon represents
		/// </value>
		public float Radius
		{
			get { return radius_; }
			// Changing the radius refreshes the cached minimum radius on every connected arc.
			set
			{
				radius_ = value;
				foreach (Arc a in _arcs)
				{
					a.resetMinRadius();
				}
			}
		}
		
		/// <value>
		/// The graph this beacon is part of (read-only).
		/// </value>
		public BeaconGraph Graph
		{
			get { return _graph; }
		}
		#endregion

		#region Constructor / Destructor
		// Constructor for the Beacon class
		internal Beacon(BeaconGraph g, Microsoft.Xna.Framework.Vector2 pos, float radius)
		{
			_graph = g;
			_position = pos;
			_arcs = new List<Arc>(6);
			pathFindDestinationEstimate_=0.0f;
			pathFindCostToHere_=0.0f;
			pathFindTotalEstimate_=0.0f;
			sqrNearestBeaconDistance_=0.0f;
			pathFindPreviousBeacon_=null;
			nearestExteriorCostToHere_=0.0f;
			nearestExteriorPreviousBeacon_=null;
			// -1 never matches an id issued by Pathfinder, whose first search uses 1, so the first
			// search always initialises this beacon.
			lastPathFindId_=-1;
			lastNearestExteriorId_=-1;
			pathFindState_=PathFindState.UNVISITED;
			isInterior_=false;
			radius_=radius;
		}
		#endregion

		#region Methods of the Beacon class

		// adds an arc from this Beacon to another member Beacon
		internal void addArc(Arc a)
		{
			_arcs.Add(a);
		}
	
		// removes the arc from this beacon to another member Beacon
		internal void removeArc(Arc a)
		{
			_arcs.Remove(a);
		}

		#region Pathfind management functions
		public void pathFindCheckInitialised(int pathFindId, Microsoft.Xna.Framework.Vector2 destination)
		{
			if (lastPathFindId_!=pathFindId)
			{
				// initialise a few of the beacon's important variables
				pathFindInitialise(pathFindId, destination);
			}
		}

		/// <summary>
		/// The total estimate starts as straight-line distance with zero cost, so an unreached
		/// beacon sorts purely by closeness to the destination.
		/// </summary>
		public void pathFindInitialise(int pathFindId, Microsoft.Xna.Framework.Vector2 destination)
		{
			// throw data from any previous pathfind away
			lastPathFindId_=pathFindId;
			pathFindTotalEstimate_=pathFindDestinationEstimate_=
									   Microsoft.Xna.Framework.Vector2.Distance(_position, destination);
			pathFindCostToHere_=0.0f;
			pathFindPreviousBeacon_=null;
			pathFindState_=PathFindState.UNVISITED;
		}
		
		public float pathFindDestinationEstimate()
		{
			return pathFindDestinationEstimate_;
		}

		public float pathFindCostToHere()
		{
			return pathFindCostToHere_;
		}

		public void pathFindCostToHere(float cost)
		{
			pathFindCostToHere_=cost;
			// The total estimate is always kept equal to destination estimate plus cost; set cost
			// only through this method.
			pathFindTotalEstimate_=pathFindDestinationEstimate_+cost;   // whoo!
		}

		public float pathFindTotalEstimate()
		{
			return pathFindTotalEstimate_;
		}

		public PathFindState pathFindState
		{
			get { return pathFindState_; }
			set { pathFindState_=value;  }
		}
		
		public Beacon pathFindPreviousBeacon
		{
			get { return pathFindPreviousBeacon_; }
			set { pathFindPreviousBeacon_=value; }
		}
		#endregion
		
		#region Other internal data used by other routes
		// other route finding related / external utility data
		// sets the squared distance between 'this' beacon and the nearest beacon

		public void sqrNearestBeaconDistance(float d)
		{
			sqrNearestBeaconDistance_=d;
		}
		
		// returns the squared distance between 'this' beacon and the nearest beacon
		public float sqrNearestBeaconDistance()
		{
			return sqrNearestBeaconDistance_;
		}
		#endregion

		// returns the arc joinning this beacon to another beacon (in either
		// direction), or null if one doesn't exist
		private Arc arcJoiningBeacon(Beacon otherBeacon)
		{
			// we don't have a hash or anything for this, so need to open up
			// all the arcs
			Arc foundArc=null;
			foreach (Arc arc in _arcs)
			{
				// check each arc in turn
				Beacon fromBeacon=arc.fromBeacon();
				Beacon toBeacon=arc.toBeacon();
				if ((fromBeacon==this && toBeacon==otherBeacon) ||
					(toBeacon==this && fromBeacon==otherBeacon))
				{
					foundArc=arc;
					break;
				}
			}
			return foundArc;
		}

		// cleans up this beacon; deletes all connected arcs, which
		// also removes this beacon from any associated helpers
		public void Dispose()
		{
			// repeatedly remove the last arc until there are none left
			while (_arcs.Count>0)
			{
				// removeArc disposes the arc, which takes it off this list, so the loop shrinks to
				// zero; a foreach would fail because the list changes underneath it.
				_graph.removeArc(_arcs.Last());
			}
		}
		#endregion
		
		public enum PathFindState
		{
			UNVISITED,
			OPEN,
			CLOSED
		}
	}
}
