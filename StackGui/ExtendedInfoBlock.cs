/*
 * Holds a snapshot of one piece's rules text and renders it as lines of text. One of four setters
 * fills it from a live piece, a piece upgrade, a build queue entry or a queued upgrade. Each
 * setter overwrites every stat field, so the block shows whichever was set last. Draw does nothing
 * until some setter has run. After that it writes lines top-down, one line height apart, and skips
 * any stat that is zero, null or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace StackGui
{
    /// <summary>
    /// Contains a rules block for a Piece drawable by Draw();
    /// </summary>
    public class ExtendedInfoBlock
    {
        private String _name;
        private Texture2D _icon;
        private int _attack, _defense;
        float _defenseMultiplier;
        private int _movement;
        private int _cost, _upkeep, _upkeepSettlement, _addsToRecruitment;
        private int _turnsToBuild;
        private List<String> _allowsUpgrades, _allowsRecruitment;
        private int _health;
        /// <summary>
        /// Stays false until a setter runs; Draw returns at once while it is false.
        /// </summary>
        private bool _defined;
        private int _weaponRange;
        /// <summary>
        /// Holds the settings object's dictionary by reference, so Draw lists whatever that
        /// dictionary contains when it runs.
        /// </summary>
        private Dictionary<StackGameSettings.PieceSettings.BodyType, int> BonusAttackVsBodyType;

        public ExtendedInfoBlock()
        {

        }

        /// <summary>
        /// Combat stats and health come from the piece itself, while cost, upkeep, build time and
        /// weapon range come from its settings. Upgrades are cleared so no "Allows upgrades" list
        /// is shown for a plain piece.
        /// </summary>
        public void Piece(StackLog.Piece p)
        {
            _name = p.Name();
            _attack = p.Attack();
            _defense = p.Defense();
            _defenseMultiplier = p.DefenseMultiplier();
            _movement = p.Movement();
            _cost = p.Settings.RecruitmentCost;
            _upkeep = p.Settings.SubtractsFromRecruitment;
            _upkeepSettlement = p.Settings.SubtractsFromRecruitmentInSettlement;
            _addsToRecruitment = p.addsToGold();
            _turnsToBuild = p.Settings.TurnsToBuild;
            _allowsUpgrades = null;
            _allowsRecruitment = new List<string>(p.racialAbleToRecruit().Count);
            foreach (StackGameSettings.PieceSettings s in p.racialAbleToRecruit())
            {
                _allowsRecruitment.Add(s.Name);
            }
            _health = p.Health;
            _defined = true;
            _weaponRange = p.Settings.WeaponRange;
            BonusAttackVsBodyType = p.Settings.BonusAttackVsBodyType;
        }

        /// <summary>
        /// All values come from the upgrade's settings, and the cost shown is UpgradeCost. Health
        /// and weapon range are zeroed and the bonus table is cleared, so Draw leaves those lines
        /// out.
        /// </summary>
        public void PieceUpgrade(StackLog.PieceUpgrade p)
        {
            _name = p.Settings.Name;
            _attack = p.Settings.Attack;
            _defense = p.Settings.Defense;
            _defenseMultiplier = p.Settings.DefenseMultiplier;
            _movement = p.Settings.Movement;
            _cost = p.Settings.UpgradeCost;
            _upkeep = p.Settings.SubtractsFromRecruitment;
            _upkeepSettlement = p.Settings.SubtractsFromRecruitmentInSettlement;
            _addsToRecruitment = p.Settings.AddsToRecruitment;
            _turnsToBuild = p.Settings.TurnsToBuild;
            // The owning piece is asked which upgrades follow this one; their names go under
            // "Allows upgrades", and with none found the list stays null.
            List<StackLog.PieceUpgrade> laterUpgrades = p.Piece.downstreamUpgrades(p);
            _allowsUpgrades = null;
            if (laterUpgrades.Count > 0)
            {
                _allowsUpgrades = new List<string>(laterUpgrades.Count);
                foreach (StackLog.PieceUpgrade s in laterUpgrades)
                {
                    _allowsUpgrades.Add(s.Settings.Name);
                }
            }
            _allowsRecruitment = null;
            // A null recruit list leaves _allowsRecruitment null, which Draw treats the same as an
            // empty list.
            if (p.racialAbleToRecruit() != null) 
            {
                _allowsRecruitment = new List<string>(p.racialAbleToRecruit().Count);
                foreach (StackGameSettings.PieceSettings s in p.racialAbleToRecruit())
                {
                    _allowsRecruitment.Add(s.Name);
                }
            }
            _health = 0;
            _defined = true;
            _weaponRange = 0;
            BonusAttackVsBodyType = null;
        }

        /// <summary>
        /// Reads everything from the queued piece's settings; unlike PieceUpgrade, the cost here is
        /// RecruitmentCost.
        /// </summary>
        public void BuildQueueEntry(StackLog.Piece.BuildQueueEntry p)
        {
            _name = p.settings.Name;
            _attack = p.settings.Attack;
            _defense = p.settings.Defense;
            _defenseMultiplier = p.settings.DefenseMultiplier;
            _movement = p.settings.Movement;
            _cost = p.settings.RecruitmentCost;
            _upkeep = p.settings.SubtractsFromRecruitment;
            _upkeepSettlement = p.settings.SubtractsFromRecruitmentInSettlement;
            _addsToRecruitment = p.settings.AddsToRecruitment;
            _turnsToBuild = p.settings.TurnsToBuild;
            _allowsUpgrades = null; 
            _allowsRecruitment = null; 
            if (p.settings.EnabledRecruitmentPieces != null)
            {
                _allowsRecruitment = new List<string>(p.settings.EnabledRecruitmentPieces.Count);
            }
            _health = p.settings.Health;
            _defined = true;
            _weaponRange = p.settings.WeaponRange;
            BonusAttackVsBodyType = p.settings.BonusAttackVsBodyType;
        }

        /// <summary>
        /// Delegates so that a queued upgrade shows exactly the same block as the upgrade itself.
        /// </summary>
        public void BuildQueueUpgradeEntry(StackLog.Piece.BuildQueueUpgradeEntry p)
        {
            this.PieceUpgrade(p.Upgrade);
        }


        /// <summary>
        /// draws rules according to what pieces are currently enabled or selected for recruitment
        /// </summary>
        public void Draw(Vector2 position, GameTime gameTime, SpriteBatch spriteBatch, SpriteFont font)
        {
            if (!_defined)
            {
                return;
            }
            // Measuring a capital plus a descender gives one full line height; every drawn line
            // advances position.Y by this amount.
            Vector2 textSize = font.MeasureString("Wj");
            spriteBatch.DrawString(font, _name, position, Color.DarkGray);
            position.Y += textSize.Y;
            // No cost line appears when cost is zero. Upkeep figures appear only when upkeep is
            // positive: cost 50 with upkeep 0 draws just "Cost:50".
            if (_cost > 0)
            {
                if (_upkeep > 0)
                {
                    spriteBatch.DrawString(font, 
                        String.Format("Cost:{0} Upkeep:{1} Upkeep in settlement:{2}", _cost, _upkeep, _upkeepSettlement),
                        position, Color.DarkGray);
                    position.Y += textSize.Y;
                }
                else
                {
                    spriteBatch.DrawString(font, 
                        String.Format("Cost:{0}", _cost),
                        position, Color.DarkGray);
                    position.Y += textSize.Y;
                }
            }
            if (_health > 0)
            {
                spriteBatch.DrawString(font, 
                    String.Format("Health:{0}", _health),
                    position, Color.DarkGray);
                position.Y += textSize.Y;
            }
            // Defense, movement and the body-type bonuses are shown only when attack is positive.
            // A piece with attack 0 and defense 5 therefore shows no defense line at all.
            if (_attack > 0)
            {

                String attDef = String.Format("Attack bonus:{0}  Defense bonus:{1} Movement:{2}", _attack, _defense,_movement);
                // The weapon range is appended only when it is positive, replacing the shorter
                // string built above.
                if (_weaponRange > 0)
                {
                    attDef = String.Format("Attack bonus:{0}  Defense bonus:{1} Movement:{2} Weapon Range:{3}", _attack, _defense, _movement, _weaponRange);
                }                
                spriteBatch.DrawString(font, attDef,
                    position, Color.DarkGray);
                position.Y += textSize.Y;

                if (BonusAttackVsBodyType != null)
                {
                    // Draws one indented line per table entry, in the dictionary's enumeration
                    // order, with the key written as its enum name.
                    foreach (KeyValuePair<StackGameSettings.PieceSettings.BodyType, int> kvp in BonusAttackVsBodyType)
                    {
                        attDef = String.Format("  Bonus vs {0} : {1}",  kvp.Key, kvp.Value);
                        spriteBatch.DrawString(font, attDef,
                            position, Color.DarkGray);
                        position.Y += textSize.Y;
                    }
                }
            }
            // Only multipliers above 1 are listed, so a value of 1.0 or less is not shown.
            if (_defenseMultiplier > 1)
            {
                spriteBatch.DrawString(font, 
                    String.Format("Defensive multiplier: {0}", _defenseMultiplier),
                    position, Color.DarkGray);
                position.Y += textSize.Y;
            }
            if (_addsToRecruitment > 0)
            {
                spriteBatch.DrawString(font,
                    String.Format("Adds to income: {0}", _addsToRecruitment),
                    position, Color.DarkGray);
                position.Y += textSize.Y;
            }
            if (_turnsToBuild > 0)
            {
                spriteBatch.DrawString(font, 
                    String.Format("Turns to build: {0}", _turnsToBuild),
                    position, Color.DarkGray);
                position.Y += textSize.Y;
            }
            // A null or empty list draws nothing, not even the header line.
            if (_allowsUpgrades != null && _allowsUpgrades.Count > 0)
            {
                spriteBatch.DrawString(font, 
                    "Allows upgrades:",
                    position, Color.DarkGray);
                position.Y += textSize.Y;
                foreach (String s in _allowsUpgrades)
                {
                    spriteBatch.DrawString(font, 
                        String.Format("  {0}", s),
                        position, Color.DarkGray);
                    position.Y += textSize.Y;
                }

            }
            if (_allowsRecruitment != null && _allowsRecruitment.Count > 0)
            {
                spriteBatch.DrawString(font,
                    "Allows recruitment of:",
                    position, Color.DarkGray);
                position.Y += textSize.Y;
                foreach (String s in _allowsRecruitment)
                {
                    spriteBatch.DrawString(font, 
                        String.Format("  {0}", s),
                        position, Color.DarkGray);
                    position.Y += textSize.Y;
                }
            }
            // The icon goes directly below the last text line drawn.
            if (_icon != null)
            {
                spriteBatch.Draw(_icon, position, null, Color.White);
            }
        }
    }
}
