using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StackLog;
using System;

namespace StackGui
{
    /// <summary>
    /// This class is used by the main ingame control 
    /// to display and furtle with AI turning
    /// </summary>
    class AITurnReporter : IGuiControl
    {
        public bool IsEnabled()
        {
            return false;
        }

        public void Enable(bool newValue)
        {
        }

        public bool IsActive()
        {
            return _active;
        }

        public void Activate(IGuiControl cameFrom)
        {
            _active = true;
            _cameFrom = cameFrom;
            // Each activation resets the loop counter that measures how long the computer has gone
            // without attacking.
            setText(null, "Thinking...");
            _loops = 0;
        }

        /// <summary>
        /// Look at the keys.
        /// 
        /// If the time has reached when I should do something and
        /// I haven't done anything yet I will update the race
        /// and possibly cause some animation to take place
        /// </summary>
        public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            // Have we started?
            if (_firstUpdateTime == 0.0)
            {
                _firstUpdateTime = gameTime.TotalGameTime.TotalSeconds;
                _nextUpdateTime = _firstUpdateTime + 0.01f;
            }
            else
            {
                if (gameTime.TotalGameTime.TotalSeconds > _nextUpdateTime)
                {
                    setText(null, "Thinking...      " + _loops);

                    _nextUpdateTime = gameTime.TotalGameTime.TotalSeconds + 0.01f;
                    // A true result from the race update means the game is over, so control is
                    // given back.
                    if (_race.Update(gameTime))
                    {
                        // End of game
                        return null;
                    }

                    if (_race.isAttacking)
                    {
                        // Currently attaching, furtle with the attack so the
                        // animation takes place
                        _mapRenderer.SetMode(MapRenderer.Mode.ProcessAttackPiece, null, null);
                        // While the computer attacks, the map renderer is driven in attack mode so
                        // the attack animation plays.
                        _mapRenderer.ProcessAttackAnimationGamePadState(gameTime, current, previous);
                    }
                    else
                    {
                        _loops++;

                        // Idle steps are capped at five per piece; for example, 3 pieces end the
                        // turn after the 16th non-attacking step. Attack steps do not count toward
                        // this limit.
                        if (_loops > (_race.Piece.Count * 5))
                        {
                            // Can't find anything to do, end our turn
                            return null;
                        }
                    }
                }
            }
            return this;
        }

        public void ProcessClick(GameTime gameTime, Vector2 position)
        {
            throw new NotImplementedException();
        }

        public Vector2 Position
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
        }


        bool _active;
        IGuiControl _cameFrom;
        MicroHelpControl _microHelp;

        Race _race;

        double _firstUpdateTime;
        double _nextUpdateTime;

        int _loops;

        MapRenderer _mapRenderer;
		public AITurnReporter(GraphicsDevice graphics, ContentManager content, Race race, MapRenderer mapRenderer)
        {            
            _race = race;
            _mapRenderer = mapRenderer;
        }

        // The control to display micro help in
        public MicroHelpControl MicroHelp
        {
            set
            {
                _microHelp = value;
            }
            get
            {
                return _microHelp;
            }
        }


        /// <summary>
        /// Set this control's microHelp text
        /// </summary>
        public void setText(GameTime gameTime, string text)
        {
            _microHelp.setText(gameTime, text);
        }

        ///<summary>
        /// Button! YIKES!
        /// </summary>
        public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }

        public SpriteFont Font
        {
            get { return null; }
            set {}
        }


    }
}
