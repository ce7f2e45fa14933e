/*
 * Links two beacons, undirected unless marked one-way. The constructor registers the arc with both
 * beacons and caches their distance and smaller radius, and Dispose unregisters it from both.
 */
using System;
namespace Pathfind
{
	public class Arc : IDisposable
	{
		#region Instance variables

		Beacon fromBeacon_;
		Beacon toBeacon_;
		float length_;
		float minRadius_;
		bool isOneWay_;
		bool enabled_;

		#endregion

		#region Public properties

		public bool IsEnabled
		{
			get { return enabled_; }
			set { enabled_ = value; }
		}

		public bool IsOneWay
		{
			get { return isOneWay_; }
			set { isOneWay_ = value; }
		}

		#endregion
		#region Constructor / Destructor

		internal Arc(Beacon from, Beacon to)
		{
			fromBeacon_ = from;
			toBeacon_ = to;
			enabled_ = true;
			isOneWay_ = false;
			length_ = Microsoft.Xna.Framework.Vector2.Distance(fromBeacon_.Position, toBeacon_.Position);
			fromBeacon_.addArc(this);
			toBeacon_.addArc(this);
			// The narrower end limits the arc, so radii 3 and 5 give 3. The Beacon.Radius setter
			// calls resetMinRadius to keep this current.
			minRadius_ = Math.Min(from.Radius, to.Radius);
		}

		#endregion

		#region Arc public methods

		public Beacon fromBeacon()
		{
			return fromBeacon_;
		}

		public Beacon toBeacon()
		{
			return toBeacon_;
		}

		public float length()
		{
			return length_;
		}

		public float minRadius()
		{
			return minRadius_;
		}

		public void resetMinRadius()
		{
			minRadius_ = Math.Min(fromBeacon_.Radius, toBeacon_.Radius);
		}
		
		/// <summary>
		/// Only detaches from the two beacons. Removal from the graph's list happens in
		/// BeaconGraph.removeArc.
		/// </summary>
		public void Dispose()
		{
			fromBeacon_.removeArc(this);
			toBeacon_.removeArc(this);
		}
		
		#endregion
	}
}
