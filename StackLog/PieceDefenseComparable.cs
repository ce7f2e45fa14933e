/*
 * Orders pieces by ascending total Defense(), owned upgrades included.
 */
using System;
using System.Collections.Generic;

namespace StackLog
{
	public class PieceDefenseComparable : IComparer<Piece>
	{
		public int Compare (Piece x, Piece y)
		{
			return x.Defense ().CompareTo (y.Defense ());
		}
	}
}
