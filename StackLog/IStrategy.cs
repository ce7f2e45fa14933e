/*
 * Contract for a race's turn strategy: gold spending, per-piece action planning that reports
 * completion, action processing, the owning race and the strategy kind it reports.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace StackLog
{
    public interface IStrategy
   {
      void spendCurrentGold();

      bool determinePieceAction(int maximumPieces);
      void processPiecesActions();

      Race Race { get; set; }

      StackGameSettings.MapSettings.Strategy StrategyType();
   }
}
