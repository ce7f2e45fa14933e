/*
 * Wraps one map condition for a race and evaluates it on demand against that race's current map
 * state. checkForCondition picks a test by check type and returns false for any type it does not
 * handle. actionHasBecomeEnabled turns a turn-count condition from a relative delay into an
 * absolute turn.
 */
namespace StackLog
{
    using StackGameSettings;
    class Condition
    {
        MapSettings.Condition _condition;
        Race _race;
        public Race Race { get { return _race; } }

        public Condition(Race race, MapSettings.Condition condition)
        {
            _race = race;
            _condition = condition;
        }
        public bool checkForCondition()
        {
            bool conditionMet = false;
            switch (_condition.CheckType)
            {
                case MapSettings.Condition.Check.TurnCount:
                    // Met from the target turn onward, for example IntValue 10 is met at turn 10
                    // and later.
                    conditionMet = _race.Map.TurnCount >= _condition.IntValue;
                    break;
                case MapSettings.Condition.Check.HasWon:
                    conditionMet = _race.hasWon;
                    break;
                case MapSettings.Condition.Check.HexOwned:
                    conditionMet = _race.Map.hex(_condition.XValue, _condition.YValue).OwnedBy == _race;
                    break;
                case MapSettings.Condition.Check.DetectTheEnemy:
                    conditionMet = _race.detectedTheEnemy();
                    break;
                case MapSettings.Condition.Check.NoActorWithName:
                    conditionMet = true;
                    // True unless some piece of the race carries the name.
                    foreach (Piece piece in _race.Piece)
                    {
                        if (piece.Name() == _condition.StringValue)
                        {
                            conditionMet = false;
                            break;
                        }
                    }
                    break;
                case MapSettings.Condition.Check.ActorWithNameAtSettlement:
                    conditionMet = false;
                    // Only the first piece with the matching name decides; a second same-named
                    // piece at a settlement is not checked.
                    foreach (Piece piece in _race.Piece)
                    {
                        if (piece.Name() == _condition.StringValue)
                        {
                            conditionMet = piece.Location.status().HasSettlement;
                            break;
                        }
                    }
                    break;

            }
            return conditionMet;
        }

        internal void actionHasBecomeEnabled()
        {
            if (_condition.CheckType == MapSettings.Condition.Check.TurnCount)
            {
                // Example: a delay of 5 enabled at turn 12 becomes 17, so the TurnCount check is
                // met from turn 17.
                _condition.IntValue = _race.Map.TurnCount + _condition.IntValue;
            }
        }
    }
}
