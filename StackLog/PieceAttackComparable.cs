/*
 * Orders pieces by ascending total Attack(), owned upgrades included.
 */
using System;
using System.Collections.Generic;

namespace StackLog
{
	public class PieceAttackComparable : IComparer<Piece>
	{
		public int Compare (Piece x, Piece y)
		{
			return x.Attack ().CompareTo (y.Attack ());
		}
	}
}
