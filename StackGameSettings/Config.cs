/*
 * Plain data classes that the XNA content pipeline fills from content files: cursor, hex, piece
 * and upgrade, voice-over script, particle emitter, campaign, menu, sequence and map settings.
 * Fields marked ContentSerializer(Optional = true) may be left out of the content, and then keep
 * their initializer or, without one, the type default, which is null for lists and dictionaries.
 * Public fields without the attribute must appear in the content even when they have an
 * initializer. MapSettings ties the others together through a jagged grid of HexSettings and a
 * list of Sides whose Actions are gated by a Condition. Many links are plain strings (Settings,
 * Upgrades, MenuSettings), and the code that reads them decides what they mean. The only logic is
 * getRenderColorFromColour, which turns a RaceColour into an XNA Color.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace StackGameSettings
{
    /// <summary>
    /// Pairs one texture with per-cursor animation data.
    /// </summary>
    public class CursorSettings
    {
        public string Texture;
        public enum CursorType { Default, Attack, Move, Deploy, 
            NoMove,
            NoAttack
        };
        /// <summary>
        /// This has no initializer and no Optional attribute, so every cursor file must supply the
        /// dictionary. Each value also carries its own Type, which the serializer does not check
        /// against the key.
        /// </summary>
        public Dictionary<CursorType,CursorAnimation> Cursor;
        public class CursorAnimation
        {
            public CursorType Type;
            /// <summary>
            /// Width and Height fall back to 32 and line falls back to 0 when the entry leaves them
            /// out.
            /// </summary>
            [ContentSerializer(Optional = true)]
            public int Width = 32;
            [ContentSerializer(Optional = true)]
            public int Height = 32;
            [ContentSerializer(Optional = true)]
            public int line = 0;
            public bool IsAnimated;
        }
    }
    /// <summary>
    /// One cell of a map grid: its terrain, an optional owning colour and the pieces that start
    /// there.
    /// </summary>
    public class HexSettings
    {
        public enum TerrainType { Grass, Sea, Mountain, Desert, Forest, Barrow };
        public TerrainType Terrain;
        /// <summary>
        /// NONE is the first member and so has the value 0, which makes an omitted Colour read as
        /// NONE.
        /// </summary>
        public enum RaceColour { NONE, Red, Blue, Green, Yellow, MAX };
        [ContentSerializer(Optional = true)]
        public RaceColour Colour;
        /// <summary>
        /// Each of the four playable colours has two shades: the base colour when dice is false and
        /// a lighter tint when it is true. For example, Blue with dice true returns LightBlue.
        /// NONE, MAX and any other value match no case, leave the switch and get White.
        /// </summary>
        public static Color getRenderColorFromColour(RaceColour c, bool dice)
        {
            switch (c)
            {
                case RaceColour.Red:
                    {
                        if (!dice) return Color.Red; else return Color.Tomato;
                    }
                case RaceColour.Blue:
                    {
                        if (!dice) return Color.Blue; else return Color.LightBlue;
                    }
                case RaceColour.Green:
                    {
                        if (!dice) return Color.Green; else return Color.LightGreen;
                    }
                case RaceColour.Yellow:
                    {
                        if (!dice) return Color.Yellow; else return Color.Khaki;
                    }
            }
            return Color.White;
        }
        [ContentSerializer(Optional = true)]
        public List<StartingPiece> Pieces = new List<StartingPiece>(10); //Instead of Race/Class strings
        public class StartingPiece
        {
            /// <summary>
            /// Settings has no Optional attribute, so every starting piece must name one. Upgrades
            /// defaults to an empty list.
            /// </summary>
            public string Settings;
            [ContentSerializer(Optional = true)]
            public List<string> Upgrades = new List<string>(10);
            [ContentSerializer(Optional = true)]
            public string SettlementName;// If have this, use actor for settlements
        }
    }
    /// <summary>
    /// Base statistics of one piece kind. Attack, Defense and Movement must always be given, while
    /// the other fields fall back to the defaults shown.
    /// </summary>
    public class PieceSettings
    {
        public string Name = string.Empty;
        [ContentSerializer(Optional = true)]
        public int Health = 100;
        public int Attack, Defense;
        [ContentSerializer(Optional = true)]
        public float DefenseMultiplier = 1.0f;
        public int Movement;
        [ContentSerializer(Optional = true)]
        public bool CanBeRecruited = false;
        [ContentSerializer(Optional = true)]
        public int RecruitmentCost = 1;
        [ContentSerializer(Optional = true)]
        public int AddsToRecruitment = 0;
        [ContentSerializer(Optional = true)]
        public int SubtractsFromRecruitment = 0;
        [ContentSerializer(Optional = true)]
        public int SubtractsFromRecruitmentInSettlement = 0;

        [ContentSerializer(Optional = true)]
        public int TurnsToBuild = 1;
        [ContentSerializer(Optional = true)]
        public int BaseRecruitsPerTurn = 2;

        /// <summary>
        /// With no initializer this stays null when omitted, and so do AvailableUpgrades and the
        /// Allies, Actions and ReinforcementsPiecesSettings lists further down. Code reading these
        /// must allow for null.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public Dictionary<HexSettings.RaceColour, List<string>> EnabledRecruitmentPieces;
        [ContentSerializer(Optional = true)]
        public string Icon = string.Empty;
        [ContentSerializer(Optional = true)]
        public string HiresIcon = string.Empty;
        [ContentSerializer(Optional = true)]
        public List<string> AvailableUpgrades;

        //Extras for a more complex rule set.
        [ContentSerializer(Optional = true)]
        public bool CanBeDestroyedInAttack = true;
        /// <summary>
        /// Body defaults to Infantry, and an omitted bonus table leaves an empty dictionary, so
        /// lookups need no null check.
        /// </summary>
        public enum BodyType { Cavalry, Infantry, Archer, Corpse, Ethereal };
        [ContentSerializer(Optional = true)]
        public BodyType Body = BodyType.Infantry;
        [ContentSerializer(Optional = true)]
        public Dictionary<BodyType, int> BonusAttackVsBodyType = new Dictionary<BodyType, int>(0) ;
        [ContentSerializer(Optional = true)]
        public string DeathSound = string.Empty;
        /// <summary>
        /// hasRangedWeapon and WeaponRange read as false and 0 when left out.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public bool hasRangedWeapon;
        [ContentSerializer(Optional = true)]
        public int WeaponRange;
    }
    /// <summary>
    /// Mirrors the piece statistics for an upgrade. Attack, Defense and Movement are required here
    /// as well.
    /// </summary>
    public class PieceUpgradeSettings
    {
        public string Name = string.Empty;
        public int Attack;
        public int Defense;
        public int Movement;
        [ContentSerializer(Optional = true)]
        public int AddsToRecruitment = 0;
        [ContentSerializer(Optional = true)]
        public int SubtractsFromRecruitment = 0;
        [ContentSerializer(Optional = true)]
        public int SubtractsFromRecruitmentInSettlement = 0;

        [ContentSerializer(Optional = true)]
        public float DefenseMultiplier = 1.0f;
        [ContentSerializer(Optional = true)]
        public int UpgradeCost = 1;

        [ContentSerializer(Optional = true)]
        public int TurnsToBuild = 1;
        /// <summary>
        /// This defaults to 0, unlike the 2 in PieceSettings, so an upgrade adds no recruits per
        /// turn unless its content says so.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public int BaseRecruitsPerTurn = 0;
        [ContentSerializer(Optional = true)]
        public Dictionary<HexSettings.RaceColour, List<string>> EnabledRecruitmentPieces;

        [ContentSerializer(Optional = true)]
        public string Icon = string.Empty;
        [ContentSerializer(Optional = true)]
        public string MapIcon = string.Empty;

        /// <summary>
        /// Stays null when omitted rather than becoming an empty list.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public List<String> PrerequisiteUpgrades;
        
    }
    /// <summary>
    /// Script entries are kept in list order, and that order is what a previous entry refers to
    /// when the AfterPreviousEntry trigger is used.
    /// </summary>
    public class VoiceOverSettings
    {
        public List<ScriptElement> Script;

        public class ScriptElement
        {
            public enum Trigger { AtStart, AfterPreviousEntry, SelectedCount, NotSelectedCount, SelectedNoMoves, 
                ReinforcementsAvailable, DeployingReinforcement, MapNotActive, Attacking };
            /// <summary>
            /// Condition, SoundToPlay, HighlightControl, InterceptButtons and DesiredButton carry
            /// no Optional attribute, so each script entry must give them.
            /// </summary>
            public Trigger Condition;
            public string SoundToPlay;
            public bool HighlightControl;

            public enum ControlElementToHighlight { BuildQueueControl, Map, EndTurn };
            /// <summary>
            /// Highlight defaults to BuildQueueControl, the first member, when left out.
            /// </summary>
            [ContentSerializer(Optional = true)]
            public ControlElementToHighlight Highlight;

            public bool InterceptButtons;
            public List<Buttons> DesiredButton;
            /// <summary>
            /// PassThroughButton stays null when omitted. PassOnCorrectButtons defaults to true and
            /// DisplayText to empty.
            /// </summary>
            [ContentSerializer(Optional = true)]
            public List<Buttons> PassThroughButton;
            [ContentSerializer(Optional = true)]
            public string DisplayText = string.Empty;
            [ContentSerializer(Optional = true)]
            public bool PassOnCorrectButtons = true;
        }
    }
    /// <summary>
    /// Only InitialBurst, CheckCollisions, RotationSpeed, VelocityToScrollVelocity and BlendMode
    /// are optional. Every other field must appear in the emitter content, even though it has an
    /// initializer.
    /// </summary>
    public class ParticleEmitterSettings
    {
        public string Texture;
        [ContentSerializer(Optional = true)]
        public int InitialBurst = 0;
        /// <summary>
        /// LifeTimeRandomness and the other ...Randomness fields default to 0, which leaves the
        /// base values unchanged.
        /// </summary>
        public TimeSpan LifeTime = TimeSpan.FromSeconds(1);
        public float LifeTimeRandomness = 0.0f;

        public float EmissionTime = 1;   //positive = time, negative = space, 0 = immediate
        public float EmissionTimeRandomness = 0.0f;//This only works with the +ve version.

        [ContentSerializer(Optional = true)]
        public bool CheckCollisions = false;

        public float StartScaleValue = 1.0f,StartScaleValueRandomness=0.0f;
        public float EndScaleValue = 1.0f,EndScaleValueRandomness=0.0f;

        public Color StartColor = Color.White;
        /// <summary>
        /// The end colour is white with zero alpha, while the start colour is opaque white.
        /// </summary>
        public Color EndColor = new Color( 1.0f,1.0f,1.0f,0.0f);

        public float StartingDirectionAngle = 0.0f,StartingDirectionAngleRandomness=0.0f;
        public float StartingDirectionSpeed = 0.0f,StartingDirectionSpeedRandomness=0.0f;
        public Vector2 Force = Vector2.Zero;
        [ContentSerializer(Optional = true)]
        public float RotationSpeed = 0.0f;

        [ContentSerializer(Optional = true)]
        public bool VelocityToScrollVelocity = false;
        /// <summary>
        /// BlendMode is free text that defaults to "Additive" when omitted.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public string BlendMode = "Additive";
    }

    /// <summary>
    /// An ordered list of maps together with the names of global variables to set true or false.
    /// WantsAutoSave reads as false when omitted.
    /// </summary>
    public class CampaignSettings
    {
        public List<MapDefinition> Maps; 
        public List<string> TrueGlobalVariables, FalseGlobalVariables;
        [ContentSerializer(Optional = true)]
        public bool WantsAutoSave;

        /// <summary>
        /// Settings is required, and VoiceOverScript defaults to empty when the map has no script.
        /// </summary>
        public class MapDefinition
        {
            public MenuSettings.FlowControl Flow;
            [ContentSerializer(Optional = true)]
            public string VoiceOverScript = string.Empty;
            public string Settings;
        }
    }

    public class MenuSettings
    {
        /// <summary>
        /// Members take values by position, so inserting one shifts the numeric value of every
        /// later member. The five Quickbattle map members sit between qb_start and qb_end, and
        /// TOTAL is last.
        /// </summary>
        public enum FlowControl
        {
            MainMenu,
            ExitGameMenu,ExitGameConfirmed,
            ContinueCampaign,CheckSignedInChooseCampaignMenu,ChooseCampaignMenu,
            TutorialCampaign, TutorialCampaignMoveAndAttack, TutorialCampaignBuildNewPieces, TutorialCampaignTestBed,
            MainCampaign, MainCampaignInvestigation, MainCampaignSwiftDefense, MainCampaignCrossTheBorder,
            MainCampaignInvasion, MainCampaignHolyWeapon, MainCampaignEscortTheAbbot, MainCampaignForestOfCadeby,
            MainCampaignBloodOfDeath,
            PurchaseGame,
            ChangeProfile, ChooseSavedGameMenu, HowToPlayMenu, OptionsMenu, ShowControllerMenu,
            ShowCreditsMenu,
            ChooseQuickbattleMenu, QuickbattleCampaign,
            qb_start, QuickbattleTinyMap, QuickbattleSmallMap, QuickbattleMediumMap, QuickbattleLargeMap,
            QuickbattleForestMap, QuickbattleMountainMap, qb_end, TOTAL
        };
        [ContentSerializer(Optional = true)]
        public string Prompt = string.Empty;
        /// <summary>
        /// Option is not optional, so a menu must list its options even though the list starts
        /// empty.
        /// </summary>
        public List<MenuOption> Option = new List<MenuOption>(4);
        public class MenuOption
        {
            public string Text;
            [ContentSerializer(Optional = true)]
            public string BigText = string.Empty;
            public FlowControl Flow;
            [ContentSerializer(Optional = true)]
            public bool RespondToB=false;
            [ContentSerializer(Optional = true)]
            public bool DisplayIfTrialMode;
            [ContentSerializer(Optional = true)]
            public bool DisplayIfSignedInSaveGame;
            [ContentSerializer(Optional = true)]
            public bool DisableIfNotSignedIn = false;

            [ContentSerializer(Optional = true)]
            public bool DisplayIfNotSignedIn;
            [ContentSerializer(Optional = true)]
            public bool DisableIfNotIfSignedInSaveGame = false;
            [ContentSerializer(Optional = true)]
            public bool DisableIfTrialMode = false;

            /// <summary>
            /// An empty string here and in DisplayNotTrueGlobalVariable means no variable was
            /// given.
            /// </summary>
            [ContentSerializer(Optional = true)]
            public string DisplayTrueGlobalVariable = string.Empty;
            [ContentSerializer(Optional = true)]
            public string DisplayNotTrueGlobalVariable = string.Empty;
            /// <summary>
            /// Defaults to -1 when omitted.
            /// </summary>
            [ContentSerializer(Optional = true)]
            public int HighlightMenuExtraGraphic = -1;
        }
        [ContentSerializer(Optional = true)]
        public List<MenuExtraGraphic> ExtraGraphic = new List<MenuExtraGraphic>(4);
        public class MenuExtraGraphic
        {
            public string Texture;
            public Vector2 Location;
            [ContentSerializer(Optional = true)]
            public string DisplayTrueGlobalVariable = string.Empty;
            [ContentSerializer(Optional = true)]
            public string DisplayNotTrueGlobalVariable = string.Empty;
            [ContentSerializer(Optional = true)]
            public string Label = string.Empty;
        }
    }

    /// <summary>
    /// ControlFont is the only required field; the rest default to false or an empty string.
    /// </summary>
    public class SequenceSettings
    {
        [ContentSerializer(Optional = true)]
        public bool DisplayMenu = false;
        [ContentSerializer(Optional = true)]
        public string MenuSettings = string.Empty;
        [ContentSerializer(Optional = true)]
        public string BackgroundTexture = string.Empty; /// This - and hence text - will scroll - along with many of the map features.
        [ContentSerializer(Optional = true)]
        public string LargeFont = string.Empty;
        public string ControlFont = string.Empty;
        [ContentSerializer(Optional = true)]
        public string SmallFont = string.Empty;
        // Don't all need to be present, it present in a later sequence, should build incrementally
    }

    /// <summary>
    /// Width, Height, Hexes, MaximumTurns, DisplayBriefingText and Sides must all appear in the map
    /// content.
    /// </summary>
    public class MapSettings
    {
        public int Width,Height;
        public HexSettings[][] Hexes;
        /// <summary>
        /// nPlayerTypes follows HUMAN and AI, so its value, 2, equals the number of real player
        /// types.
        /// </summary>
        public enum PlayerType { HUMAN, AI, nPlayerTypes};
        /// <summary>
        /// Null is 0, so an Action that leaves out NewStrategy reads as Null.
        /// </summary>
        public enum Strategy { Null, DoNothing, TakeOverEmptyHexes, AggressiveKillArmies, BuildMassiveStacks, BeClever, RandomMoves, MoveToTown };
        public enum WinCondition { NoEnemy, NoEnemyHexes, MostHexes, StillAlive, AllAtSettlement, AllyWin, AllStartersAtSettlement };
        /// <summary>
        /// An action pairs a Condition with the ActionType to apply. Only the fields that suit that
        /// type need to be filled.
        /// </summary>
        public class Action
        {
            [ContentSerializer(Optional = true)]
            public string Name;
            public enum ActionType { SetStrategy, SetVariables, EnableAction, AddReinforcements, DisplayUserMessage, 
                SuicideAllAllyPieces, SignalAllyWin, SignalEnemyWin, CreateSpecialBarrowHex, SignalWin };
            public Condition Condition;
            public ActionType ActionToApply;
            [ContentSerializer(Optional = true)]
            public Strategy NewStrategy;
            /// <summary>
            /// DisabledAtStart defaults to false, so actions start enabled unless told otherwise.
            /// </summary>
            [ContentSerializer(Optional = true)]
            public bool DisabledAtStart = false; // Applicable to all Conditions.
            [ContentSerializer(Optional = true)]
            public List<string> ReinforcementsPiecesSettings;
            [ContentSerializer(Optional = true)]
            public string SetVariableTrue = string.Empty,SetVariableFalse=string.Empty;
            [ContentSerializer(Optional = true)]
            public MessageToUser WithMessage;
            public class MessageToUser
            {
                public string Text = string.Empty;
                public string Sound = string.Empty;
            }
        };
        /// <summary>
        /// A generic check: CheckType picks which of IntValue, StringValue or XValue and YValue
        /// matter. Omitted values are 0 or empty.
        /// </summary>
        public class Condition
        {
            public enum Check { TurnCount, HasWon, HexOwned, DetectTheEnemy, NoActorWithName, ActorWithNameAtSettlement };
            public Check CheckType;
            [ContentSerializer(Optional = true)]
            public int IntValue;
            [ContentSerializer(Optional = true)]
            public string StringValue = string.Empty;
            [ContentSerializer(Optional = true)]
            public int XValue, YValue;
        };
        /// <summary>
        /// Colour, Player, StartingPiecesSettings, WinCondition and Strategy are required.
        /// StartingGold defaults to 0.
        /// </summary>
        public class Side
        {
            public HexSettings.RaceColour Colour;
            public PlayerType Player;
            [ContentSerializer(Optional = true)]
            public int StartingGold = 0;
            public List<string> StartingPiecesSettings;
            [ContentSerializer(Optional = true)]
            public List<HexSettings.RaceColour> Allies;
            public WinCondition WinCondition;
            public Strategy Strategy;
            [ContentSerializer(Optional = true)]
            public List<Action> Actions;
        };
        /// <summary>
        /// -1 is only the initializer; since the field is not optional, the map content must still
        /// give MaximumTurns.
        /// </summary>
        public int MaximumTurns = -1;
        [ContentSerializer(Optional = true)]
        public string BriefingText = string.Empty;
        public bool DisplayBriefingText;

        public List<Side> Sides;

    }
}
