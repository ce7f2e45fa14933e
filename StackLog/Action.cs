/*
 * Binds a map-settings action to the Condition that owns it and carries it out against that
 * condition's race and map. fire() switches on the configured action type. The cases change
 * strategy, global variables, win or quit flags, reinforcements, messages or barrow hexes, and
 * then the optional extra message is queued. The enabled flag starts from the settings'
 * DisabledAtStart value and is otherwise set only by enable(). checkForCondition defers entirely
 * to the condition.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace StackLog
{
   internal class Action
   {
      /// <summary>
      /// The condition supplies the race and map that every case of fire() acts on.
      /// </summary>
      public Action(Condition cond, StackGameSettings.MapSettings.Action action)
      {
         _condition = cond;
         _action = action;
         _enabled = !action.DisabledAtStart;
      }

      /// <summary>
      /// Any action type not listed below throws NotImplementedException, and in that case the
      /// WithMessage text is never queued.
      /// </summary>
      public void fire()
      {
         switch (_action.ActionToApply)
         {
            case StackGameSettings.MapSettings.Action.ActionType.SetStrategy:
               {
                  // The map builds a strategy object for the configured strategy type, and the
                  // race swaps to it.
                  _condition.Race.setNewStrategy(_condition.Race.Map.createAppropriateStrategy(_action.NewStrategy));

               } break;
            case StackGameSettings.MapSettings.Action.ActionType.SetVariables:
               {
                  // Both variables may be set in one firing; a null or empty name skips that half.
                  if (string.IsNullOrEmpty(_action.SetVariableTrue) == false)
                  {
                     StorageManager.Instance().setGlobalVariable(_action.SetVariableTrue, true);
                  }

                  if (string.IsNullOrEmpty(_action.SetVariableFalse) == false)
                  {
                     StorageManager.Instance().setGlobalVariable(_action.SetVariableFalse, false);
                  }
               } break;

            case StackGameSettings.MapSettings.Action.ActionType.EnableAction:
               {
                  // EnableAction reuses SetVariableTrue as the name of the action to enable on
                  // this race.
                  _condition.Race.enableActionWithName(_action.SetVariableTrue);
               } break;
            case StackGameSettings.MapSettings.Action.ActionType.AddReinforcements:
               {
                  // Each settings path in the list creates one piece for this race; an empty list
                  // adds nothing.
                  _action.ReinforcementsPiecesSettings.ForEach(s => _condition.Race.Map.createPieceFromSettingsPath(s, _condition.Race, null, null));
               } break;
            case StackGameSettings.MapSettings.Action.ActionType.DisplayUserMessage:
               {
                  // DisplayUserMessage reuses SetVariableTrue as the message text and SetVariableFalse
                  // as its sound.
                  _condition.Race.Map.addUserMessage(new DesiredUserMessage(_action.SetVariableTrue, _action.SetVariableFalse));
               } break;
            case StackGameSettings.MapSettings.Action.ActionType.SuicideAllAllyPieces:
               {
                  // set all other allies to quit
                  foreach(Race r in _condition.Race.Map.Race)
                  {
                     if (r.isAlly(_condition.Race))
                     {
                        r.setQuit();
                     }
                  }
               } break;
            case StackGameSettings.MapSettings.Action.ActionType.SignalAllyWin:
               {
                  // set all other allies to win... Should really only be done with 2 players
                  foreach (Race r in _condition.Race.Map.Race)
                  {
                     if (r.isAlly(_condition.Race))
                     {
                        r.setHasWon();
                     }
                  }
               } break;
            case StackGameSettings.MapSettings.Action.ActionType.SignalEnemyWin:
               {
                  // set all other races to lose, i.e. win. Should really only be done with 2 players
                  foreach (Race r in _condition.Race.Map.Race)
                  {
                     // The explicit inequality keeps the triggering race itself out of the
                     // winners.
                     if (r.isAlly(_condition.Race) == false &&
                         r != _condition.Race)
                     {
                        r.setHasWon();
                     }
                  }
               } break;
            case StackGameSettings.MapSettings.Action.ActionType.CreateSpecialBarrowHex:
               {
                  fireCreateSpecialBarrowHex();
               } break;
            case StackGameSettings.MapSettings.Action.ActionType.SignalWin:
               {
                  _condition.Race.setHasWon();
               } break;
            default:
               {
                  throw new NotImplementedException();
               }
         }

         // see is this Action has an additional message to propagate
         if (_action.WithMessage != null)
         {
            // This runs after every handled case, so any action type can carry a second message on
            // top of its own effect.
            _condition.Race.Map.addUserMessage(new DesiredUserMessage(_action.WithMessage.Text, _action.WithMessage.Sound));
         }
      }

      internal bool checkForCondition()
      {
         return _condition.checkForCondition();
      }

      internal void fireCreateSpecialBarrowHex()
      {
         _condition.Race.Map.createSpecialBarrowHexConditions(_condition.Race);
      }

      internal bool hasName()
      {
         // An empty name counts as no name, the same as null.
         return string.IsNullOrEmpty(_action.Name) == false;
      }

      internal string Name()
      {
         return _action.Name;
      }

      public bool IsEnabled
      {
         get
         {
            return _enabled;
         }
      }

      public StackGameSettings.MapSettings.Action ActionSettings
      {
         get
         {
            return _action;
         }
      }

      public void enable()
      {
         _enabled = true;
         // Clearing DisabledAtStart on the shared settings object means an Action later built from
         // these settings also starts enabled; the condition is told last, after the flag is
         // already true.
         _action.DisabledAtStart = false;
         _condition.actionHasBecomeEnabled();
      }

      private Condition _condition;
      private StackGameSettings.MapSettings.Action _action;
      private bool _enabled;
   }
}
