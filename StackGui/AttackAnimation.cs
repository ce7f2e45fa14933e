/*
 * Plays out a fight between an attacking and a defending group of pieces as a frame-by-frame
 * animation inside the game's draw loop. The caller hands over both piece lists with
 * safeSetAttackersAndDefenders and then calls Draw each frame. Draw lays out one row of icons per
 * side, then alternates attacker and defender move steps, and each attack spawns a pair of
 * bouncing dice whose landed faces settle the damage. The Stage field sequences all of this:
 * moving waits for dice to land, landed dice are resolved once, and the fight stops when no living
 * icon faces a living enemy or the turn limit passes. Damage is written back to the pieces through
 * the icons, and result lists the fallen on each side and re-arms the object for the next battle.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StackRen;
using static StackGui.MicroHelpControl;
using StackLog;
using Microsoft.Xna.Framework.Input;
using System.Linq;

namespace StackGui
{
    /// <summary>
    /// Handles one battle at a time and is reused across battles: result returns it to Stage.Start,
    /// where new piece lists are accepted again.
    /// </summary>
    class AttackAnimation : IDisposable
    {

        #region Definitions
        /// <summary>
        /// Limit on move steps, counted per side's step rather than per round, so 26 gives each
        /// side 13 moves; checkForFinished tests _turnCount greater than this, so the 27th step is
        /// still played and the fight then ends.
        /// </summary>
        private const int MaxTurnCount = 26;

        /// <summary>
        /// Which side acts on the next move step; it flips at the end of each side's step and also
        /// decides which die of a pair gets the attacking race's colour.
        /// </summary>
        public enum WhosTurn
        {
            Attacker,
            Defender
        }

        #endregion

        #region Players

        /// <summary>
        /// The caller's own lists, which layoutTroops sorts in place; index 0 of each list supplies
        /// race, terrain, icon size and dice colour for the whole side.
        /// </summary>
        private List<Piece> _attackers;
        private List<Piece> _defenders;

        /// <summary>
        /// Short-lived effects (arrows in flight, shields, blood marks) drawn over the icons and
        /// removed once their Draw reports completion.
        /// </summary>
        private List<Arrow> _arrows;

        /// <summary>
        /// One display per non-settlement piece, built in layoutTroops; each display holds the
        /// battle health and its current target.
        /// </summary>
        private List<PieceDisplay> _attackerIcons;
        private List<PieceDisplay> _defenderIcons;

        #endregion

        #region Stage

        /// <summary>
        /// Game time, in seconds, of the latest Draw; finished() compares it with _finishTime so
        /// the outcome stays on screen after the last dice land.
        /// </summary>
        private double _lastUpdateTime;
        /// <summary>
        /// Set two seconds after a batch of dice has landed. It keeps its last value, or zero if no
        /// dice were rolled, when the fight ends during a plain move step.
        /// </summary>
        private double _finishTime;

        /// <summary>
        /// Earliest game time for the next move step; steps are spaced 0.1 seconds apart and the
        /// clock restarts after each batch of dice is resolved.
        /// </summary>
        private double _nextMoveTime;

        /// <summary>
        /// Start lays out the battle, MoveAndFight runs timed move steps, DiceTumbling waits for
        /// every active die to land, DiceFinished resolves the landed dice for one frame, and
        /// Finished keeps drawing until finished() reports true.
        /// </summary>
        private enum Stage
        {
            Start,
            MoveAndFight,
            DiceTumbling,
            DiceFinished,
            Finished

        }
        private Stage _stage;
        /// <summary>
        /// Pool of 40 dice shared by every roll. Each roll takes two inactive dice, so one move
        /// step can hold at most 20 rolls before findInActiveDie throws.
        /// </summary>
        private List<Die> _dice;
        private Random _random;
        /// <summary>
        /// Width available for a row of dice; createDice scales the dice to fit it.
        /// </summary>
        private float _totalWidth;
        private WhosTurn _whosTurn;
        /// <summary>
        /// Move steps taken so far in this battle, counting both sides' steps; reset at Start.
        /// </summary>
        private int _turnCount;

        #endregion

        #region Text

        /// <summary>
        /// _titleFont draws the turn line and damage numbers; _displayFont draws the command
        /// prompts.
        /// </summary>
        private SpriteFont _titleFont;
        private SpriteFont _displayFont;
        /// <summary>
        /// Centre of the turn-count line, placed one line of the title font above the attacker row.
        /// </summary>
        private Vector2 _titlePosition;

        #endregion

        #region dice positions

        /// <summary>
        /// Point around which the defender row is centred. The attacker row and the background are
        /// placed relative to it, and dice without a target fall 100 pixels to either side of it.
        /// </summary>
        private Vector2 _centre;

        #endregion

        #region attack and defense values

        /// <summary>
        /// Dice counts for createDice: one die per point of attack and one per point of defense.
        /// </summary>
        private int _totalAttack;
        private int _totalDefense;

        #endregion

        #region textures

        /// <summary>
        /// Textures keyed by content path; every key read here must exist, or the dictionary lookup
        /// throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, Texture2D> _icons;
        private Texture2D _background;
        /// <summary>
        /// Panel behind the battle, sized in layoutTroops from the first defender's icon width;
        /// both command prompts are anchored to its top corners.
        /// </summary>
        private Rectangle _backgroundrectangle;


        #endregion

        #region commands

        /// <summary>
        /// When false, drawDice snaps every active die straight to its landing spot, so a roll
        /// resolves on the next frame.
        /// </summary>
        private bool _displayDiceAnimation;
        /// <summary>
        /// True only once the battle has reached Stage.Finished and the latest frame is later than
        /// _finishTime. If the last step rolled no dice, that time may already be past and the end
        /// is reported at once.
        /// </summary>
        private bool finished()
        {
            return _lastUpdateTime > _finishTime && _stage == Stage.Finished;
        }

        /// <summary>
        /// Text pieces for the left-aligned A prompt and the right-aligned Y/X prompt;
        /// toggleDisplayOfDice, displayWithdraw and displaySally overwrite single entries in them
        /// by index.
        /// </summary>
        private List<TextComponent> _commandAComponents;
        private List<TextComponent> _commandYComponents;
        /// <summary>
        /// Taken from the first piece of each side: a human attacking army, a human defender
        /// standing on a settlement, and both armies human.
        /// </summary>
        private bool _humanAttacker;
        private bool _humanAttackerAndDefender;
        private bool _humanDefenderInSettlement;
        /// <summary>
        /// Withdraw makes attacker icons retreat instead of advancing; sally lets settlement
        /// defenders advance and drops the settlement defense multiplier.
        /// </summary>
        private bool _withdraw;
        private bool _sally;

        #endregion


        #region Interface

        #region constructors
        /// <summary>
        /// Builds the dice pool once, with 40 dice sharing one Random, and starts at Stage.Start
        /// with the attacker to move. The display font arrives later through displayFont, and the
        /// pieces through safeSetAttackersAndDefenders.
        /// </summary>
        public AttackAnimation(Dictionary<string, Texture2D> icons, SpriteFont font)
        {
            _icons = icons;
            _stage = Stage.Start;
            _dice = new List<Die>(40);
            _random = new Random();

            // Loops to Capacity because the list is still empty but was created with room for 40.
            for (int i = 0; i != _dice.Capacity; i++)
            {
                _dice.Add(new Die(icons["textures/dice"], _random));
            }

            _whosTurn = WhosTurn.Attacker;
            _arrows = new List<Arrow>(10);


            this._titleFont = font;
            _background = _icons["textures/controls/attackanimationbackground"];
            _displayDiceAnimation = true;
        }
        #endregion


        /// <summary>
        /// Must be set before a battle's first Draw, because layoutTroops reads it when the Start
        /// stage runs.
        /// </summary>
        public Vector2 Centre
        {
            get
            {
                return _centre;
            }
            set
            {
                _centre = value;
            }
        }

        /// <summary>
        /// Places the A prompt 32 pixels below the background's top-left corner. The wording names
        /// what a press would do, so it is the opposite of the current setting.
        /// </summary>
        private void createCommandAComponents()
        {
            Vector2 position = new Vector2(_backgroundrectangle.Left, _backgroundrectangle.Top + 32);
            string text = "|(A)| Display the dice tumbling";
            
            if (_displayDiceAnimation)
            {
                text = "|(A)| Skip the dice tumbling";
            }
            MicroHelpControl.componentiseText(text, _displayFont, ref _commandAComponents, ref position, _icons, MicroHelpControl.Justification.Left);
        }

        /// <summary>
        /// Right-aligned at the top-right corner. A human attacker is offered Y to withdraw and
        /// anyone else X to sally; when both sides are human and the defender is in a settlement,
        /// both lines are shown.
        /// </summary>
        private void createCommandYComponents()
        {
            Vector2 position = new Vector2(_backgroundrectangle.Right, _backgroundrectangle.Top + 32);
            string text = _humanAttacker ? "|(Y)| Attempt Withdraw!" : "|(X)| Sally forth!";
            if (_humanAttackerAndDefender && _humanDefenderInSettlement)
            {
                text = "|(Y)| Attempt Withdraw!\n|(X)| Sally forth!";
            }
            MicroHelpControl.componentiseText(text, _displayFont, ref _commandYComponents, ref position, _icons, MicroHelpControl.Justification.Right);
        }

        /// <summary>
        /// Accepts a new battle only at Stage.Start; between Start and the call to result, the call
        /// is ignored. It deactivates all dice and takes the human-player flags and the background
        /// from the first piece of each list, so both lists must be non-empty.
        /// </summary>
        public void safeSetAttackersAndDefenders(List<Piece> a, List<Piece> d, int totalAttack, int totalDefense)
        {
            if (_stage == Stage.Start)
            {
                this._attackers = a;
                this._defenders = d;
                _stage = Stage.Start;

                foreach (Die die in _dice)
                {
                    die.IsActive = false;
                }
                _totalAttack = totalAttack;
                _totalDefense = totalDefense;

                _humanAttacker = a[0].Race.PlayerType == StackGameSettings.MapSettings.PlayerType.HUMAN;
                _humanDefenderInSettlement = d[0].Race.PlayerType == StackGameSettings.MapSettings.PlayerType.HUMAN && d[0].Location.status().HasSettlement;
                _humanAttackerAndDefender = a[0].Race.PlayerType == StackGameSettings.MapSettings.PlayerType.HUMAN && d[0].Race.PlayerType == StackGameSettings.MapSettings.PlayerType.HUMAN;

                setBackgroundTexture();

            }

        }

        /// <summary>
        /// Picks the panel for the first defender's terrain: desert, forest and barrow have their
        /// own textures, and any other terrain keeps the default.
        /// </summary>
        private void setBackgroundTexture()
        {
            _background = _icons["textures/controls/attackanimationbackground"];
            if (_defenders[0].Location.Terrain == StackGameSettings.HexSettings.TerrainType.Desert)
            {
                _background = _icons["textures/controls/attackanimationbackgrounddesert"];
            }
            if (_defenders[0].Location.Terrain == StackGameSettings.HexSettings.TerrainType.Forest)
            {
                _background = _icons["textures/controls/attackanimationbackgroundforest"];
            }
            if (_defenders[0].Location.Terrain == StackGameSettings.HexSettings.TerrainType.Barrow)
            {
                _background = _icons["textures/controls/attackanimationbackgroundbarrow"];
            }
        }

        /// <summary>
        /// Makes at most one stage transition per call, draws the result and returns finished(),
        /// which tells the caller when to read result. Move steps are timed by game time, while
        /// dice and effects advance a fixed amount per call, so their speed follows the frame rate.
        /// </summary>
        public bool Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // Seconds between move steps.
            double turnGap = 0.1;

            spriteBatch.Draw(_background, _backgroundrectangle, Color.White);

            switch (_stage)
            {
                case Stage.Start:
                    // Layout and the command prompts are built in the Start frame, which draws
                    // only the background; icons appear from the next frame.
                    layoutTroops();
                    _stage = Stage.MoveAndFight;
                    _turnCount = 0;
                    _withdraw = false;
                    _sally = false;
                    _nextMoveTime = gameTime.TotalGameTime.TotalSeconds + turnGap;
                    createCommandAComponents();
                    createCommandYComponents();

                    break;
                case Stage.MoveAndFight:
                    // A step may start a roll and switch the stage to DiceTumbling; the step clock
                    // is pushed forward either way.
                    if (gameTime.TotalGameTime.TotalSeconds > _nextMoveTime)
                    {
                        moveAndFightTroops(gameTime);
                        _nextMoveTime = gameTime.TotalGameTime.TotalSeconds + turnGap;
                    }
                    // A turn that rolled dice is checked once they have landed and been resolved.
                    if (_stage == Stage.MoveAndFight)
                        checkForFinished();
                    drawPieceDisplay(gameTime, spriteBatch);
                    break;
                case Stage.DiceTumbling:
                case Stage.Finished:

                    // Finished keeps drawing the dice, so the last roll stays visible until
                    // finished() turns true.
                    drawPieceDisplay(gameTime, spriteBatch);
                    drawDice(gameTime, spriteBatch);
                    break;

                case Stage.DiceFinished:
                    // The landed pairs are resolved exactly once: the stage leaves DiceFinished in
                    // this same frame, and the next move step clears every die's HitRoll by
                    // deactivating it.
                    _nextMoveTime = gameTime.TotalGameTime.TotalSeconds + turnGap;
                    _stage = Stage.MoveAndFight;
                    resolveHitRolls();
                    checkForFinished();
                    drawPieceDisplay(gameTime, spriteBatch);
                    drawDice(gameTime, spriteBatch);
                    break;
            }
            _lastUpdateTime = gameTime.TotalGameTime.TotalSeconds;

            return finished();
        }

        /// <summary>
        /// Looks only at each icon's current enemy. The battle stops when no living icon on either
        /// side is paired with a living enemy, or when _turnCount passes MaxTurnCount. Retargeting
        /// happens only in move steps, so the battle can end with survivors on both sides if every
        /// survivor's current enemy is dead.
        /// </summary>
        private void checkForFinished()
        {
            bool allMortal = true;
            foreach (PieceDisplay pd in _attackerIcons)
            {
                if (pd.Health > 0 && pd.hasEnemy() && pd.Enemy.Health > 0)
                {
                    allMortal = false;
                    break;
                }
            }
            if (allMortal)
            {
                foreach (PieceDisplay pd in _defenderIcons)
                {
                    if (pd.Health > 0 && pd.hasEnemy() && pd.Enemy.Health > 0)
                    {
                        allMortal = false;
                        break;
                    }
                }
            }


            if (_turnCount > MaxTurnCount)
            {
                allMortal = true;
            }
            if (allMortal)
            {
                _stage = Stage.Finished;
            }
        }

        /// <summary>
        /// Settles each pair made by createDiceRoll. Only the acting die carries the HitRoll, so
        /// each pair counts once. Here _attacker is whichever icon acted, which on a defender step
        /// is a defending piece.
        /// </summary>
        private void resolveHitRolls()
        {
            foreach (Die di in _dice)
            {
                if (di.HitRoll != null)
                {
                    HitAndDamageRoll hd = di.HitRoll;

                    int bonusAttack = 0;

                    // The bonus applies when the acting piece has an entry for the target's body
                    // type. On a hit it counts twice: once in the comparison and once in the
                    // damage.
                    if (hd._attacker.Piece.Settings.BonusAttackVsBodyType.ContainsKey(hd._defender.Piece.Settings.Body))
                    {
                        bonusAttack = hd._attacker.Piece.Settings.BonusAttackVsBodyType[hd._defender.Piece.Settings.Body];
                    }

                    // While the target stands on a settlement and no sally was ordered, its
                    // defense is scaled by the product of the DefenseMultiplier of every occupant
                    // of that location.
                    float multiplier = 1f;
                    if (hd._defender.Piece.Location.status().HasSettlement && !_sally)
                    {
                        foreach (Piece p in hd._defender.Piece.Location.Occupants)
                        {
                            multiplier *= p.DefenseMultiplier();
                        }
                    }


                    // Example: die 5 + attack 3 + bonus 2 = 10, against die 2 + (int)(defense 4 ×
                    // 1.5) = 8, gives 2. A tie or less counts as a miss.
                    int diffDice = hd._attackerDie.Value() + hd._attacker.Piece.Attack() + bonusAttack - (hd._defenderDie.Value() + (int)(hd._defender.Piece.Defense() * multiplier));

                    if (diffDice > 0)
                    {
                        // Continuing the example with an acting health of 35: 2 + 2 + 35/10 = 7
                        // damage, using integer division.
                        int damage = diffDice + bonusAttack + hd._attacker.Health / 10;
                        hd._defender.Health -= damage;

                        createHitAnimation(di.HitRoll._defender, damage, ShowParticles.Show);
                    }
                    else
                    {
                        // A miss still deals the acting health divided by 20, so 35 health deals 1
                        // and anything below 20 deals 0. The shield shows the block, and the blood
                        // mark shows the number without particles.
                        int damage = hd._attacker.Health / 20;
                        hd._defender.Health -= damage;
                        createDefendAnimation(di.HitRoll._defender);
                        createHitAnimation(di.HitRoll._defender, damage, ShowParticles.Hide);
                    }

                    // The death sound plays for each roll that leaves the target at or below zero,
                    // including further rolls on the same target in one batch; a piece without a
                    // DeathSound uses the default.
                    if (hd._defender.Health <= 0)
                    {
                        if (!string.IsNullOrEmpty(hd._defender.Piece.Settings.DeathSound))
                        {
                            SoundManager.Instance().PlaySound(hd._defender.Piece.Settings.DeathSound);
                        }
                        else
                        {
                            SoundManager.Instance().PlaySound("knight_foot_die");
                        }
                    }

                }
            }
        }

        /// <summary>
        /// One side's move step: it counts the step, frees every die (which also drops old
        /// HitRolls), then lets the side to move act.
        /// </summary>
        private void moveAndFightTroops(GameTime gameTime)
        {
            _turnCount++;
            foreach (Die di in _dice)
            {
                di.IsActive = false;
            }

            if (_whosTurn == WhosTurn.Attacker)
            {
                moveAndFightAttackerTroops();
            }
            else
            {
                moveAndFightDefenderTroops();
            }
        }

        /// <summary>
        /// Each living attacker icon first backs off upward if a withdrawal was ordered and it is
        /// more than one icon height below the title; it moves a third of an icon height per point
        /// of Movement, and it still attacks when in range. A ranged piece in range shoots and
        /// rolls, and any piece within one row rolls for melee, so a ranged piece that close rolls
        /// twice. An icon that cannot attack steps down by half an icon height per point of
        /// Movement, unless withdrawing.
        /// </summary>
        private void moveAndFightAttackerTroops()
        {
            foreach (PieceDisplay pd in _attackerIcons)
            {
                if (pd.Health > 0)
                {
                    if (_withdraw && pd.Position.Y > _titlePosition.Y + pd.Icon.Height)
                    {
                        pd.Position -= new Vector2(0, pd.Piece.Settings.Movement * pd.Icon.Height / 3);
                    }
                    if (pd.hasEnemy())
                    {
                        if (pd.Enemy.Health > 0)
                        {
                            // Attackers sit above defenders, so this difference is positive while
                            // they are apart; for example, 320 pixels with 64-pixel icons gives 5
                            // rows.
                            int diffY = (int)(pd.Enemy.Position.Y - pd.Position.Y) / pd.Icon.Height;
                            bool attack = false;
                            if (pd.Piece.Settings.hasRangedWeapon && pd.Piece.Settings.WeaponRange >= diffY)
                            {
                                createArrowAnimation(pd);
                                createDiceRoll(pd);
                                SoundManager.Instance().PlaySound("bow_fire");
                                attack = true;
                            }
                            if (diffY <= 1)
                            {
                                createDiceRoll(pd);
                                attack = true;
                            }
                            if (!attack && !_withdraw)
                            {
                                pd.Position += new Vector2(0, pd.Piece.Settings.Movement * pd.Icon.Height / 2);
                            }
                        }
                        else
                        //find another enemy
                        {
                            // A dead enemy is replaced by the first living defender in row order,
                            // and the icon does nothing else this step; if no defender is alive,
                            // the old enemy stays.
                            foreach (PieceDisplay e in _defenderIcons)
                            {
                                if (e.Health > 0)
                                {
                                    pd.Enemy = e;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // The turn flips only after every attacker has acted, so all createDiceRoll calls
            // above marked the acting die as the attacker's.
            _whosTurn = WhosTurn.Defender;
        }

        /// <summary>
        /// An arrow starts on the shooter and, with the Fixed offset, reaches the enemy's position
        /// in 25 frames.
        /// </summary>
        private void createArrowAnimation(PieceDisplay pd)
        {
            Arrow arrow = new Arrow(pd, _icons["textures/icons/arrow"], Arrow.PositionOffset.Fixed, _random);
            _arrows.Add(arrow);
        }

        /// <summary>
        /// A motionless shield placed at a random spot over the target icon; it fades over 50
        /// frames with sparks and plays a shield sound.
        /// </summary>
        private void createDefendAnimation(PieceDisplay pieceDisplay)
        {
            Arrow shield = new Arrow(pieceDisplay, _icons["textures/buttons/shield"], Arrow.PositionOffset.RandomOffsetLocation, _random);
            shield.Velocity = Vector2.Zero;
            shield.Fade = true;
            shield.AddParticleEmitter(new ParticleEmitter("particleemitters/spark_particles", shield.Position, Vector2.Zero));
            _arrows.Add(shield);
            SoundManager.Instance().PlaySound("shield");
        }

        /// <summary>
        /// A motionless blood mark over the target showing the damage number and fading over 50
        /// frames; particles are added only for a hit.
        /// </summary>
        private void createHitAnimation(PieceDisplay pieceDisplay, int damage, ShowParticles particles)
        {
            Arrow blood = new Arrow(pieceDisplay, _icons["textures/icons/blood"], Arrow.PositionOffset.RandomOffsetLocation, _random);
            blood.Velocity = Vector2.Zero;
            blood.Text = damage.ToString();
            blood.Font = _titleFont;
            blood.Fade = true;
            if (particles == ShowParticles.Show)
            {
                blood.AddParticleEmitter(new ParticleEmitter("particleemitters/blood_particles", blood.Position, Vector2.Zero));
            }
            _arrows.Add(blood);
        }

        /// <summary>
        /// Mirrors the attacker step, with distance measured upward from the enemy. A defender that
        /// cannot attack advances upward only when it is not on a settlement or a sally was
        /// ordered; defenders have no withdrawal.
        /// </summary>
        private void moveAndFightDefenderTroops()
        {
            foreach (PieceDisplay pd in _defenderIcons)
            {
                if (pd.Health > 0 && pd.hasEnemy())
                {
                    if (pd.Enemy.Health > 0)
                    {
                        int diffY = (int)(pd.Position.Y - pd.Enemy.Position.Y) / pd.Icon.Height;
                        bool attack = false;
                        if (pd.Piece.Settings.hasRangedWeapon && pd.Piece.Settings.WeaponRange >= diffY)
                        {
                            createArrowAnimation(pd);
                            createDiceRoll(pd);
                            SoundManager.Instance().PlaySound("bow_fire");
                            attack = true;
                        }
                        if (diffY <= 1)
                        {
                            createDiceRoll(pd);
                            attack = true;
                        }
                        if (!attack && (!pd.Piece.Location.status().HasSettlement || _sally))
                        {
                            pd.Position -= new Vector2(0, pd.Piece.Settings.Movement * pd.Icon.Height / 2);
                        }
                    }
                    else
                    //find another enemy
                    {
                        // Retargets to the first living attacker; if none is alive, the old enemy
                        // stays.
                        foreach (PieceDisplay e in _attackerIcons)
                        {
                            if (e.Health > 0)
                            {
                                pd.Enemy = e;
                                break;
                            }
                        }
                    }
                }
            }

            _whosTurn = WhosTurn.Attacker;
        }

        /// <summary>
        /// Takes two free dice: the acting icon's die falls onto its own position and the target's
        /// die onto the enemy's, both at half scale. The pair is stored on the acting die only, and
        /// the stage switches to DiceTumbling so no further steps run until they land.
        /// </summary>
        private void createDiceRoll(PieceDisplay pd)
        {
            Die a = findInActiveDie();
            // drawDice picks the colour from IsAttacker, so on a defender step the acting die is
            // marked false and gets the defending race's colour.
            a.IsAttacker = _whosTurn == WhosTurn.Attacker;
            a.goToStartPosition(pd.Position, 0.5f);
            Die d = findInActiveDie();
            d.IsAttacker = !a.IsAttacker;
            d.goToStartPosition(pd.Enemy.Position, 0.5f);

            HitAndDamageRoll hd = new HitAndDamageRoll
            {
                _attacker = pd,
                _defender = pd.Enemy,
                _attackerDie = a,
                _defenderDie= d
            };

            a.HitRoll = hd;

            _stage = Stage.DiceTumbling;

        }


        /// <summary>
        /// Draws every icon and then every effect. Finished effects are removed after the loop,
        /// because removing from _arrows while enumerating it would throw; the turn line and
        /// prompts come last.
        /// </summary>
        private void drawPieceDisplay(GameTime gameTime, SpriteBatch spriteBatch)
        {
            foreach (PieceDisplay pd in _attackerIcons)
            {
                pd.Draw(gameTime, spriteBatch);
            }
            foreach (PieceDisplay pd in _defenderIcons)
            {
                pd.Draw(gameTime, spriteBatch);
            }
            List<Arrow> arrowsToRemove = new List<Arrow>(10);
            foreach (Arrow a in _arrows)
            {
                if (a.Draw(gameTime, spriteBatch))
                {
                    arrowsToRemove.Add(a);
                }
            }
            foreach (Arrow a in arrowsToRemove)
            {
                _arrows.Remove(a);
            }
            arrowsToRemove.Clear();

            // With 26 allowed steps, step 10 shows Remaining 16; once the count passes 26, the
            // nightfall line replaces it.
            string text = MaxTurnCount - _turnCount >= 0 ? string.Format("Combat turn count {0} (Remaining {1})", _turnCount, MaxTurnCount - _turnCount) : "Night has fallen, the battle ends";
            Vector2 textSize = _titleFont.MeasureString(text);
            // Zeroing the height centres the text horizontally while keeping its top at
            // _titlePosition.Y.
            textSize.Y = 0;
            spriteBatch.DrawString(_titleFont, text, _titlePosition - textSize / 2, Color.White);
            foreach (TextComponent tc in _commandAComponents)
            {
                tc.Draw(gameTime , spriteBatch, _displayFont, Color.White, Color.Black, TextComponent.RenderShadow.DoNotRender);
            }
            // The Y/X prompt is shown only to a human attacker or a human defender on a
            // settlement, matching the buttons that BeNotifiedButtonJustPressed honours.
            if (_humanAttacker || _humanDefenderInSettlement)
            {
                foreach (TextComponent tc in _commandYComponents)
                {
                    tc.Draw(gameTime, spriteBatch, _displayFont, Color.White, Color.Black, TextComponent.RenderShadow.DoNotRender);
                }
            }




        }
        /// <summary>
        /// Sorts both lists in place, places the defender row centred on Centre and the attacker
        /// row six icon heights above it, skipping settlement pieces, and pairs opponents. Each
        /// row's spacing is icon width plus 16 pixels, taken from the first piece of its list.
        /// </summary>
        private void layoutTroops()
        {
            _attackers.Sort(new PieceAttackLineupComparable());
            _defenders.Sort(new PieceAttackLineupComparable());


            //defenders are first
            _defenderIcons = new List<PieceDisplay>(_defenders.Count);
            int visibleCount = destroyableCount(_defenders);
            int rowWidth = visibleCount * (_icons[_defenders[0].Settings.Icon].Width + 16);
            //centre around Centre.X
            Vector2 position = new Vector2(Centre.X - rowWidth / 2, Centre.Y);

            // The background is ten slots wide, centred on Centre.X, and eight icon widths tall,
            // starting seven above Centre.Y. With 64-pixel icons it is 800 by 512 pixels from
            // (Centre.X − 400, Centre.Y − 448).
            _backgroundrectangle = new Rectangle( (int)(Centre.X - (_icons[_defenders[0].Settings.Icon].Width + 16) *5),
                                                (int)(Centre.Y - _icons[_defenders[0].Settings.Icon].Width * 7),
                                                (_icons[_defenders[0].Settings.Icon].Width + 16) * 10,
                                                (_icons[_defenders[0].Settings.Icon].Width) * 8);
            
            foreach ( Piece d in _defenders)
            {
                if (!d.IsSettlement)
                {
                    // Defender displays are flagged as defenders, and as inside a fortification
                    // when their hex has a settlement.
                    PieceDisplay pd = new PieceDisplay(d, true, d.Location.status().HasSettlement, _icons[d.Settings.Icon], position, _icons["textures/icons/blank"], _icons["textures/icons/skull"]);
                    _defenderIcons.Add(pd);
                    position.X += _icons[d.Settings.Icon].Width + 16;
                }
            }
            //attackers are below
            visibleCount = destroyableCount(_attackers);
            _attackerIcons = new List<PieceDisplay>(_attackers.Count);
            rowWidth = visibleCount * (_icons[_attackers[0].Settings.Icon].Width + 16);
            position = new Vector2(Centre.X - rowWidth / 2, Centre.Y - _icons[_attackers[0].Settings.Icon].Height * 6);
            _titlePosition = new Vector2(Centre.X, position.Y - _titleFont.MeasureString("Wj").Y);
            // Working copy from whose front each attacker takes its enemy, refilled when empty so
            // extra attackers wrap round. With three attackers and two defenders: A1→D1, A2→D2,
            // A3→D1, and D1 keeps A1. Any attacker with an empty defender row makes First throw.
            List<PieceDisplay> defenders = _defenderIcons.ToList<PieceDisplay>();

            foreach (Piece a in _attackers)
            {
                if (!a.IsSettlement)
                {
                    PieceDisplay pd = new PieceDisplay(a, false, false, _icons[a.Settings.Icon], position, _icons["textures/icons/blank"], _icons["textures/icons/skull"]);
                    _attackerIcons.Add(pd);
                    position.X += _icons[a.Settings.Icon].Width + 16;
                    pd.Enemy = defenders.First();
                    if (!pd.Enemy.hasEnemy())
                    {
                        pd.Enemy.Enemy = pd;
                    }
                    defenders.RemoveAt(0);
                    if (defenders.Count == 0)
                    {
                        defenders = _defenderIcons.ToList<PieceDisplay>();
                    }

                }
            }
            //keep on going round for the rest of the defenders
            List<PieceDisplay> attackers = _attackerIcons.ToList<PieceDisplay>();
            // Defenders still unpaired take attackers round-robin from the front. For example, one
            // attacker and three defenders gives D1→A1 from the first pass, and D2 and D3 both get
            // A1 here.
            foreach (PieceDisplay d in _defenderIcons)
            {
                if (!d.hasEnemy())
                {
                    d.Enemy = attackers.First();
                    attackers.RemoveAt(0);
                    if (attackers.Count == 0)
                    {
                        attackers = _attackerIcons.ToList<PieceDisplay>();
                    }
                }
            }
        }

        /// <summary>
        /// Counts the pieces that get an icon; used only to centre each row.
        /// </summary>
        private int destroyableCount(List<Piece> pieces)
        {
            int count = 0;
            foreach (Piece p in pieces)
            {
                if (!p.IsSettlement)
                {
                    count++;
                }
            }
            return count;
        }


        /// <summary>
        /// Draws every active die and, once all of them have landed, moves the stage from
        /// DiceTumbling to DiceFinished and sets _finishTime two seconds ahead. Paired dice fall
        /// onto their piece's position (zero anchor); unpaired dice fall 100 pixels left of centre
        /// for the attacker and right for the defender.
        /// </summary>
        private void drawDice(GameTime gameTime, SpriteBatch spriteBatch)
        {
            bool allFinished = true;
            foreach (Die d in _dice)
            {
                if (d.IsActive)
                {
                    // With the animation off, each active die is told to finish, so it snaps down
                    // during this same Draw.
                    if ( !_displayDiceAnimation)
                    {
                        d.goToEndPosition();
                    }
                    if (d.IsAttacker)
                    {
                        if (d.IsDefinedPosition)
                        {
                            d.Draw(gameTime, spriteBatch, Vector2.Zero, _attackers[0].Race.DiceColor);

                        }
                        else
                        {
                            d.Draw(gameTime, spriteBatch, new Vector2(_centre.X - 100, _centre.Y), _attackers[0].Race.DiceColor);
                        }
                    }
                    else
                    {
                        if (d.IsDefinedPosition)
                        {
                            d.Draw(gameTime, spriteBatch, Vector2.Zero,  _defenders[0].Race.DiceColor);
                        }
                        else
                        {
                            d.Draw(gameTime, spriteBatch, new Vector2(_centre.X + 100, _centre.Y), _defenders[0].Race.DiceColor);
                        }
                    }
                    if (!d.IsFinished)
                    {
                        allFinished = false;
                    }
                }
            }
            // Only DiceTumbling advances here; in Finished the dice are only drawn.
            if (allFinished && _stage == Stage.DiceTumbling)
            {
                _stage = Stage.DiceFinished;
                _finishTime = gameTime.TotalGameTime.TotalSeconds + 2;
            }
        }

        /// <summary>
        /// Lays out one die per point of total attack and then one per point of total defense, in
        /// one row. The scale fits max(attack, defense) + 1 dice of 128 pixels into the width less
        /// 100, capped at 1; for example, width 900 and attack 7 gives 800/(128×8) ≈ 0.78.
        /// </summary>
        private void createDice(SpriteBatch spriteBatch)
        {
            float scale = (_totalWidth - 100) / (128 * Math.Max(_totalAttack + 1, _totalDefense +1));
            if (scale > 1)
            {
                scale = 1;
            }
            int index = 0;
            for (int i = 0; i != _totalAttack; i++)
            {
                Die die = findInActiveDie();
                die.IsAttacker = true;
                die.goToStartPosition(index, scale);
                index++;
            }
            for (int i = 0; i != _totalDefense; i++)
            {
                Die die = findInActiveDie();
                die.IsAttacker = false;
                die.goToStartPosition(index, scale);
                index++;
            }
        }

        /// <summary>
        /// Returns the first die not in use. The caller must activate it (goToStartPosition does)
        /// before asking again, or the same die comes back; throws when all 40 are in use.
        /// </summary>
        private Die findInActiveDie()
        {
            foreach (Die d in _dice)
            {
                if (!d.IsActive)
                {
                    return d;
                }
            }
            throw new InvalidOperationException("No inactive dice");
        }


        /// <summary>
        /// Appends every piece whose battle health ended at zero or below to the caller's lists,
        /// which must be non-null, and returns to Stage.Start so the next
        /// safeSetAttackersAndDefenders is accepted. The pieces already carry their new health
        /// through PieceDisplay.Health.
        /// </summary>
        public void result(ref List<Piece> deadAttackers, ref List<Piece> deadDefenders)
        {
            foreach (PieceDisplay pd in _attackerIcons)
            {
                if (pd.Health <= 0)
                {
                    deadAttackers.Add(pd.Piece);
                }
            }
            foreach (PieceDisplay pd in _defenderIcons)
            {
                if (pd.Health <= 0)
                {
                    deadDefenders.Add(pd.Piece);
                }
            }
            _stage = Stage.Start;
        }

        /// <summary>
        /// Empties the dice pool and drops the piece lists and fonts; icons, effects and the
        /// texture dictionary are left as they are.
        /// </summary>
        public void Dispose()
        {
            _dice.Clear();
            _attackers = null;
            _defenders = null;
            _titleFont = null;
            _displayFont = null;

        }

        /// <summary>
        /// Read only by createDice.
        /// </summary>
        public float TotalWidth
        {
            get
            {
                return _totalWidth;
            }
            set
            {
                _totalWidth = value;
            }
        }
        #endregion


        /// <summary>
        /// Records the press time on every prompt component bound to this button, then acts. A
        /// toggles the dice animation for anyone, Y withdraws only for a human attacker, and X
        /// sallies only for a human defender on a settlement; both flags stay set until the next
        /// Start.
        /// </summary>
        internal void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
        {
            foreach (TextComponent tc in _commandAComponents)
            {
                if (tc._button == buttons)
                {
                    tc._pressedAtTime = gameTime.TotalGameTime.TotalSeconds;
                }
            }
            foreach (TextComponent tc in _commandYComponents)
            {
                if (tc._button == buttons)
                {
                    tc._pressedAtTime = gameTime.TotalGameTime.TotalSeconds;
                }
            }
            switch (buttons)
            {
                case Buttons.A:
                    toggleDisplayOfDice(gameTime);
                    break;

                case Buttons.Y:
                    if ( _humanAttacker)
                    {
                        withdraw(gameTime);
                    }
                    break;

                case Buttons.X:
                    if ( _humanDefenderInSettlement)
                    {
                        sally(gameTime);
                        
                    }
                    break;

            }


        }

        private void withdraw(GameTime gameTime)
        {
            _withdraw = true;
            displayWithdraw(gameTime);
        }

        private void sally(GameTime gameTime)
        {
            _sally = true;
            displaySally(gameTime);
        }

        /// <summary>
        /// Flips the setting and rewrites the A prompt's label at index 2 to name the opposite
        /// action; the wording must match createCommandAComponents.
        /// </summary>
        private void toggleDisplayOfDice(GameTime gameTime)
        {
            _displayDiceAnimation = !_displayDiceAnimation;
            string text = " Display the dice tumbling";
            if (_displayDiceAnimation)
            {
                text = " Skip the dice tumbling";
            }
            _commandAComponents[2]._text = text;
        }

        /// <summary>
        /// Replaces the Y/X prompt's label at index 2 with the withdrawal notice.
        /// </summary>
        private void displayWithdraw(GameTime gameTime)
        {
            string text = " Withdrawing!";

            _commandYComponents[2]._text = text;
        }

        /// <summary>
        /// When both prompt lines are shown, the sally label sits at index 5; otherwise it is at
        /// index 2.
        /// </summary>
        private void displaySally(GameTime gameTime)
        {
            string text = " Sallying forth!";
            if ( _humanAttackerAndDefender)
            {
                _commandYComponents[5]._text = text;
            }
            else
            {
                _commandYComponents[2]._text = text;
            }
        }

        /// <summary>
        /// Stores the prompt font and rebuilds the A prompt. The Start stage rebuilds both prompts
        /// with this font, so it has to be set before a battle's first Draw.
        /// </summary>
        internal void displayFont(SpriteFont font)
        {
            _displayFont = font;

            createCommandAComponents();
        }

        #region particle helper classes

        /// <summary>
        /// A one-shot sprite effect tied to an icon and its enemy. It moves by a fixed velocity on
        /// each Draw, can fade and carry text and particle emitters, and its Draw returns true once
        /// its frame budget is spent.
        /// </summary>
        class Arrow : IDisposable
        {

            /// <summary>
            /// Fixed starts on the icon's centre; RandomOffsetLocation starts anywhere within the
            /// icon's bounds and lasts 50 frames instead of 25.
            /// </summary>
            public enum PositionOffset
            {
                Fixed,
                RandomOffsetLocation
            };

            private Texture2D _icon;

            private Vector2 _position;

            private float _rotation;
            private Vector2 _targetPosition;
            private Vector2 _velocity;
            private Vector2 _origin;
            private int _frames;
            private Random _random;
            private string _text = string.Empty;
            private SpriteFont _font;
            private int _maxFrames;
            private bool _fade;

            public Vector2 Velocity
            {
                get
                {
                    return _velocity;
                }
                set
                {
                    // Setting the velocity re-aims the sprite along it; a zero velocity gives
                    // Atan2(0, 0) = 0, so still effects are drawn upright.
                    _velocity = value;
                    _rotation = (float)Math.Atan2(_velocity.Y, _velocity.X);
                }
            }

            public Vector2 Position
            {
                get
                {
                    return _position;
                }
            }

            private List<ParticleEmitter> _particleEmitter;

            #region Text

            public string Text
            {
                get
                {
                    return _text;
                }
                set
                {
                    _text = value;
                }
            }

            public SpriteFont Font
            {
                set
                {
                    _font = value;
                }
            }

            public bool Fade
            {
                get
                {
                    return _fade;
                }
                set
                {
                    _fade = value;
                }
            }

            #endregion

            /// <summary>
            /// pd.Enemy must be set, because the default velocity covers the distance to the enemy
            /// in 25 steps.
            /// </summary>
            public Arrow(PieceDisplay pd, Texture2D texture, PositionOffset po, Random random)
            {
                _position = pd.Position;
                _targetPosition = pd.Enemy.Position;
                _velocity = _targetPosition - _position;
                _velocity = Vector2.Divide(_velocity, 25);
                _rotation = (float)Math.Atan2(_velocity.Y, _velocity.X);

                _icon = texture;
                _origin = new Vector2(_icon.Width / 2, _icon.Height / 2);
                _random = random;
                _maxFrames = 25;
                _fade = false;

                if (po == PositionOffset.RandomOffsetLocation)
                {
                    // The offset lies between minus and plus half the icon size on each axis.
                    _position.X += (float)(pd.Icon.Width / 2 - _random.NextDouble() * pd.Icon.Width);
                    _position.Y += (float)(pd.Icon.Height / 2 - _random.NextDouble() * pd.Icon.Height);
                    _maxFrames = 50;
                }

                _particleEmitter = new List<ParticleEmitter>(3);

            }

            public void Dispose()
            {
                _icon = null;
                foreach ( ParticleEmitter p in _particleEmitter)
                {
                    p.Dispose();
                }
                _particleEmitter.Clear();
            }

            /// <summary>
            /// Moves first, then draws. With fading, alpha drops from 255 to 0 across the frames;
            /// for example, frame 25 of 50 gives 127. Returns true on the call that takes the count
            /// past _maxFrames, so a 25-frame arrow is drawn 26 times.
            /// </summary>
            internal bool Draw(GameTime gameTime, SpriteBatch spriteBatch)
            {

                _position += _velocity;

                Color color = Color.White;

                if (_fade)
                {
                    color.A = (byte)(255.0f * ((float)_maxFrames - _frames) / (float)_maxFrames);
                }

                spriteBatch.Draw(_icon, _position, null, color, _rotation, _origin, 1.0f, SpriteEffects.None, 0.0f);
                if (!string.IsNullOrEmpty(_text) )
                {
                    // The text's top-left corner is the sprite's top-left corner.
                    spriteBatch.DrawString(_font, _text, _position - _origin , Color.Silver);
                }
                foreach (ParticleEmitter pe in _particleEmitter)
                {
                    // Emitters follow the effect as it moves.
                    pe.ActorPosition = _position;
                    pe.Update(gameTime);
                    pe.Draw(spriteBatch, gameTime);
                }

                return ++_frames > _maxFrames;
            }

            internal void AddParticleEmitter(ParticleEmitter particleEmitter)
            {
                _particleEmitter.Add(particleEmitter);
            }
        }

        /// <summary>
        /// Helper class to make drawing the pieces easier
        /// </summary>
        class PieceDisplay : IDisposable
        {
            private Piece _piece;
            private Vector2 _position;
            private bool _defender;
            private float _rotation;
            private Vector2 _origin;
            private bool _insideFortification;
            private PieceDisplay _enemy;

            private int _health;
            private int _startingHealth;
            private Texture2D _icon;
            private Texture2D _blank;
            private Texture2D _healthBar;
            private Texture2D _skullIcon;

            public PieceDisplay(Piece p, bool defender, bool insideFort, Texture2D icon, Vector2 pos, Texture2D blank, Texture2D skull)
            {
                this._piece = p;
                _health = p.Health;
                _startingHealth = p.StartingHealth;
                _defender = defender;
                _insideFortification = insideFort;
                _rotation = 0;

                _icon = icon;
                _blank = blank;
                _origin = new Vector2(_icon.Width / 2, _icon.Height / 2);
                _position = pos;
                _healthBar = _blank;
                _skullIcon = skull;
            }

            public bool hasEnemy()
            {
                return _enemy != null;
            }

            public PieceDisplay Enemy
            {
                get
                {
                    return _enemy;
                }
                set
                {
                    _enemy = value;
                }
            }

            /// <summary>
            /// Battle health, starting from the piece's Health; the setter writes through to the
            /// piece, so damage persists after the battle.
            /// </summary>
            public int Health
            {
                get
                {
                    return _health;
                }
                set
                {
                    _health = value;
                    _piece.Health = value;
                }

            }

            public Piece Piece
            {
                get
                {
                    return _piece;
                }
            }

            public Vector2 Position
            {
                get
                {
                    return _position;
                }
                set
                {
                    _position = value;
                }

            }
            public Texture2D Icon
            {
                get
                {
                    return _icon;
                }

            }

            /// <summary>
            /// Draws a backing square tinted in the race colour, then the icon, then a skull once
            /// health is zero or less (with the backing and icon faded), then an 8-pixel bar above
            /// the icon. The bar's length is health divided by starting health, floored at 0, and
            /// its colour runs from red to green; 15 of 30 gives half width and the midway colour.
            /// </summary>
            internal void Draw(GameTime gameTime, SpriteBatch spriteBatch)
            {
                Color diceColor = _piece.Race.DiceColor;
                Color drainedColor = Color.White;

                bool drained = _health <= 0;
                if (drained)
                {
                    diceColor.A = 64;
                    drainedColor.A = 128;
                }

                spriteBatch.Draw(_blank, _position, null, diceColor, _rotation, _origin, 1.0f, SpriteEffects.None, 0.0f);
                spriteBatch.Draw(_icon, this._position, null, drainedColor, this._rotation, this._origin, 1.0f, SpriteEffects.None, 0.0f);
                if (drained)
                {
                    spriteBatch.Draw(_skullIcon, this._position, null, Color.White, this._rotation, this._origin, 1.0f, SpriteEffects.None, 0.0f);
                }
                float factor = Math.Max(0, _health / (float)_startingHealth);
                spriteBatch.Draw(_healthBar, new Rectangle((int)(_position.X - _origin.X), (int)(_position.Y - _origin.Y - 8), (int)(_icon.Width * factor), 8), Color.Lerp(Color.Red, Color.Green, factor));

            }

            public void Dispose()
            {
                _icon = null;
                _blank = null;
                _piece = null;
                _skullIcon = null;
            }
        }

        /// <summary>
        /// Links one roll's acting icon, its target and the two dice; it hangs on the acting die
        /// until resolveHitRolls reads it.
        /// </summary>
        class HitAndDamageRoll
        {
            public PieceDisplay _attacker;
            public PieceDisplay _defender;
            public Die _attackerDie;
            public Die _defenderDie;
        }
        /// <summary>
        /// Helper class to manage die for attack rounds
        /// </summary>
        class Die : IDisposable
        {
            public bool IsAttacker
            {
                get
                {
                    return _attacker;
                }
                set
                {
                    _attacker = value;
                }
            }

            /// <summary>
            /// Changing activity always drops the HitRoll. createDiceRoll therefore sets HitRoll
            /// after goToStartPosition, which sets the field directly and leaves the roll in place.
            /// </summary>
            public bool IsActive
            {
                get
                {
                    return _active;
                }
                set
                {
                    _active = value;
                    _hitRoll = null;
                }
            }
            public bool IsFinished
            {
                get
                {
                    return _finished;
                }
                set
                {
                    _finished = value;
                }
            }
            /// <summary>
            /// Set by the targeted goToStartPosition and not cleared by the row version.
            /// </summary>
            public bool IsDefinedPosition
            {
                get
                {
                    return _isDefinedPosition;
                }
                set
                {
                    _isDefinedPosition = value;
                }
            }

            public HitAndDamageRoll HitRoll
            {
                get
                {
                    return _hitRoll;
                }
                set
                {
                    _hitRoll = value;
                }

            }

            #region Texture and rectangle
            /// <summary>
            /// Centre of a 64-pixel face, used as the rotation origin.
            /// </summary>
            private Vector2 _origin = new Vector2(32, 32);
            private float _rotation;
            private float _rotationVelocity;
            private Vector2 _position = new Vector2();
            private Vector2 _velocity = new Vector2();
            private bool _active;
            private Texture2D _texture;
            private float _scale = 1.0f;
            #endregion

            /// <summary>
            /// Y of the paired piece; the die comes to rest 40 pixels below it.
            /// </summary>
            private float _targetY;
            private int _value;

            /// <summary>
            /// Face rectangles in a 3×2 sheet of 64-pixel squares, with faces 1–3 on the top row
            /// and 4–6 below; _value − 1 indexes them.
            /// </summary>
            private List<Rectangle> _rectangle;
            private Random _random;
            private bool _attacker;
            private int _bounces;
            private bool _finished;
            private bool _isDefinedPosition;
            private bool _moveToEndPositionRequired;
            private HitAndDamageRoll _hitRoll;

            /// <summary>
            /// A new die is inactive with value 0, so it must pass through a goToStartPosition
            /// before Draw indexes a face.
            /// </summary>
            public Die(Texture2D icon, Random r)
            {
                _texture = icon;
                _rectangle = new List<Rectangle>(6);
                for (int i = 0; i != 3; i++)
                {
                    _rectangle.Add(new Rectangle(i * 64, 0, 64, 64));
                }
                for (int i = 0; i != 3; i++)
                {
                    _rectangle.Add(new Rectangle(i * 64, 64, 64, 64));
                }
                _random = r;

            }

            /// <summary>
            /// Row placement for createDice: x is index × 74 × scale, to which Draw adds the
            /// anchor. The die starts at rest up to 128 pixels above the screen top, with a random
            /// face from 1 to 6, a random angle and a random spin.
            /// </summary>
            internal void goToStartPosition(int index, float scale)
            {
                _scale = scale;
                _position.X = index * 74 * _scale;
                _position.Y = (float)(0 - _random.NextDouble() * 128);
                _rotation = (float)(_random.NextDouble() * Math.PI * 2);
                _rotationVelocity = getNewRotationVelocity();
                _value = _random.Next(1, 7);
                _velocity = Vector2.Zero;
                _bounces = 0;
                _finished = false;
                _active = true;
                _moveToEndPositionRequired = false;
            }

            /// <summary>
            /// Positive because screen Y grows downward; the falling speed rises by one pixel per
            /// frame on each Draw.
            /// </summary>
            private const float _gravity = +1.0f;

            /// <summary>
            /// Draws at the current spot, then steps the fall; x adds the anchor's X, but y is
            /// absolute. The ground is anchor.Y, or _targetY + 40 for a paired die. Each time the
            /// die passes the ground it rerolls its face and rebounds at half speed with a new
            /// spin, settling once a rebound is under 2 per frame (for example 30 → 15 → 7.5 → 3.75
            /// → about 1.9). A finished die is pinned to the ground unrotated, and its face is what
            /// resolveHitRolls reads.
            /// </summary>
            internal void Draw(GameTime gameTime, SpriteBatch spriteBatch, Vector2 anchor , Color shade)
            {
                float bounceFactor = 0.5f;
                spriteBatch.Draw(_texture, new Vector2(_position.X + anchor.X, _position.Y), _rectangle[_value - 1], shade, _rotation, _origin, _scale, SpriteEffects.None, 0.0f);

                _velocity.Y += _gravity;

                _position.Y += _velocity.Y;
                _rotation += _rotationVelocity;
                if (_isDefinedPosition)
                {
                    anchor.Y = _targetY + 40;
                }
                if (_position.Y > anchor.Y && !_finished)
                {
                    _value = _random.Next(1, 7);


                    _velocity.Y = -_velocity.Y * bounceFactor;
                    _rotationVelocity = getNewRotationVelocity();
                    _bounces++;

                    if (Math.Abs( _velocity.Y) < 2.00f)
                    {
                        _finished = true;
                    }
                }
                if (_moveToEndPositionRequired)
                {
                    _finished = true;
                }
                if (_finished)
                {
                    _position.Y = anchor.Y;
                    _rotation = 0;
                }
            }

            /// <summary>
            /// A random spin between −π/8 and +π/8 radians per frame.
            /// </summary>
            private float getNewRotationVelocity()
            {
                return (float)(_random.NextDouble() * 0.5f - 0.25f) * (float)(Math.PI / 2.0);
            }

            public void Dispose()
            {
                _texture = null;
                _random = null;
            }

            internal int Value()
            {
                return _value;
            }

            /// <summary>
            /// Targeted placement for createDiceRoll: the die falls in the column of position.X
            /// onto position.Y + 40, and is marked as paired so drawDice gives it a zero anchor.
            /// </summary>
            internal void goToStartPosition(Vector2 position, float scale)
            {
                _scale = scale;
                _position.X = position.X;
                _position.Y = (float)(0 - _random.NextDouble() * 128);
                _targetY = position.Y;
                _rotation = (float)(_random.NextDouble() * Math.PI * 2);
                _rotationVelocity = getNewRotationVelocity();
                _value = _random.Next(1, 7);
                _velocity = Vector2.Zero;
                _bounces = 0;
                _finished = false;
                _active = true;
                _isDefinedPosition = true;
                _moveToEndPositionRequired = false;
            }

            /// <summary>
            /// The next Draw finishes the die and pins it to the ground.
            /// </summary>
            internal void goToEndPosition()
            {
                _moveToEndPositionRequired = true;
            }
        }
        /// <summary>
        /// Chooses whether createHitAnimation adds blood particles: shown for hits, hidden for
        /// misses.
        /// </summary>
        enum ShowParticles
        {
            Show,
            Hide
        }
        #endregion
    }
}
