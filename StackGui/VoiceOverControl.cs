/*
 * Walks a voice-over script loaded from VoiceOverSettings, one ScriptElement per stage, starting
 * at the stage given to the constructor. Starting a stage stops the previous stage's sound and
 * plays the new one, and Draw spins a highlight over the named control while the stage asks for
 * one. ProcessGamePadState is fed every input frame: it waits until it is this race's turn, may
 * hold input back until one of the stage's desired buttons is used, and then waits for the next
 * stage's trigger condition before starting it. Music is muted while the object lives and is
 * restored to its previous volume in Dispose.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StackLog;
using Microsoft.Xna.Framework.Content;
using StackGameSettings;

namespace StackGui
{
    class VoiceOverControl : IDisposable
    {
        #region private member variables -- state
        private MicroHelpControl _microhelp;

        private bool _active;

        private Race _race;
        
        private Vector2 _position;

        private Texture2D _highlight;
        private SpriteFont _font;

        private MapRenderer _mapRenderer;
        IGuiControl _cameFrom;

        VoiceOverSettings _settings;

        /// <summary>
        /// Index into _settings.Script of the current stage. It can run past the end, and every
        /// lookup checks it against Script.Count first.
        /// </summary>
        int _stage;

        private GamePadState _current;
        private GamePadState _previous;
        
        /// <summary>
        /// Cleared whenever a stage starts, and set once it is this race's turn after the first
        /// turn, so a new stage never acts on input before then.
        /// </summary>
        private bool _controlsInitialised;
        /// <summary>
        /// Set when a desired button advances _stage. While it is set, the new stage's trigger
        /// condition is polled each frame instead of buttons being handled.
        /// </summary>
        private bool _startRequired;

        public int Stage { get { return _stage; } }

        #endregion

        #region animation members

        private Vector2 _origin;
        /// <summary>
        /// Advanced in Draw, so the highlight spins at a rate tied to how often Draw is called.
        /// </summary>
        private float _rotation;

        private float _startingMusicVolume;
        #endregion

        public VoiceOverControl(GraphicsDevice graphics, ContentManager content, Race race, string scriptSettings, MapRenderer mapRenderer, int startingStage)
        {
            _race = race;
           
            _settings = content.Load<VoiceOverSettings>(scriptSettings);

            _mapRenderer = mapRenderer;

            _stage = startingStage;

            // The current music volume is saved before muting, so that Dispose can restore it.
            _startingMusicVolume = SoundManager.Instance().MusicVolume();

            SoundManager.Instance().MusicVolume(0);
            setupCoordinates(graphics, content);
        }

        private void setupCoordinates(GraphicsDevice graphics, ContentManager content)
        {
            _highlight = content.Load<Texture2D>("textures/controls/voiceoverhighlight");
            // Rotating about the texture's centre keeps the spinning highlight centred on the
            // control.
            _origin = new Vector2(_highlight.Width / 2, _highlight.Height / 2);

            startNewStage();
        }

        private void startNewStage()
        {
            // Past the end of the script no sound changes, but the flags below are still reset.
            if (_stage < _settings.Script.Count)
            {
                // Stop previous sound,s if any
                if (_stage > 0)
                {
                    // Stops the sound of the stage just left; this also runs when the constructor
                    // starts at a stage above zero.
                    if (! String.IsNullOrEmpty(_settings.Script[_stage - 1].SoundToPlay))
                    {
                        SoundManager.Instance().StopSound(_settings.Script[_stage - 1].SoundToPlay);
                    }
                }
                if (! String.IsNullOrEmpty(_settings.Script[_stage].SoundToPlay))
                {
                    SoundManager.Instance().PlaySound(_settings.Script[_stage].SoundToPlay);
                }
            }

            // Need to wait until main control is initialised
            _controlsInitialised = false;
            // Clearing _startRequired ends the wait that checkForDesiredButton began.
            _startRequired = false;
        }

        #region control members
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // Only a valid stage with HighlightControl set draws anything; a Map highlight or any
            // unlisted value returns without drawing.
            if (_stage < _settings.Script.Count && _settings.Script[_stage].HighlightControl)
            {
                Rectangle controlRect;

                // Yikes, just a single highlight for now
                switch (_settings.Script[_stage].Highlight)
                {
                    default:
                    case VoiceOverSettings.ScriptElement.ControlElementToHighlight.Map:
                        return;
                    case VoiceOverSettings.ScriptElement.ControlElementToHighlight.BuildQueueControl:
                        controlRect = _mapRenderer.ControlRectangle;
                        break;
                }
                // The highlight is scaled to twice the control's size. For example, a 300-pixel
                // control and a 256-pixel texture give 600/256 = 2.34.
                Vector2 scale = new Vector2(2f * controlRect.Width / _highlight.Width, 2f * controlRect.Height / _highlight.Height);
                // The scaled texture is drawn about its centre at the control's centre, so it
                // extends half a control beyond each edge.
                Vector2 controlPos = new Vector2(controlRect.Center.X, controlRect.Center.Y);

                spriteBatch.Draw( _highlight, controlPos, null, Color.White, _rotation, _origin, scale, SpriteEffects.None, 0);
                // At 0.01 radians per call, 60 draws a second turn the highlight about 0.6 radians
                // a second.
                _rotation += 0.01f;
            }
        }

        /// <summary>
        /// Returns false only when the stage intercepts buttons and neither a desired nor a
        /// pass-through button was used this frame. Every other case returns true, including every
        /// frame before the controls are initialised and every frame while a stage start is
        /// pending.
        /// </summary>
        public bool ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            // The flag is taken before the turn check below, so the frame on which initialisation
            // happens still returns true.
            bool furtherNotificationRequired = (!_controlsInitialised);  // Always need to wait until main controls in initiailsed before we can do anything

            _current = current;
            _previous = previous;

            // Initialisation waits until it is this race's turn and at least one turn has passed.
            if (_race.Map.WhosTurn == _race && _race.Map.TurnCount > 0)
            {
                _controlsInitialised = true;
            }

            // The condition check may start the stage, which clears both _startRequired and
            // _controlsInitialised, so the second test below sees the updated state.
            if (_startRequired)
            {
                checkForStageStartCondition();
            }

            if (_startRequired)
            {
                // Need to wait for condition
                furtherNotificationRequired = true;
            }

            if (!furtherNotificationRequired)
            {
                if (_stage >= _settings.Script.Count)
                {
                    // We have run out of stages, and so will just ignore further keys
                    furtherNotificationRequired = true;
                }
                else
                {
                    if (_settings.Script[_stage].InterceptButtons)
                    {
                        furtherNotificationRequired = checkForDesiredButton();
                        // The pass-through check runs after a desired button may already have
                        // moved _stage on, so it then reads the next stage's list.
                        furtherNotificationRequired  |= checkForPassThroughButton();
                    }
                    else
                    {
                        // Pass all through
                        furtherNotificationRequired = true;
                    }
                }
            }

            return furtherNotificationRequired;
        }

        /// <summary>
        /// Stops at the first match: it moves to the next stage and marks a start as pending,
        /// leaving the actual start to checkForStageStartCondition on later frames.
        /// </summary>
        private bool checkForDesiredButton()
        {
            bool furtherNotificationRequired = false;

            foreach (Buttons b in _settings.Script[_stage].DesiredButton)
            {
                bool stickMoved = false;
                // A stick entry counts as used whenever the stick is off centre at all, on every
                // frame it is held, not only when it starts moving.
                if (b == Buttons.LeftStick)
                {
                    if (_current.ThumbSticks.Left.LengthSquared() > 0)
                    {
                        stickMoved = true;
                    }
                }
                if (b == Buttons.RightStick)
                {
                    if (_current.ThumbSticks.Right.LengthSquared() > 0)
                    {
                        stickMoved = true;
                    }
                }

                if (buttonJustPressed(b) || stickMoved )
                {
                    furtherNotificationRequired = true;
                    _stage++;
                    _startRequired = true;
                    break;
                }
            }
            return furtherNotificationRequired;
        }
        private bool checkForPassThroughButton()
        {
            bool furtherNotificationRequired = false;

            // Are there pass through buttons for the current stage?
            if (_stage < _settings.Script.Count && _settings.Script[_stage].PassThroughButton != null)
            {
                foreach (Buttons b in _settings.Script[_stage].PassThroughButton)
                {
                    bool stickMoved = false;
                    if (b == Buttons.LeftStick)
                    {
                        if (_current.ThumbSticks.Left.LengthSquared() > 0)
                        {
                            stickMoved = true;
                        }
                    }
                    if (b == Buttons.RightStick)
                    {
                        if (_current.ThumbSticks.Right.LengthSquared() > 0)
                        {
                            stickMoved = true;
                        }
                    }

                    if (buttonJustPressed(b) || stickMoved )
                    {
                        furtherNotificationRequired = true;
                        break;
                    }
                }
            }
            return furtherNotificationRequired;
        }

        private void checkForStageStartCondition()
        {
            if (_stage >= _settings.Script.Count)
            {
                return;
            }
            // AtStart and AfterPreviousEntry start at once. The other triggers start only when the
            // map or race reaches the named state, and an unhandled trigger leaves the start
            // pending.
            switch (_settings.Script[_stage].Condition)
            {
                default:
                    {
                        break;
                    }
                case VoiceOverSettings.ScriptElement.Trigger.AtStart:
                    {
                        startNewStage();
                        break;
                    }
                case VoiceOverSettings.ScriptElement.Trigger.AfterPreviousEntry:
                    {
                        startNewStage();
                        break;
                    }
                case VoiceOverSettings.ScriptElement.Trigger.SelectedCount:
                    {
                        // Only a selection whose first piece belongs to this race counts.
                        if (_mapRenderer.Selected != null && _mapRenderer.Selected.Count > 0)
                        {
                            if (_mapRenderer.Selected[0].Race == _race)
                            {
                                startNewStage();
                            }
                        }
                        break;
                    }
                case VoiceOverSettings.ScriptElement.Trigger.SelectedNoMoves:
                    {
                        if (_mapRenderer.Selected != null && _mapRenderer.Selected.Count > 0)
                        {
                            if (_mapRenderer.Selected[0].Race == _race)
                            {
                                if (!_mapRenderer.Selected[0].IsAbleToMove())
                                {
                                    startNewStage();
                                }
                            }
                        }
                        break;
                    }
                case VoiceOverSettings.ScriptElement.Trigger.NotSelectedCount:
                    {
                        // A null selection does not count as empty.
                        if (_mapRenderer.Selected != null)
                        {
                            if (_mapRenderer.Selected.Count == 0)
                            {
                                startNewStage();
                            }
                        }
                        break;
                    }
                case VoiceOverSettings.ScriptElement.Trigger.ReinforcementsAvailable:
                    {
                        // Starts once this race's build queue control is active.
                        if (_mapRenderer.buildingQueueControl(_race).IsActive())
                        {
                            startNewStage();
                        }
                        break;
                    }
                case VoiceOverSettings.ScriptElement.Trigger.DeployingReinforcement:
                    {
                        if (_mapRenderer.GetMode() == MapRenderer.Mode.SelectPiece)
                        {
                            startNewStage();
                        }
                        break;
                    }
                case VoiceOverSettings.ScriptElement.Trigger.MapNotActive:
                    {
                        if (!_mapRenderer.IsActive())
                        {
                            startNewStage();
                        }
                        break;
                    }
                case VoiceOverSettings.ScriptElement.Trigger.Attacking:
                    {
                        if (_race.isAttacking)
                        {
                            startNewStage();
                        }
                        break;
                    }
            }
        }

        private bool buttonJustPressed(Buttons buttons)
        {
            // True on the frame the button goes up after being down on the previous frame, so a
            // held button does not repeat.
            return _current.IsButtonUp(buttons) && _previous.IsButtonDown(buttons);
        }

        private bool _enabled = true;
        public bool IsEnabled() {
            return _enabled;
        }
        public void Enable(bool newValue)
        {
            _enabled = newValue;
        }
        public void ProcessClick(GameTime gameTime, Vector2 position)
        {
            throw new NotImplementedException();
        }
        public Vector2 Position
        {
            set { _position = value; }
            get { return _position; }
        }
        public void Dispose()
        {
            // Puts back the music volume saved by the constructor.
            SoundManager.Instance().MusicVolume(_startingMusicVolume);
        }
        public bool IsActive()
        {
            // Always false; Activate only records the calling control.
            return false;
        }
        public void Activate(IGuiControl cameFrom)
        {
            _cameFrom = cameFrom;

        }
        // The control to display micro help in
        public MicroHelpControl MicroHelp
        {
            set
            {
                _microhelp = value;
            }
            get
            {
                return _microhelp;
            }
        }


        /// <summary>
        /// Set this control's microHelp text
        /// </summary>
        public void setText(GameTime gameTime, string text)
        {
            _microhelp.setText(gameTime, text);
        }


        ///<summary>
        /// Button! YIKES!
        /// </summary>
        public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
        {
            throw new NotImplementedException();        }

        /// <summary>
        /// The font to use for the menu items of this control
        /// </summary>
        public SpriteFont Font
        {
            get
            {
                return _font;
            }
            set
            {
                _font = value;
            }
        }
        #endregion
    }
}
