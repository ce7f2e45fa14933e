/*
 * Sorts pieces ascending: settlements come first, then unnamed before specially named pieces, then
 * non-ranged before ranged, and finally by Health times Attack. Example: health 10 with attack 3
 * (30) precedes health 5 with attack 8 (40).
 */
using System;
using System.Collections.Generic;

namespace StackLog
{
	public class PieceAttackLineupComparable : IComparer<Piece>
	{
		public int Compare (Piece x, Piece y)
		{
			if (x.IsSettlement && !y.IsSettlement) {
				return -1;
			} else if (y.IsSettlement && !x.IsSettlement) {
				return 1;
			}
			if (!string.IsNullOrEmpty(x.SpecialName) && string.IsNullOrEmpty(y.SpecialName)) {
				return 1;
			} else if (string.IsNullOrEmpty(x.SpecialName) && !string.IsNullOrEmpty(y.SpecialName)) {
				return -1;
			}
			if (x.Settings.hasRangedWeapon && !y.Settings.hasRangedWeapon) {
				return 1;
			} else if (!x.Settings.hasRangedWeapon && y.Settings.hasRangedWeapon) {
				return -1;
			}


			return (x.Health * x.Attack()).CompareTo(y.Health * y.Attack());
	
		}
	}
}
