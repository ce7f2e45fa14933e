/*
 * Map-scanning helpers: each visits every hex once, collects candidates, then picks one.
 * findNearestSettlementWithSpace returns the closest own settlement hex passing
 * IsMovePiecesToMeAllowed with 2, or a random one when no start is given. findTargetForStack
 * prefers the nearest enemy settlement, else a random enemy-occupied hex. Both return null when
 * nothing qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StackLog
{
	class StrategyHelper
	{
		public static Hex findNearestSettlementWithSpace (Race race, Random random, Hex start)
		{
			List<Hex> settlementsWithSpace = new List<Hex> (100);

			for (int i = 0; i != race.Map.Width; i++) {
				for (int j = 0; j != race.Map.Height; j++) {
					Hex h = race.Map.hex (i, j);
					if (h.IsOccupied && h.OccupiedBy == race && 
						h.status().HasSettlement && 
					    h.IsMovePiecesToMeAllowed(race, 2)) {
						settlementsWithSpace.Add (h);
					}
				}
			}
			if (settlementsWithSpace.Count > 0) {
				if (start == null) {
					return settlementsWithSpace [random.Next (settlementsWithSpace.Count)];
				}
				// Squared distance orders hexes the same way as true distance without a square
				// root; List.Sort is unstable, so ties may come out in any order.
				settlementsWithSpace.Sort ((Hex x, Hex y) => {
					return x.sqrDistanceTo (start).CompareTo (y.sqrDistanceTo (start));
				});
				return settlementsWithSpace.First ();
			}
			return null;
		}

		public static Hex findTargetForStack (Race race, Random random, Hex start)
		{
			List<Hex> ownOccupied = new List<Hex> (10);
			List<Hex> enemyOccupied = new List<Hex> (10);
			List<Hex> enemySettlements = new List<Hex> (10);
			for (int i = 0; i != race.Map.Width; i++) {
				for (int j = 0; j != race.Map.Height; j++) {
					Hex h = race.Map.hex (i, j);
					if (h.IsOccupied && h.OccupiedBy == race) {
						ownOccupied.Add (h);
					} else if (h.IsOccupied && h.OccupiedBy != race && !h.OccupiedBy.isAlly(race)) {
						enemyOccupied.Add (h);
						if (h.status ().HasSettlement) {
							enemySettlements.Add (h);
						}
					}
				}
			}
			// Here start must be non-null, unlike in findNearestSettlementWithSpace.
			if (enemySettlements.Count > 0) {
				enemySettlements.Sort ((Hex x, Hex y) => {
					return start.sqrDistanceTo (x).CompareTo (start.sqrDistanceTo (y));
				});
				return enemySettlements [0];
			} else if (enemyOccupied.Count > 0) {
				return enemyOccupied [random.Next (enemyOccupied.Count)];
			}
			return null;
		}
	}
}
