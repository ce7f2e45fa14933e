/*
 * Runs one match on a campaign map, loaded either from a save or from a menu flow. It builds an
 * ordered list of GUI controls for each race, sharing one map renderer, message box and micro-help
 * box. Each frame it draws the list of the race whose turn it is and sends gamepad input to the
 * single active control. startSequence must run before Draw or Update because it creates
 * everything they use. endTurn passes control between races, and once a winner exists the summary
 * stays up until a button release lets Next choose the following sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using StackGameSettings;
using StackLog;

namespace StackGui
{
    public class IngameSequence : IGuiSequence, IDisposable
    {
        private SequenceSettings _settings;
        private Texture2D _background;

        private bool _hasStarted;
        private bool _finished;
        /// <summary>
        /// Set only while finished, by a button release in Update; HasFinished needs both this and
        /// _finished.
        /// </summary>
        private bool _finishedDisplayOfWinner;
        private GuiSequencer _sequencer;

        private Rectangle _rectangle;

        /// <summary>
        /// Set by terminateWithLoadGame; once non-null, HasFinished returns true and Next builds
        /// the successor from it.
        /// </summary>
        private SaveGameData _desiredSaveGame;

        private Campaign _campaign;

        private MapRenderer _mapRenderer;

        private MessageDisplayControl _messageDisplayControl;
        private GameSummaryControl _gameSummaryControl;

        private MenuSettings.FlowControl _flow; // flow to map from campaign or skirmish

        private GamePadState _previousState;
        private Cursor _cursor;
        /// <summary>
        /// Per-race control lists, drawn in list order by Draw. The renderer, message display and
        /// micro-help are the same instances in every list.
        /// </summary>
        private Dictionary<Race, List<IGuiControl>> _raceControls;

        private Vector2 _mapPosition = Vector2.Zero;
        private float _mapScale = 1;

        /// <summary>
        /// Receives gamepad input; its ProcessGamePadState returns the next active control, and
        /// null makes Update end the turn.
        /// </summary>
        private IGuiControl _activeControl = null;
        private Dictionary<Race, BuildingQueueControl> _humanBuildQueue;

        private VoiceOverControl _voiceOverControl;
        /// <summary>
        /// For each AI race, an AITurnReporter that endTurn activates when that race's turn begins.
        /// </summary>
        private Dictionary<Race, IGuiControl> _aiBuildQueue;
        private MicroHelpControl _microHelp;
        private SpriteFont _controlFont;
        private SpriteFont _smallFont;
        private SpriteFont _largeFont;
        /// <summary>
        /// Game time in seconds after which B may dismiss the summary; Update rewrites it every
        /// unfinished frame, so it ends up two seconds after the frame that found a winner.
        /// </summary>
        private double _finishDisplayOfWinnerTime;

        private int _raceGoldOnSetText;
        /// <summary>
        /// Non-null only through the save-loading constructor; startSequence then takes the
        /// campaign, flow and voice-over stage from it.
        /// </summary>
        private SaveGameData _saveGameData;

        /// <summary>
        /// Per-colour player type and AI difficulty, applied to the map's races once the map has
        /// been chosen.
        /// </summary>
        private List<QBRaceOptions> _qbRaceOptions;

        public IngameSequence(MenuSettings.FlowControl flow, Campaign campaign)
        {
            this._flow = flow;
            this._campaign = campaign;
            this._saveGameData = null;
            this._qbRaceOptions = null;
        }

        // load a saved game
        public IngameSequence(SaveGameData sgd)
        {
            // _flow and _campaign are not set here; loadSavedGameCampaign fills both from the save
            // during startSequence.
            this._saveGameData = sgd;
            this._qbRaceOptions = null;
        }

        /// <summary>
        /// Quick-battle start: the options are applied in startSequence after setMapOnFlow picks
        /// the map, because they change that map's races.
        /// </summary>
        public IngameSequence(MenuSettings.FlowControl flow, Campaign campaign, List<QBRaceOptions> qbOptions)
        {
            this._flow = flow;
            this._campaign = campaign;
            this._saveGameData = null;
            this._qbRaceOptions = qbOptions;
        }

        /// <summary>
        /// The order of steps matters: the campaign and map must exist before any control is built.
        /// buildCommonControls creates the renderer and per-race lists that the other build methods
        /// append to. buildMicroHelp runs after them so every listed control gets the micro-help
        /// box.
        /// </summary>
        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            this._hasStarted = true;
            this._finished = false;
            this._sequencer = sequencer;

            this._settings = content.Load<SequenceSettings>("sequence/IngameSequence");
            this._background = content.Load<Texture2D>(this._settings.BackgroundTexture);
            this._controlFont = content.Load<SpriteFont>(this._settings.ControlFont);
            this._smallFont = content.Load<SpriteFont>(this._settings.SmallFont);
            // On a viewport narrower than 1920 px, for example 1280, the controls use the small
            // font.
            if (graphics.Viewport.Width < 1920)
            {
                _controlFont = _smallFont;
            }
            this._largeFont = content.Load<SpriteFont>(this._settings.LargeFont);

            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);

            _previousState = new GamePadState();
            _cursor = new Cursor(content, new Vector2(_rectangle.Center.X, _rectangle.Center.Y));

            string voiceOver = String.Empty;

            if (_saveGameData != null)
            {
                voiceOver = loadSavedGameCampaign(content);
            }
            else
            {
                voiceOver = setCampaignMapOnFlow(content);
                // Options apply only to new maps, not to loaded saves.
                if (_qbRaceOptions != null)
                {
                    applyQBRaceOptions();
                }
            }
            buildCommonControls(graphics, content);
            buildHumanControls(graphics, content);
            buildAIControls(graphics, content);

            buildMicroHelp(graphics, content);

            // New games start the voice-over at stage 0; loaded games resume the saved stage.
            int stageToShowWhenLoaded = 0;
            if (_saveGameData != null)
            {
                stageToShowWhenLoaded = _saveGameData.VoiceOverStage;
                // Needs _humanBuildQueue and _microHelp, so it follows the build calls. A new game
                // leaves _activeControl null, so the first Update calls endTurn to start the first
                // turn.
                setControlsPostLoadGame();
            }

            // The voice-over control exists only for non-empty text; Draw, Update, Dispose and
            // currentVoiceOverStage all allow for it being null.
            if (!string.IsNullOrEmpty(voiceOver))
            {
                _voiceOverControl = new VoiceOverControl(graphics, content, _campaign.CurrentMap.HumanRace(), voiceOver, _mapRenderer, stageToShowWhenLoaded);
            }
        }

        private string loadSavedGameCampaign(ContentManager content)
        {
            // Both _campaign and _flow come back as out parameters, and the voice-over text is
            // then taken for the restored flow.
            Campaign.loadSavedGameCampaign(content, this._saveGameData, out this._campaign, out this._flow);

            string voiceOver = _campaign.voiceOverForFlow(this._flow);

            return voiceOver;
        }

        /// <summary>
        /// Resumes the saved turn without calling NextPlayersTurn. It expects the saved race to be
        /// human, since a race missing from _humanBuildQueue makes the lookup throw
        /// KeyNotFoundException.
        /// </summary>
        private void setControlsPostLoadGame()
        {
            _raceGoldOnSetText = _campaign.CurrentMap.WhosTurn.Gold;
            _microHelp.setTextLineTwo(null, String.Format("Press Right Shoulder (RB) to end turn. Turn number {0}", _campaign.CurrentMap.TurnCount));

            _activeControl = _humanBuildQueue[_campaign.CurrentMap.WhosTurn];
            _activeControl.Activate(null);
        }


        private string setCampaignMapOnFlow(ContentManager content)
        {
            string voiceOver = _campaign.setMapOnFlow(this._flow, content);

            return voiceOver;
        }

        /// <summary>
        /// Each race takes the first option whose colour matches. Races without a matching option
        /// keep their settings, and later options with a duplicate colour are ignored.
        /// </summary>
        private void applyQBRaceOptions()
        {
            foreach (Race race in _campaign.CurrentMap.Race)
            {
                foreach (QBRaceOptions qbOption in _qbRaceOptions)
                {
                    if (qbOption.Colour == race.Colour)
                    {
                        race.applyQBOptions(qbOption.playerType, qbOption.aiDifficulty);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Every list starts with the renderer at index 0 and the message display at index 1;
        /// buildMicroHelp relies on this when it inserts at index 2.
        /// </summary>
        private void buildCommonControls(GraphicsDevice graphics, ContentManager content)
        {
            this._raceControls = new Dictionary<Race, List<IGuiControl>>(_campaign.CurrentMap.Race.Count);
            this._aiBuildQueue = new Dictionary<Race, IGuiControl>(_campaign.CurrentMap.Race.Count);
            this._mapRenderer = new MapRenderer(this._campaign.CurrentMap, content);
            _mapRenderer.Font = this._controlFont;
            // Needs _mapRenderer, so it follows its construction.
            determineMapScaleAndPosition(graphics);
            List<IGuiControl> controlList;

            this._messageDisplayControl = new MessageDisplayControl(graphics, content);
            this._messageDisplayControl.Font = this._controlFont;
            // Starts disabled; Update activates it whenever the map has a queued user message.
            this._messageDisplayControl.Enable(false);
            this._messageDisplayControl.Icons = this._mapRenderer.Icons;

            foreach (Race r in _campaign.CurrentMap.Race)
            {
                controlList = new List<IGuiControl>(10);
                controlList.Add(this._mapRenderer);
                controlList.Add(this._messageDisplayControl);
                _raceControls.Add(r, controlList);
            }
        }

        /// <summary>
        /// Only AI races get a reporter here; races of any other player type get no entry in either
        /// build-queue dictionary.
        /// </summary>
        private void buildAIControls(GraphicsDevice graphics, ContentManager content)
        {
            List<IGuiControl> controlList;

            foreach (Race r in _campaign.CurrentMap.Race)
            {
                if (r.PlayerType == MapSettings.PlayerType.AI)
                {
                    _aiBuildQueue[r] = new AITurnReporter(graphics, content, r, this._mapRenderer);
                    _aiBuildQueue[r].Font = this._controlFont;

                    controlList = _raceControls[r];
                    controlList.Add(_aiBuildQueue[r]);
                }
            }
        }

        /// <summary>
        /// For each human race, the list ends up as renderer, message display, building queue,
        /// in-game menu, gold, summary, settlement and army, before micro-help is inserted. The
        /// settlement, army and queue controls are also registered with the renderer by race.
        /// </summary>
        private void buildHumanControls(GraphicsDevice graphics, ContentManager content)
        {
            this._humanBuildQueue = new Dictionary<Race, BuildingQueueControl>(_campaign.CurrentMap.Race.Count);
            foreach (Race r in _campaign.CurrentMap.Race)
            {
                if (r.PlayerType == MapSettings.PlayerType.HUMAN)
                {
                    BuildingQueueControl buildingQueueControl = new BuildingQueueControl(graphics, content, r, _mapRenderer);
                    buildingQueueControl.Font = this._smallFont;
                    buildingQueueControl.Icons = _mapRenderer.Icons;

                    this._humanBuildQueue.Add(r, buildingQueueControl);

                    IngameMenuControl ingameMenuControl = new IngameMenuControl(graphics, content, r, this);
                    ingameMenuControl.Font = this._controlFont;
                    ingameMenuControl.Icons = _mapRenderer.Icons;
                    ingameMenuControl.Enable(false);
                    buildingQueueControl.IngameMenuControl = ingameMenuControl;
                    List<IGuiControl> controlList = this._raceControls[r];
                    controlList.Add(buildingQueueControl);
                    controlList.Add(ingameMenuControl);

                    RaceGoldControl raceGoldControl = new RaceGoldControl(graphics, content, r);
                    raceGoldControl.Font = this._controlFont;
                    controlList.Add(raceGoldControl);

                    SettlementControl settlementControl = new SettlementControl(graphics, content, r, this._mapRenderer);
                    settlementControl.Font = this._controlFont;
                    settlementControl.Enable(false);
                    ArmyDisplayControl armyDisplayControl = new ArmyDisplayControl(graphics, content, r, this._mapRenderer);
                    armyDisplayControl.Font = this._controlFont;
                    armyDisplayControl.Enable(false);
                    _mapRenderer.settlementControl(r, settlementControl);
                    _mapRenderer.armyDisplayControl(r, armyDisplayControl);
                    _mapRenderer.buildingQueueControl(r, buildingQueueControl);
                    // A new summary is built per human race and overwrites the field, so the field
                    // keeps the one built for the last human race in map order. Earlier ones stay
                    // only in their own race's list.
                    this._gameSummaryControl = new GameSummaryControl(graphics, content, this._campaign);
                    this._gameSummaryControl.Icons = this._mapRenderer.Icons;
                    this._gameSummaryControl.Font = this._controlFont;
                    this._gameSummaryControl.Enable(false);
                    controlList.Add(this._gameSummaryControl);
                    controlList.Add(settlementControl);
                    controlList.Add(armyDisplayControl);
                }
            }
        }

        private void buildMicroHelp(GraphicsDevice graphics, ContentManager content)
        {
            int micro_help_top;

            // setup microhelp box and positions
            Rectangle tsa = graphics.Viewport.TitleSafeArea;
            // The box begins 128 px above the bottom of the title-safe area and reaches the
            // viewport bottom. For example, with tsa.Bottom 1026 on a 1080-high viewport, top is
            // 898 and height is 182.
            micro_help_top = tsa.Bottom - 128;
            _microHelp = new MicroHelpControl(graphics, content, new Rectangle(graphics.Viewport.TitleSafeArea.Left, micro_help_top,
                graphics.Viewport.Width, graphics.Viewport.Height - micro_help_top));
            _microHelp.Font = this._controlFont;
            foreach (KeyValuePair<Race, List<IGuiControl>> kvp in _raceControls)
            {
                foreach (IGuiControl gc in kvp.Value)
                {
                    gc.MicroHelp = _microHelp;
                }
                // Human lists get micro-help at index 2, after the renderer and message display
                // and before the building queue. AI lists append it after their reporter.
                if (kvp.Key.PlayerType == MapSettings.PlayerType.HUMAN)
                {
                    kvp.Value.Insert(2, _microHelp);
                }
                else
                {
                    kvp.Value.Add(_microHelp);
                }
            }
        }

        /// <summary>
        /// The map area is the title-safe area minus a 300 px left column and a 128 px bottom
        /// strip. For example, tsa (0,0,1920,1080) becomes (300,0,1620,952).
        /// </summary>
        private void determineMapScaleAndPosition(GraphicsDevice graphics)
        {
            Rectangle tsa_modified = graphics.Viewport.TitleSafeArea;
            tsa_modified.X = tsa_modified.X + 300;
            tsa_modified.Height = tsa_modified.Height - 128;
            tsa_modified.Width = tsa_modified.Width - 300;

            // x is saved before scaleRequired, which takes the rectangle by ref and may change it.
            int position_x = tsa_modified.X;
            _mapScale = this._mapRenderer.scaleRequired(ref tsa_modified);
            Rectangle tsa_four_lines = graphics.Viewport.TitleSafeArea;
            // Attack animations use the full title-safe width with 196 px removed from the bottom.
            tsa_four_lines.Height = tsa_four_lines.Height - 196;

            this._mapRenderer.SetAttackAnimationRectangle(tsa_four_lines);

            this._mapPosition.X = position_x;
            this._mapPosition.Y = graphics.Viewport.TitleSafeArea.Y;
            this._mapRenderer.setDestinationRectangles(this._mapPosition, _mapScale);
            this._mapRenderer.setInitialXandYandScale();
        }

        /// <summary>
        /// Draws the background first, then the enabled controls of the race whose turn it is, then
        /// the voice-over. Once finished it draws the summary again at the end, after the race's
        /// list.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(this._background, _rectangle, Color.White);
            Race race = _campaign.CurrentMap.WhosTurn;
            foreach (IGuiControl gc in _raceControls[race])
            {
                if (gc.IsEnabled()) gc.Draw(gameTime, spriteBatch);
            }
            if (_voiceOverControl != null) _voiceOverControl.Draw(gameTime, spriteBatch);
            if (this._finished)
            {
                this._gameSummaryControl.Draw(gameTime, spriteBatch);
            }
        }

        /// <summary>
        /// Input goes to one place per frame, in priority order. After a win, only the dismiss
        /// check runs. Otherwise a queued message takes the input, and failing that the voice-over
        /// and then the active control. _previousState is stored last, so a press is seen as down
        /// on the previous frame and up on this one.
        /// </summary>
        public bool Update(GameTime gameTime)
        {
            GamePadState current = GamePad.GetState(_sequencer.Player());
            if (! this._finished) {
                // Only one message is popped at a time; the next waits until the box is no longer
                // active.
                if (_campaign.CurrentMap.hasUserMessage() && !this._messageDisplayControl.IsActive())
                {
                    this._messageDisplayControl.addDesiredUserMessage(_campaign.CurrentMap.popDesiredUserMessage());
                    this._messageDisplayControl.Activate(null);
                }
                if (this._messageDisplayControl.IsActive())
                {
                    this._messageDisplayControl.ProcessGamePadState(gameTime, current, _previousState);
                }
                else
                {
                    bool normalProcessing = true;
                    // A false return from the voice-over keeps this frame's input from the active
                    // control.
                    if (_voiceOverControl != null) normalProcessing = _voiceOverControl.ProcessGamePadState(gameTime, current, _previousState);
                    if (_activeControl != null)
                    {
                        if (normalProcessing) _activeControl = _activeControl.ProcessGamePadState(gameTime, current, _previousState);

                        // When the map's human race sets wantsToQuit, its turn ends right after
                        // its input is handled.
                        if (_campaign.CurrentMap.HumanRace().wantsToQuit)
                        {
                            this.endTurn();
                        }
                    }
                    else
                    {
                        // A null control means no turn has begun yet, as on a new game's first
                        // frame, or the control handed back its turn.
                        this.endTurn();
                    }

                    this._finished = _campaign.CurrentMap.HasWinner;

                    this._finishDisplayOfWinnerTime = gameTime.TotalGameTime.TotalSeconds + 2.0;

                    if (this._finished)
                    {
                        this._gameSummaryControl.Activate(null);
                    }
                }
            }
            else
            {
                // Releasing A dismisses the summary at once; releasing B works only once two
                // seconds have passed.
                _finishedDisplayOfWinner = (current.IsButtonUp(Buttons.A) && _previousState.IsButtonDown(Buttons.A)) ||
                    (current.IsButtonUp(Buttons.B) && _previousState.IsButtonDown(Buttons.B) && gameTime.TotalGameTime.TotalSeconds > this._finishDisplayOfWinnerTime);
            }
            _previousState = current;
            // Returns false on every path.
            return false;
        }

        /// <summary>
        /// Advances the map's turn, then activates the control for the new race: the building queue
        /// for humans, the reporter for AI. Any other player type leaves _activeControl unchanged.
        /// Human turns also refresh the gold value and the RB prompt, while AI turns show only the
        /// turn count.
        /// </summary>
        private void endTurn()
        {
            _campaign.CurrentMap.NextPlayersTurn();
            switch (_campaign.CurrentMap.WhosTurn.PlayerType)
            {
                default:
                    break;
                case MapSettings.PlayerType.HUMAN:
                    _raceGoldOnSetText = _campaign.CurrentMap.WhosTurn.Gold;
                    _microHelp.setTextLineTwo(null, String.Format("Press Right Shoulder (RB) to end turn. Turn number {0}", _campaign.CurrentMap.TurnCount));
                    _activeControl = _humanBuildQueue[_campaign.CurrentMap.WhosTurn];
                    _activeControl.Activate(null);
                    break;
                case MapSettings.PlayerType.AI:
                    _microHelp.setTextLineTwo(null, String.Format("Turn number {0}", _campaign.CurrentMap.TurnCount));
                    _activeControl = _aiBuildQueue[_campaign.CurrentMap.WhosTurn];
                    _aiBuildQueue[_campaign.CurrentMap.WhosTurn].Activate(null);
                    break;
            }
        }

        public bool HasStarted()
        {
            return this._hasStarted;
        }

        /// <summary>
        /// Of the controls, only the voice-over is disposed; the others are just dropped with
        /// _raceControls.
        /// </summary>
        public void Dispose()
        {
            _background = null;
            _raceControls = null;
            if (_voiceOverControl != null) _voiceOverControl.Dispose();
            _voiceOverControl = null;
        }

        public bool HasFinished()
        {
            // True when the win summary has been dismissed, or at once when a save load has been
            // requested.
            return (this._finished && this._finishedDisplayOfWinner) || (this._desiredSaveGame != null);
        }

        /// <summary>
        /// A requested save wins first: InMenus leads to the campaign chooser, otherwise a fresh
        /// IngameSequence loads it. A flow from qb_start to qb_end inclusive returns to
        /// quick-battle options. A map with a winner goes on to the campaign map chooser with the
        /// same flow and campaign. Anything else goes to the main menu.
        /// </summary>
        public IGuiSequence Next()
        {
            if (this._desiredSaveGame != null)
            {
                if (this._desiredSaveGame.InMenus)
                {
                    return new ChooseCampaignMapSequence(this._desiredSaveGame);
                }
                else
                {
                    return new IngameSequence(this._desiredSaveGame);
                }
            }
            else if (_flow >= MenuSettings.FlowControl.qb_start && _flow <= MenuSettings.FlowControl.qb_end)
            {
                return new QuickbattleOptionsSequence();
            }
            else if (_campaign.CurrentMap.HasWinner)
            {
                return new ChooseCampaignMapSequence(_flow, _campaign);
            }
            else
            {
                return new MainMenuSequence();
            }
        }

        internal void terminateWithLoadGame(SaveGameData saveGameData)
        {
            // Setting a save ends the sequence at the next HasFinished check, even mid-turn.
            this._desiredSaveGame = saveGameData;
        }

        /// <summary>
        /// Returns 0 when there is no voice-over.
        /// </summary>
        internal int currentVoiceOverStage()
        {
            int result = 0;
            if (_voiceOverControl != null) result = _voiceOverControl.Stage;
            return result;
        }
    }
}
