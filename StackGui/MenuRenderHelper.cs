/*
 * Renders and drives one text menu for a GUI sequence, using a copy of the supplied menu settings.
 * The constructor keeps only the options visible under the current trial, sign-in, save-game and
 * global-variable state, and fills in the gamer tag. It stacks them upward so the block ends at
 * the bottom of the title-safe area. It also creates one particle emitter per visible option and
 * sizes a micro-help panel to the right of the widest line. Update reads the gamepad to move the
 * selection and to confirm with A or B. Draw paints the prompt, options, highlight, extra graphics
 * and micro help. The owner polls IsFinished, CurrentSelection and Flow.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using StackLog;
using StackGameSettings;

namespace StackGui
{
  /// <summary>
  /// Renders one frame of an IGuiSequnce
  /// </summary>
  internal class MenuRenderHelper : IDisposable
  {
    IGuiSequence _sequence;
    GraphicsDevice _device;
    SpriteFont _font;
    SpriteFont _bigTextFont;
    Texture2D _selectedHighlight;
    Rectangle _rectangle;
    Vector2 _menuPosition;
    Vector2 _bigTextPosition;
    /// <summary>
    /// Index into the filtered _settings.Option, not into the caller's list.
    /// </summary>
    int _currentSelection;

    Color _selectedColour = Color.Goldenrod;
    Color _disabledColour = Color.DarkOliveGreen;
    Color _unselectedColour = Color.Gray;
    Color _promptColour = Color.GhostWhite;
    /// <summary>
    /// Previous-frame gamepad state, used to detect a button release.
    /// </summary>
    GamePadState _previousState;
    /// <summary>
    /// Game time of the last repeat-limiter reset for highlight movement.
    /// </summary>
    TimeSpan _lastUpdateTime;
    MenuSettings _settings;
    PlayerIndex _player;
    bool _finished;
    MicroHelpControl _microHelp;
    List<Texture2D> _extraGraphicTexture;
    /// <summary>
    /// One emitter per filtered option, at the same index as _settings.Option.
    /// </summary>
    List<StackRen.ParticleEmitter> _particleEmitter;

    /// <summary>
    /// assume gui machine has scene as background, so this class will just render
    /// a menu of text around title safe
    /// </summary>
    /// <param name="graphics"></param>
    /// <param name="content"></param>
    /// <param name="settings"></param>
    /// <param name="mainfont"></param>
    public MenuRenderHelper(IGuiSequence sequence, GraphicsDevice graphics, ContentManager content, MenuSettings settings,
      SpriteFont mainfont, SpriteFont bigtextfont, PlayerIndex player)
    {
      _player = player;
      _sequence = sequence;
      _device = graphics;
      _rectangle = new Rectangle(0, 0, _device.Viewport.Width, _device.Viewport.Height);
      // Expects at least one option to survive filtering, because setMicrohelpText reads Option[0]
      // below.
      _particleEmitter = new List<StackRen.ParticleEmitter>(settings.Option.Count);

      _selectedHighlight = content.Load<Texture2D>("textures/menuhighlight");
      _settings = new MenuSettings();
      _settings.Prompt = settings.Prompt;
      _font = mainfont;
      _bigTextFont = bigtextfont;
      _currentSelection = 0;

      // filter for the signed in profile if settings say so
      {
        // Builds a fresh option list so the caller's settings stay unchanged. Gamer tag
        // substitution applies only to the copy.
        _settings.Option = new List<MenuSettings.MenuOption>(settings.Option.Count);
        SignedInGamer gamer = StorageManager.Instance().getSignedInGamer();
        settings.Option.ForEach(mo =>
        {
          MenuSettings.MenuOption visibleOption = new MenuSettings.MenuOption()
          {
            Text = mo.Text,
            Flow = mo.Flow,
            DisplayIfTrialMode = mo.DisplayIfTrialMode,
            BigText = mo.BigText,
            DisableIfNotSignedIn = mo.DisableIfNotSignedIn,
            DisplayIfSignedInSaveGame = mo.DisplayIfSignedInSaveGame,
            RespondToB = mo.RespondToB,
            DisableIfTrialMode = mo.DisableIfTrialMode,
            DisableIfNotIfSignedInSaveGame = mo.DisableIfNotIfSignedInSaveGame,
            DisplayTrueGlobalVariable = mo.DisplayTrueGlobalVariable,
            DisplayNotTrueGlobalVariable = mo.DisplayNotTrueGlobalVariable,
            HighlightMenuExtraGraphic = mo.HighlightMenuExtraGraphic
          };
          // Options flagged DisplayIfTrialMode show only in trial mode; all others start visible.
          // DisplayIfSignedInSaveGame then replaces that result outright with "is someone signed
          // in".
          bool display = !mo.DisplayIfTrialMode;
          if (display == false && mo.DisplayIfTrialMode == true && Guide.IsTrialMode)
          {
            display = true;
          }
          if (mo.DisplayIfSignedInSaveGame)
          {
            display = (gamer != null);
          }
          if (display && mo.DisplayIfNotSignedIn)
          {
            display = gamer == null;
          }
          // Global-variable checks only narrow visibility. Each one runs only while the option is
          // still visible.
          if (display && !string.IsNullOrEmpty(mo.DisplayTrueGlobalVariable))
          {
            display = StorageManager.Instance().globalVariable(mo.DisplayTrueGlobalVariable);
          }
          if (display && !string.IsNullOrEmpty(mo.DisplayNotTrueGlobalVariable))
          {
            display = !StorageManager.Instance().globalVariable(mo.DisplayNotTrueGlobalVariable);
          }
          if (display)
          {
            // Example: "Profile: %gamertag%" becomes "Profile: not signed in" when there is no
            // signed-in gamer.
            if (mo.Text.Contains("%gamertag%"))
            {
              if (gamer == null)
              {
                visibleOption.Text = mo.Text.Replace("%gamertag%", "not signed in");
              }
              else
              {
                visibleOption.Text = mo.Text.Replace("%gamertag%", gamer.Gamertag);
              }
            }
            _settings.Option.Add(visibleOption);
          }
        });
      }
      _settings.ExtraGraphic = settings.ExtraGraphic;
      // Textures load in the same order as ExtraGraphic, so index i matches in Draw.
      _extraGraphicTexture = new List<Texture2D>(_settings.ExtraGraphic.Count);
      _settings.ExtraGraphic.ForEach(meg =>
      {
        _extraGraphicTexture.Add(content.Load<Texture2D>(meg.Texture));
      });

      //calculate a position for the menu so it shows all text down to the bottom of the title safe area
      _menuPosition = new Vector2(_device.Viewport.TitleSafeArea.Left,
        _device.Viewport.TitleSafeArea.Bottom);

      int largestWidth = 0;
      for (int i = 0; i != _settings.Option.Count; i++)
      {
        Vector2 size = _font.MeasureString(_settings.Option[i].Text);
        // Each line's height is subtracted from the title-safe bottom. With three 30-pixel
        // options, a 30-pixel prompt and a bottom at 680, Y ends at 560, so the last line finishes
        // exactly at 680.
        _menuPosition.Y -= size.Y;
        if (size.X > largestWidth) largestWidth = (int)size.X;
        // The emitter area is sized to the line's text. Draw re-centres each emitter on its line
        // via ActorPosition.
        Rectangle emitterRect = new Rectangle(0, (int)_menuPosition.Y, (int)size.X, (int)size.Y);
        _particleEmitter.Add(
          new StackRen.ParticleEmitter("particleemitters/twinkle_particles", _menuPosition, Vector2.Zero, emitterRect));
      }
      if (!string.IsNullOrEmpty(_settings.Prompt))
      {
        Vector2 size = _font.MeasureString(_settings.Prompt);
        _menuPosition.Y -= size.Y;
        // The prompt counts toward both the height and the width, because Draw puts it above the
        // options.
        if (size.X > largestWidth) largestWidth = (int)size.X;
      }


      // locate the microhelp max width to fit everyting nicely
      _bigTextPosition = new Vector2(largestWidth + 32, _device.Viewport.TitleSafeArea.Top);

      // calculate our the micro help bounds
      _microHelp = new MicroHelpControl(graphics, content,
        new Rectangle(largestWidth, _device.Viewport.TitleSafeArea.Top,
        _device.Viewport.TitleSafeArea.Right - largestWidth, _device.Viewport.TitleSafeArea.Height));
      _microHelp.Font = bigtextfont;
      // Shows help for the initially selected first option, then fits the panel to that text.
      setMicrohelpText();
      _microHelp.autoResizeRectangle();

      // A default state has every button up, so the first frame cannot be read as a release.
      _previousState = new GamePadState();
    }

    bool buttonJustPressed(GamePadState gps, Buttons buttons)
    {
      // True on release: the button was down last frame and is up now.
      return gps.IsButtonUp(buttons) && _previousState.IsButtonDown(buttons);
    }

    void checkAndMoveSelectedLine(int step)
    {
      int newSel = _currentSelection + step;
      // Moves stop at both ends with no wrap-around. The highlight sound plays only when the
      // selection actually moves.
      if (newSel < 0 || newSel >= _settings.Option.Count)
      {
        return;
      }
      SoundManager.Instance().PlaySound("menu_highlight");
      _currentSelection = newSel;
      setMicrohelpText();
    }

    void setMicrohelpText()
    {
      // Starts with the option's own help text, then overrides it with the first matching reason
      // the option is disabled. The checks run in the same order as in Update and Draw.
      _microHelp.setText(null, _settings.Option[_currentSelection].BigText);
      if (_settings.Option[_currentSelection].DisableIfNotSignedIn && StorageManager.Instance().getSignedInGamer() == null)
      {
        _microHelp.setText(null, "This selection requires a signed in profile");
      }
      else 
        if (_settings.Option[_currentSelection].DisableIfTrialMode && Guide.IsTrialMode)
      {
        _microHelp.setText(null, "This option is not available in trial mode");
      }
      else
        if (_settings.Option[_currentSelection].DisableIfNotIfSignedInSaveGame
        && StorageManager.Instance().latestSignedInPlayerGame() == null)
      {
        _microHelp.setText(null, "There are no saved games available");
      }
    }

    public void Update(GameTime gameTime)
    {
      GamePadState currentState = GamePad.GetState(_player);


      // Movement is rate-limited. Once more than 0.2 s has passed, input is sampled and the timer
      // resets whether or not anything was pressed. At 60 fps, holding a direction moves roughly
      // once every 13 frames.
      TimeSpan sinceLastMove = gameTime.TotalGameTime - _lastUpdateTime;

      // move the highlight 
      if (sinceLastMove.TotalSeconds > 0.2)
      {
        // The D-pad takes priority. The left stick counts only beyond ±0.5, with up moving the
        // selection toward index 0.
        if (currentState.IsButtonDown(Buttons.DPadUp))
        {
          checkAndMoveSelectedLine(-1);
        }
        else
          if (currentState.IsButtonDown(Buttons.DPadDown))
        {
          checkAndMoveSelectedLine(+1);
        }
        else
        {
          if (currentState.ThumbSticks.Left.Y > 0.5f)
          {
            checkAndMoveSelectedLine(-1);
          }
          else
            if (currentState.ThumbSticks.Left.Y < -0.5f)
          {
            checkAndMoveSelectedLine(+1);
          }
        }
        _lastUpdateTime = gameTime.TotalGameTime;
      }

      // take action, but only if not disabled
      if (buttonJustPressed(currentState, Buttons.A))
      {
        // A confirms the current option unless one of the three disable conditions holds, in which
        // case nothing happens.
        _finished = true;
        if (_settings.Option[_currentSelection].DisableIfNotSignedIn && StorageManager.Instance().getSignedInGamer() == null)
        {
          _finished = false;
        }
        else
        if (_settings.Option[_currentSelection].DisableIfTrialMode && Guide.IsTrialMode)
        {
          _finished = false;
        }
        else
        if (_settings.Option[_currentSelection].DisableIfNotIfSignedInSaveGame
          && StorageManager.Instance().latestSignedInPlayerGame() == null)
        {
          _finished = false;
        }
      }
      // see if any menu items respond to B
      if (buttonJustPressed(currentState, Buttons.B))
      {
        // B chooses the first option marked RespondToB, without checking whether it is disabled.
        for (int i = 0; i != _settings.Option.Count; i++)
        {
          if (_settings.Option[i].RespondToB)
          {
            _finished = true;
            _currentSelection = i;
            break;
          }
        }
      }

      // Must run after both button checks so the next frame's release detection compares against
      // this frame.
      _previousState = currentState;
 
      if (_finished)
      {
        SoundManager.Instance().PlaySound("menu_select");
      }

      // update each particle
      _particleEmitter.ForEach(pe =>
      {
        pe.Update(gameTime);
      });
    }

    /// <summary>
    /// Let go of resources
    /// </summary>
    public void Dispose()
    {
      // Releases references and disposes the micro help. The textures came from the
      // ContentManager, which owns them.
      _font = null;
      _device = null;
      _selectedHighlight = null;
      _bigTextFont = null;
      _microHelp.Dispose();
    }

    /// <summary>
    /// Write text, highlight current selectio and set a bigger text message in a narrow
    /// bar
    /// </summary>
    /// <param name="gameTime"></param>
    /// <param name="spriteBatch"></param>
    internal void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
      // draw one line at a time, moving down by that height each time
      Vector2 menuPosition = _menuPosition;

      // The prompt sits at the top of the block laid out in the constructor, and the options
      // follow below it.
      if (!string.IsNullOrEmpty(_settings.Prompt))
      {
        spriteBatch.DrawString(_font, _settings.Prompt, menuPosition, _promptColour);
        Vector2 lineSize = _font.MeasureString(_settings.Prompt);
        menuPosition.Y += lineSize.Y;
      }

      int highlightExtraGraphic = -1;
      for (int i = 0; i != _settings.Option.Count; i++)
      {
        Vector2 lineSize = _font.MeasureString(_settings.Option[i].Text);
        // Same three disable conditions as Update. A disabled option is still drawn and can be
        // selected, but in the disabled colour.
        bool disabled =
          (_settings.Option[i].DisableIfNotSignedIn && StorageManager.Instance().getSignedInGamer() == null)
          || (_settings.Option[i].DisableIfTrialMode && Guide.IsTrialMode)
          || (_settings.Option[i].DisableIfNotIfSignedInSaveGame
          && StorageManager.Instance().latestSignedInPlayerGame() == null);

        if (_currentSelection == i)
        {
          Color hcol = disabled ? Color.DarkGray : Color.White;
          Color forecol = disabled ? _disabledColour : _selectedColour;
          // The highlight bar starts at x = 0 and spans the left margin plus the text width.
          spriteBatch.Draw(_selectedHighlight,
            new Rectangle(0, (int)menuPosition.Y, (int)(lineSize.X + menuPosition.X), (int)lineSize.Y), hcol);
          spriteBatch.DrawString(_font, _settings.Option[i].Text, menuPosition, forecol);
          highlightExtraGraphic = _settings.Option[i].HighlightMenuExtraGraphic;

          // position and draw any fluffy things associated with this line being selcted
          _particleEmitter[i].ActorPosition = menuPosition;
          // Only the selected line's emitter is drawn, placed at that line's position.
          _particleEmitter[i].Draw(spriteBatch, gameTime);
        }
        else
        {
          Color col = disabled ? _disabledColour : _unselectedColour;
          spriteBatch.DrawString(_font, _settings.Option[i].Text, menuPosition, col);
        }
        menuPosition.Y += lineSize.Y;
      }

      // now draw any of the highlight things required
      for (int i = 0; i != _settings.ExtraGraphic.Count; i++)
      {
        // Extra graphics use the same global-variable visibility rules as options, checked every
        // frame.
        bool display = true;
        if (display && !string.IsNullOrEmpty(_settings.ExtraGraphic[i].DisplayTrueGlobalVariable))
        {
          display = StorageManager.Instance().globalVariable(_settings.ExtraGraphic[i].DisplayTrueGlobalVariable);
        }
        if (display && !string.IsNullOrEmpty(_settings.ExtraGraphic[i].DisplayNotTrueGlobalVariable))
        {
          display = !StorageManager.Instance().globalVariable(_settings.ExtraGraphic[i].DisplayNotTrueGlobalVariable);
        }
        if (display)
        {
          // Location is in a 1024×1024 space scaled to the viewport, and the texture is centred on
          // it. For 1280×720, Location (512,512) and a 100×80 texture, the rectangle is
          // (590,320,100,80).
          Rectangle graphicArea = new Rectangle(
          (int)(-_extraGraphicTexture[i].Width / 2 + _rectangle.Width * _settings.ExtraGraphic[i].Location.X / 1024f),
          (int)(-_extraGraphicTexture[i].Height / 2 + _rectangle.Height * _settings.ExtraGraphic[i].Location.Y / 1024f),
          _extraGraphicTexture[i].Width,
          _extraGraphicTexture[i].Height);
          Color graphicColour = new Color(85, 45, 8);
          // The graphic linked to the selected option is tinted red and labelled. It pulses with
          // sin(time); all others use the fixed tint.
          if (highlightExtraGraphic == i)
          {
            float sin = (float)Math.Sin(gameTime.TotalGameTime.TotalSeconds);
            graphicColour = Color.Red;
            if (graphicColour.A < 64)
              graphicColour.A = 64;

            Vector2 labelSize = _font.MeasureString(_settings.ExtraGraphic[i].Label);
            // The label is centred under the graphic's unscaled bounds, so it stays still while
            // the graphic pulses.
            spriteBatch.DrawString(_font, _settings.ExtraGraphic[i].Label,
              new Vector2(graphicArea.Center.X - labelSize.X / 2.0f,
                graphicArea.Bottom), Color.White);

            // Inflate adds on both sides. For a 100-wide graphic, dx ranges from -12 to 12, so the
            // width swings between 76 and 124.
            graphicArea.Inflate((int)(sin * graphicArea.Width / 8.0f), (int)(sin * graphicArea.Height / 8.0f));
          }

          spriteBatch.Draw(_extraGraphicTexture[i],graphicArea, graphicColour);
        }
      }
      // Micro help is drawn last so it sits on top of the menu.
      _microHelp.Draw(gameTime, spriteBatch);
    }

    public MenuSettings.FlowControl Flow()
    {
      // The selected option's flow. After B it is the RespondToB option's flow.
      return _settings.Option[_currentSelection].Flow;
    }

    public int CurrentSelection
    {
      get { return _currentSelection; }
    }

    public bool IsFinished
    {
      get { return _finished; }
    }
  }
}
