/*
 * Holds per-race gold, piece and kill counts as plain public integer fields.
 */
namespace StackLog
{
    public class RaceStatistics
    {
        public int Gold;
        public int Pieces;
        public int Kills;
    }
}
