using System;
using System.Collections.Generic;
using System.Linq;

namespace StackLog
{
	class StrategyHelper
	{
		/// <summary>
		/// Collects own settlement hexes that can take 2 more pieces. With no start hex, one is
		/// picked at random. Otherwise the nearest is returned. Returns null if none qualify.
		/// </summary>
		public static Hex findNearestSettlementWithSpace (Race race, Random random, Hex start)
		{
			List<Hex> lh = new List<Hex> (100);

			for (int i = 0; i != race.Map.Width; i++) {
				for (int j = 0; j != race.Map.Height; j++) {
					Hex h = race.Map.hex (i, j);
					if (h.IsOccupied && h.OccupiedBy == race && 
						h.status().HasSettlement && 
					    h.IsMovePiecesToMeAllowed(race, 2)) {
						lh.Add (h);
					}
				}
			}
			if (lh.Count > 0) {
				if (start == null) {
					return lh [random.Next (lh.Count)];
				}
				lh.Sort ((Hex x, Hex y) => {
					return x.sqrDistanceTo (start).CompareTo (y.sqrDistanceTo (start));
				});
				return lh.First ();
			}
			return null;
		}

		/// <summary>
		/// Enemy settlements win, nearest first. Without them, a random hex held by a non-allied
		/// enemy is chosen. The settlement branch needs a non-null start.
		/// </summary>
		public static Hex findTargetForStack (Race race, Random random, Hex start)
		{
			List<Hex> settlements = new List<Hex> (10);
			List<Hex> playerOccupied = new List<Hex> (10);
			List<Hex> settlementOccupied = new List<Hex> (10);
			for (int i = 0; i != race.Map.Width; i++) {
				for (int j = 0; j != race.Map.Height; j++) {
					Hex h = race.Map.hex (i, j);
					if (h.IsOccupied && h.OccupiedBy == race) {
						settlements.Add (h);
					} else if (h.IsOccupied && h.OccupiedBy != race && !h.OccupiedBy.isAlly(race)) {
						playerOccupied.Add (h);
						if (h.status ().HasSettlement) {
							settlementOccupied.Add (h);
						}
					}
				}
			}
			if (settlementOccupied.Count > 0) {
				settlementOccupied.Sort ((Hex x, Hex y) => {
					return start.sqrDistanceTo (x).CompareTo (start.sqrDistanceTo (y));
				});
				Hex byDistance = settlementOccupied [0];
				return byDistance;
			} else if (playerOccupied.Count > 0) {
				Hex random1 = playerOccupied [random.Next (playerOccupied.Count)];
				return random1;
			}
			return null;
		}
	}
}
