/*
 * Strategy that leaves its race idle: gold spending and piece processing do nothing,
 * determinePieceAction returns true on every call, and the type reports as DoNothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;


namespace StackLog
{
    public class StrategyDoNothing : IStrategy
   {
      public void spendCurrentGold()
      {
      }

      /// <summary>
      /// Returning true reports completion on the first call, since nothing is planned.
      /// </summary>
      public bool determinePieceAction(int maximumPieces)
      {
         return true;
      }

      public void processPiecesActions()
      {
      }

      public Race Race
      {
         get
         {
            return _race;
         }
         set
         {
            _race = value;
         }
      }

      public StackGameSettings.MapSettings.Strategy StrategyType()
      {
         return StackGameSettings.MapSettings.Strategy.DoNothing;
      }

      private Race _race;
   }
}
