/*
 * Holds one game's board and turn state. It loads map, piece and upgrade settings through the
 * content manager, then builds the sides, a column-by-row grid of hexes linked to their
 * neighbours, and the pieces, either from the map settings for a new game or from save data for a
 * resumed one. Both constructors run commonCtor first, because every later step looks up piece and
 * upgrade settings by content path in the dictionaries it fills. In both constructors all sides
 * are created before any piece, since each piece receives recruitment lists built over the full
 * side list. During play, NextPlayersTurn rotates the active side and checks for a win, while the
 * remaining members answer queries about hexes, sides and neighbourhoods, keep a queue of user
 * messages and write the state into save data.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using StackGameSettings;
using Pathfind;
using System.Linq;
using Microsoft.Xna.Framework;

namespace StackLog
{
    public class Map
    {     
        /// <summary>
        /// Loaded map settings. Width, Height, the per-hex settings and the side list all read from
        /// it, so it must be set before any grid or side building.
        /// </summary>
        private MapSettings _settings = null;
        /// <summary>
        /// Grid indexed [x][y], where x is the column. It is built once at Width by Height and
        /// never resized.
        /// </summary>
        private Hex[][] _hex;
        /// <summary>
        /// Sides in settings order. _whosTurn indexes this list, and the order also decides which
        /// race HumanRace, AIRace and convertColourToRace return when several match.
        /// </summary>
        private List<Race> _race = null;
        /// <summary>
        /// Index into _race of the side now playing. It wraps to 0 after the last side.
        /// </summary>
        private int _whosTurn = 0;
        /// <summary>
        /// Completed rounds. It rises by one each time _whosTurn wraps, not on every single turn.
        /// </summary>
        private int _turnCount = 0;
        /// <summary>
        /// Single generator, shared through the Random property and used for the barrow pick.
        /// </summary>
        private readonly Random _random = new Random();
        /// <summary>
        /// Null until checkForWin records a side; HasWinner tests exactly this.
        /// </summary>
        private Race _winner = null;
        /// <summary>
        /// Keyed by content path, such as "pieces/levy". Save data is matched against the settings'
        /// Name instead, so both the path and the Name must identify a piece.
        /// </summary>
        private Dictionary<string, PieceSettings> _pieceSetting = null;
        private Dictionary<string, PieceUpgradeSettings> _pieceUpgradeSetting = null;
        /// <summary>
        /// Pathfinding graph that receives one beacon per hex as the grid is built.
        /// </summary>
        private BeaconGraph _graph = null;
        private Campaign _campaign = null;
        /// <summary>
        /// Asset path the map settings came from. populateSaveGame writes it back so that a resume
        /// loads the same map.
        /// </summary>
        private string _settingsLocation;

        // For a new game:
        public Map(String settings, ContentManager content, Campaign campaign)
        {
            // Shared setup must come first, because race and hex building look up settings by path
            // in the dictionaries it fills.
            commonCtor(settings, content, campaign);
            // Sides and their starting pieces exist before the hexes, so the hex loop can hand
            // each hex's owner to the pieces placed on it.
            buildRacesFromSettings(content);
            _whosTurn = 0;
            buildHexesFromSettings(content);
        }

        // For resume from save game:
        public Map(String settings, ContentManager content, Campaign campaign, SaveGameData sgd)
        {
            commonCtor(settings, content, campaign);
            // Each side takes its saved data at construction. Starting gold, settings actions and
            // starting pieces from the map settings are not applied on this path.
            buildRacesFromSettingsAndSaveGame(content, sgd);
            buildHexesFromSettingsAndSaveGame(content, sgd);
            _turnCount = sgd.TurnCount;
            _whosTurn = sgd.WhosTurn;            
            // Pieces come last because placing one needs hex(x, y), which works only once the grid
            // exists.
            createPiecesFromSaveGameData(content, sgd);
        }
        
        private void commonCtor(String settings, ContentManager content, Campaign campaign)
        {
            _settingsLocation = settings;
            // Load throws if the asset cannot be found or read, before any other state is set.
            _settings = content.Load<MapSettings>(settings);
            _pieceSetting = new Dictionary<string, PieceSettings>(10);
            _pieceUpgradeSetting = new Dictionary<string, PieceUpgradeSettings>(10);
            // The message queue is created here, so it exists for both constructors even though
            // its field is declared further down.
            _desiredMessages = new List<DesiredUserMessage>(10);            
            addAllPieceSettings(content);        
            _graph = new BeaconGraph();
            _campaign = campaign;
        }
                
        /// <summary>
        /// Fills both settings dictionaries from a fixed list of content paths. Side starting
        /// pieces, recruitment lists, available upgrades and hex starting upgrades are looked up
        /// through the dictionary indexers, so they can only name paths listed here; any other path
        /// throws KeyNotFoundException. Hex starting pieces are loaded directly and are not limited
        /// this way.
        /// </summary>
        private void addAllPieceSettings(ContentManager content)
        {
            addPieceSetting("pieces/archers", content);
            addPieceSetting("pieces/bat", content);
            addPieceSetting("pieces/direwolf", content);
            addPieceSetting("pieces/footknights", content);
            addPieceSetting("pieces/knights", content);
            addPieceSetting("pieces/levy", content);
            addPieceSetting("pieces/monk", content);
            addPieceSetting("pieces/paladin", content);
            addPieceSetting("pieces/sarchers", content);
            addPieceSetting("pieces/scouts", content);
            addPieceSetting("pieces/spearmen", content);
            addPieceSetting("pieces/spider", content);
            addPieceSetting("pieces/tower", content);
            addPieceSetting("pieces/town", content);
            addPieceSetting("pieces/town2", content);
            addPieceSetting("pieces/town3", content);
            addPieceSetting("pieces/town4", content);
            addPieceSetting("pieces/town5", content);
            addPieceSetting("pieces/townqb", content);
            addPieceSetting("pieces/tutorialvillage", content);
            addPieceSetting("pieces/village", content);
            addPieceSetting("pieces/zombietown", content);
            addPieceSetting("pieces/zspearmen", content);
            addPieceSetting("pieces/wraith", content);
            addPieceSetting("pieces/vampire", content);            

            // Upgrade settings go into a separate dictionary, also keyed by path.
            addPieceUpgradeSetting("pieces/upgrades/armourer", content);
            addPieceUpgradeSetting("pieces/upgrades/cavalryyard", content);
            addPieceUpgradeSetting("pieces/upgrades/church", content);
            addPieceUpgradeSetting("pieces/upgrades/fletcher", content);
            addPieceUpgradeSetting("pieces/upgrades/garrison", content);
            addPieceUpgradeSetting("pieces/upgrades/monastery", content);
            addPieceUpgradeSetting("pieces/upgrades/pallisade", content);
            addPieceUpgradeSetting("pieces/upgrades/stable", content);
            addPieceUpgradeSetting("pieces/upgrades/windmill", content);
            addPieceUpgradeSetting("pieces/upgrades/tavern", content);
            addPieceUpgradeSetting("pieces/upgrades/temple", content);
        }
        
        private void addPieceSetting(String s, ContentManager content)
        {
            // Dictionary.Add throws ArgumentException if the same path is added twice.
            _pieceSetting.Add(s, content.Load<PieceSettings>(s));
        }

        private void addPieceUpgradeSetting(String s, ContentManager content)
        {
            _pieceUpgradeSetting.Add(s, content.Load<PieceUpgradeSettings>(s));
        }
        
        /// <summary>
        /// Works in two passes. The first pass creates every side with its win condition, gold and
        /// conditional actions, and the second creates starting pieces. The split matters because
        /// createPiece builds a recruitment list for each race in _race. A piece made while that
        /// list was still partial would lack entries for the later sides.
        /// </summary>
        private void buildRacesFromSettings(ContentManager content)
        {
            _race = new List<Race>(_settings.Sides.Count);
            for (int i = 0; i != _settings.Sides.Count; ++i)
            {
                // A Null strategy in the settings gives a race with no strategy object. The last
                // argument is null because this path has no save data.
                Race rc = new Race(_settings.Sides[i].Colour, _settings.Sides[i].Player, this, createAppropriateStrategy(_settings.Sides[i].Strategy), null);                
                rc.addWinCondition(_settings.Sides[i].WinCondition);
                rc.addGold(_settings.Sides[i].StartingGold);
                // Actions are optional in the settings; a null list adds none.
                if (_settings.Sides[i].Actions != null)
                {
                    foreach (MapSettings.Action a in _settings.Sides[i].Actions)
                    {
                        rc.addActionWithCondition(a);
                    }
                }
                _race.Add(rc);
            }
            // Allies are resolved only now, when every colour can be matched to a created race.
            setRaceAllies();
            for (int i = 0; i!=_settings.Sides.Count; ++i)
            {
                Race rc = _race[i];
                for (int j = 0; j != _settings.Sides[i].StartingPiecesSettings.Count; ++j)
                {
                    // Starting pieces are named by content path and get no hex, so createPiece
                    // puts them on the race's unplaced list.
                    PieceSettings ps = _pieceSetting[ _settings.Sides[i].StartingPiecesSettings[j] ];
                    createPiece(ps, rc, null, null);
                }
            }
        }

        /// <summary>
        /// For each side, turns its listed ally colours into references to the matching races. A
        /// colour with no race is skipped silently. When two races share a colour, only the first
        /// in list order is added.
        /// </summary>
        private void setRaceAllies()
        {
            for (int i = 0; i != _settings.Sides.Count; ++i)
            {
                Race rc = _race[i];
                if (_settings.Sides[i].Allies != null)
                {
                    foreach (HexSettings.RaceColour rcolour in _settings.Sides[i].Allies)
                    {
                        foreach (Race rAlly in _race)
                        {
                            if (rAlly.Colour == rcolour)
                            {
                                rc.addAlly(rAlly);
                                break;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Mirrors the first pass of buildRacesFromSettings, but each race also gets its own entry
        /// from the save, matched by colour.
        /// </summary>
        private void buildRacesFromSettingsAndSaveGame(ContentManager content, SaveGameData sgd)
        {
            _race = new List<Race>(_settings.Sides.Count);
            for (int i = 0; i != _settings.Sides.Count; ++i)
            {
                Race rc = new Race(
                    _settings.Sides[i].Colour, 
                    _settings.Sides[i].Player, 
                    this, 
                    createAppropriateStrategy(_settings.Sides[i].Strategy),
                    sgd.matchRace(_settings.Sides[i].Colour)
                    );
                   rc.addWinCondition(_settings.Sides[i].WinCondition);
                _race.Add(rc);
            }
            setRaceAllies();
        }

        /// <summary>
        /// Null yields no strategy object. Any value not handled here throws.
        /// </summary>
        public IStrategy createAppropriateStrategy(MapSettings.Strategy strategy)
        {
            switch (strategy)
            {
                case MapSettings.Strategy.Null:
                    return null;
                case MapSettings.Strategy.DoNothing:
                    return new StrategyDoNothing();
                case MapSettings.Strategy.BuildMassiveStacks:
                    return new StrategyBuildMassiveStacks();
                case MapSettings.Strategy.RandomMoves:
                    return new StrategyRandomMoves();
                case MapSettings.Strategy.BeClever:
                    return new StrategyBeClever();
                case MapSettings.Strategy.MoveToTown:
                    return new StrategyMoveToSettlement();
            }
            throw new ArgumentOutOfRangeException("strategy");
        }
        
        /// <summary>
        /// Rebuilds each side's pieces from the save in three groups. Pieces whose settings can be
        /// destroyed in an attack are held back and created after that race's other placed pieces,
        /// so the others are assigned to their hexes first. Pieces with no saved hex come last and
        /// are created unplaced. Settings are found by their Name field, not by path. First throws
        /// InvalidOperationException when no loaded settings carry the saved name.
        /// </summary>
        private void createPiecesFromSaveGameData(ContentManager content, SaveGameData sgd)
        {
            foreach (Race r in _race)
            {
                // Each race must have a matching entry in the save. Statistics are restored before
                // any of its pieces are created.
                RaceSaveGameData rsgd = sgd.matchRace(r.Colour);
                r.statistics(rsgd.Statistics);
                List<PieceSaveGameData> unitsForLast = new List<PieceSaveGameData>(rsgd.Piece.Count);
                foreach (PieceSaveGameData psgd in rsgd.Piece)
                {
                    // This is a linear scan over all loaded settings for each saved piece.
                    PieceSettings ps = _pieceSetting.Where(entry => entry.Value.Name == psgd.SettingsName).First().Value;
                    if (ps.CanBeDestroyedInAttack)
                    {
                        unitsForLast.Add(psgd);
                    }
                    else
                    {
                        // hex does no bounds check, so saved coordinates outside the grid throw
                        // IndexOutOfRangeException.
                        Hex location = hex(psgd.X, psgd.Y);
                        createPiece(ps, r, location, psgd);
                    }
                }
                foreach (PieceSaveGameData psgd in unitsForLast)
                {
                    PieceSettings ps = _pieceSetting.Where(entry => entry.Value.Name == psgd.SettingsName).First().Value;
                    Hex location = hex(psgd.X, psgd.Y);
                    createPiece(ps, r, location, psgd);
                }
                // Pieces still to deploy come back without a hex, on the race's to-be-placed list.
                foreach (PieceSaveGameData psgd in rsgd.ToBePlacedPiece)
                {
                    createPiece(_pieceSetting.Values.First(ps => ps.Name == psgd.SettingsName), r, null, psgd);
                }
            }
        }

        /// <summary>
        /// Looks up settings by content path, for callers that hold a path rather than a settings
        /// object. An unknown path throws KeyNotFoundException.
        /// </summary>
        public Piece createPieceFromSettingsPath(String s, Race r, Hex location, PieceSaveGameData psgd)
        {
            return createPiece(_pieceSetting[s], r, location, psgd);
        }

        /// <summary>
        /// Builds a piece and turns the paths in its settings into settings objects. Every race in
        /// _race gets a key in the recruitment dictionary, with an empty list when the settings
        /// name nothing for it, and every available upgrade gets a dictionary of the same shape.
        /// For example, with sides Red and Blue and recruitment {Red: ["pieces/levy"]}, the piece
        /// gets {Red: [levy settings], Blue: []}. A non-null location places the piece, and null
        /// puts it on the race's unplaced list.
        /// </summary>
        public Piece createPiece(PieceSettings ps, Race r, Hex location, PieceSaveGameData psgd)
        {
            // Cast types here for quick performance
            Dictionary<Race, List<PieceSettings>> dicRsToPsettings = null;
            if (ps.EnabledRecruitmentPieces != null)
            {
                dicRsToPsettings = new Dictionary<Race, List<PieceSettings>>(ps.EnabledRecruitmentPieces.Count);
                foreach (KeyValuePair<HexSettings.RaceColour, List<string>> kvp in ps.EnabledRecruitmentPieces)
                {
                    // Colours with no side on this map are dropped rather than failing.
                    Race raceRef = raceFromRaceColour(kvp.Key);
                    if (raceRef != null)
                    {
                        List<PieceSettings> listPieceSettings = new List<PieceSettings>(kvp.Value.Count);
                        foreach (string piecePath in kvp.Value)
                        {
                            // Each path must be among those loaded in addAllPieceSettings, or the
                            // indexer throws.
                            listPieceSettings.Add(_pieceSetting[piecePath]);
                        }
                        dicRsToPsettings.Add(raceRef, listPieceSettings);
                    }
                }
                // Fills the gaps, so that a lookup by any side of this map finds a list.
                foreach (Race race in _race)
                {
                    if (!dicRsToPsettings.ContainsKey(race))
                    {
                        dicRsToPsettings.Add(race, new List<PieceSettings>(0));
                    }
                }
            }
            else
            {
                // Settings without recruitment still give every side an empty list, never a
                // missing key.
                dicRsToPsettings = new Dictionary<Race, List<PieceSettings>>(0);
                foreach (Race race in _race)
                {
                    dicRsToPsettings.Add(race, new List<PieceSettings>(0));
                }
            }
            {
                // One PieceUpgrade is made per name in AvailableUpgrades, in that order. The same
                // per-race construction as above is repeated for each upgrade's own recruitment
                // lists.
                List<PieceUpgrade> upgrades = new List<PieceUpgrade>(10);
                if (ps.AvailableUpgrades != null)
                {
                    foreach (String s in ps.AvailableUpgrades)
                    {
                        // Upgrade names are content paths and must be among those loaded into
                        // _pieceUpgradeSetting.
                        PieceUpgradeSettings pusettings = _pieceUpgradeSetting[s];
                        Dictionary<Race, List<PieceSettings>> upgradesDicRsToPsettings = null;
                        if (pusettings.EnabledRecruitmentPieces != null)
                        {
                            upgradesDicRsToPsettings = new Dictionary<Race, List<PieceSettings>>(pusettings.EnabledRecruitmentPieces.Count);
                            foreach (KeyValuePair<HexSettings.RaceColour, List<string>> kvp in pusettings.EnabledRecruitmentPieces)
                            {
                                Race raceRef = raceFromRaceColour(kvp.Key);
                                if (raceRef != null)
                                {
                                    List<PieceSettings> listPieceSettings = new List<PieceSettings>(kvp.Value.Count);
                                    foreach (string piecePath in kvp.Value)
                                    {
                                        listPieceSettings.Add(_pieceSetting[piecePath]);
                                    }
                                    upgradesDicRsToPsettings.Add(raceRef, listPieceSettings);
                                }
                            }
                            foreach (Race race in _race)
                            {
                                if (!upgradesDicRsToPsettings.ContainsKey(race))
                                {
                                    upgradesDicRsToPsettings.Add(race, new List<PieceSettings>(0));
                                }
                            }
                        }
                        else
                        {
                            upgradesDicRsToPsettings = new Dictionary<Race, List<PieceSettings>>(0);
                            foreach (Race race in _race)
                            {
                                upgradesDicRsToPsettings.Add(race, new List<PieceSettings>(0));
                            }
                        }
                        upgrades.Add(new PieceUpgrade(pusettings, upgradesDicRsToPsettings));
                    }
                }
                // The whole upgrade settings dictionary is passed along with this piece's wrapped
                // upgrades. psgd is null for new pieces and holds the saved piece data on resume.
                Piece p = new Piece(ps, r, dicRsToPsettings, upgrades, _pieceUpgradeSetting, psgd);
                if (location != null)
                {
                    // The piece joins the race's placed list before assignTo ties it to the hex.
                    r.addPieceWithHex(p);
                    p.assignTo(location);
                }
                else
                {
                    r.addPieceWithoutHex(p);
                }
                return p;
            }
        }

        /// <summary>
        /// Returns the first side with this colour, or null when the map has none.
        /// convertColourToRace does the same lookup.
        /// </summary>
        private Race raceFromRaceColour(HexSettings.RaceColour raceColour)
        {
            foreach (Race r in _race)
            {
                if (r.Colour == raceColour)
                {
                    return r;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Builds the grid column by column from the per-hex settings, which must hold at least
        /// Width columns of Height entries. Each hex gets a beacon and its starting pieces as it is
        /// made. Neighbour links are set in a second pass because, during the first pass, hexes in
        /// later rows and columns do not exist yet.
        /// </summary>
        private void buildHexesFromSettings(ContentManager content)
        {
            _hex = new Hex[Width][];
            for (int x = 0; x != Width; ++x)
            {
                _hex[x] = new Hex[Height];
                for (int y = 0; y != Height; ++y)
                {
                    _hex[x][y] = new Hex(_settings.Hexes[x][y], x, y, this);
                    // Beacon positions use the grid coordinates directly, so the vector matches
                    // the hex's indices.
                    _hex[x][y].Beacon = _graph.addBeacon(new Vector2(x, y), 1);                    
                    foreach (HexSettings.StartingPiece sp in _settings.Hexes[x][y].Pieces)
                    {
                        // Hex starting pieces are loaded by their own path rather than through
                        // _pieceSetting, and they belong to whichever race owns the hex.
                        Piece p = createPiece(content.Load<PieceSettings>(sp.Settings), _hex[x][y].OwnedBy, _hex[x][y], null);
                        if (!String.IsNullOrEmpty(sp.SettlementName))
                        {
                            p.SpecialName = sp.SettlementName;
                        }
                        // A starting upgrade that is not allowed for this piece, or is already
                        // present, is skipped.
                        foreach (String s in sp.Upgrades)
                        {
                            PieceUpgradeSettings pus = _pieceUpgradeSetting[s];
                            if (p.IsAllowedUpgradeForPiece(pus) && !p.hasUpgrade(pus))
                            {                                
                                // The entry is queued already at its full build amount,
                                // TurnsToBuild, and instantiateNewUpgrades runs in the same step.
                                p.UpgradeQueue.Add(new Piece.BuildQueueUpgradeEntry()
                                {
                                    Upgrade = p.findMatchingUpgrade(pus),
                                    AmountBuilt = pus.TurnsToBuild
                                });
                                p.instantiateNewUpgrades();
                            }
                        }
                    }
                }                
            }
            for (int x = 0; x != Width; ++x)
            {
                for (int y = 0; y != Height; ++y)
                {
                    // Walks every direction value from NORTH up to, but not including, NUM_MAX, so
                    // it relies on the neighbour directions being exactly those enum values.
                    for (Hex.MoveDirection md = Hex.MoveDirection.NORTH; md < Hex.MoveDirection.NUM_MAX; ++md)
                    {
                        _hex[x][y].setBorderHex(determineBorderHex(x, y, md), md);                        
                    }
                }
            }
        }

        /// <summary>
        /// Does the same grid and neighbour building as the new-game path, minus the starting
        /// pieces. createPiecesFromSaveGameData adds the saved pieces afterwards.
        /// </summary>
        private void buildHexesFromSettingsAndSaveGame(ContentManager content, SaveGameData sgd)
        {
            _hex = new Hex[Width][];
            for (int x = 0; x != Width; ++x)
            {
                _hex[x] = new Hex[Height];
                for (int y = 0; y != Height; ++y)
                {
                    _hex[x][y] = new Hex(_settings.Hexes[x][y], x, y, this);
                    _hex[x][y].Beacon = _graph.addBeacon(new Vector2(x, y), 1);                    
                }
            }
            for (int x = 0; x != Width; ++x)
            {
                for (int y = 0; y != Height; ++y)
                {
                    for (Hex.MoveDirection md = Hex.MoveDirection.NORTH; md < Hex.MoveDirection.NUM_MAX; ++md)
                    {
                        _hex[x][y].setBorderHex(determineBorderHex(x, y, md), md);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the neighbour of column i, row j in one direction, on a grid whose even columns
        /// sit half a hex lower than the odd ones. North and south change only the row. Diagonals
        /// change the column and, depending on parity, the row too. For example, from (2,3), an
        /// even column, NORTH_EAST is (3,3) and SOUTH_EAST is (3,4). From (3,3), an odd column,
        /// NORTH_EAST is (4,2) and SOUTH_EAST is (4,3).
        /// </summary>
        private Hex determineBorderHex(int i, int j, Hex.MoveDirection direction)
        {
            Hex hAdjacent = null;          
            int changeX = 0;
            int changeY = 0;
            bool evenColumn = ((i % 2) == 0);
            // A direction not handled below leaves both changes at zero, which returns the hex
            // itself.
            switch (direction)
            {
                case Hex.MoveDirection.NORTH:
                    changeY = -1;
                    break;
                case Hex.MoveDirection.NORTH_EAST:
                    if (!evenColumn) changeY = -1;
                    changeX = +1;
                    break;
                case Hex.MoveDirection.NORTH_WEST:
                    if (!evenColumn) changeY = -1;
                    changeX = -1;
                    break;
                case Hex.MoveDirection.SOUTH:
                    changeY = +1;
                    break;
                case Hex.MoveDirection.SOUTH_EAST:
                    if (evenColumn) changeY = +1;
                    changeX = +1;
                    break;
                case Hex.MoveDirection.SOUTH_WEST:
                    if (evenColumn) changeY = +1;
                    changeX = -1;
                    break;
            }
            // Bounds are checked before indexing, so edge hexes get null for any direction that
            // leaves the grid.
            if ((i + changeX < 0) || (i + changeX >= Width) || (j + changeY < 0) || (j + changeY >= Height))
            {
                hAdjacent = null;
            }
            else
            {
                hAdjacent = _hex[i + changeX][j + changeY];
            }
            return hAdjacent;
        }

        public int Width
        {
            get
            {
                return _settings.Width;
            }
        }

        public int Height
        {
            get
            {
                return _settings.Height;
            }
        }

        /// <summary>
        /// No bounds check: i must be in 0..Width-1 and j in 0..Height-1, or the array access
        /// throws.
        /// </summary>
        public Hex hex(int i, int j)
        {
            return _hex[i][j];
        }

        public int TurnCount
        {
            get
            {
                return _turnCount;
            }
        }

        internal Race convertColourToRace(HexSettings.RaceColour raceColour)
        {
            for (int i = 0; i != _race.Count; ++i)
            {
                if (_race[i].Colour == raceColour)
                {
                    return _race[i];
                }
            }
            return null;
        }        

        /// <summary>
        /// Throws if there are no sides, since it indexes _race directly.
        /// </summary>
        public Race WhosTurn
        {
            get
            {
                return _race[_whosTurn];
            }
        }

        public bool HasWinner
        {
            get
            {
                return _winner!=null;
            }
        }

        public Race Winner
        {
            get
            {
                return _winner;
            }
        }

        /// <summary>
        /// Returns the first human side in list order, or null if there is none.
        /// </summary>
        public Race HumanRace()
        {
            for (int i = 0; i != _race.Count; ++i)
            {
                if (_race[i].PlayerType == MapSettings.PlayerType.HUMAN)
                {
                    return _race[i];                        
                }
            }
            return null;
        }

        /// <summary>
        /// Advances to the next side, wraps after the last one and counts a completed round at that
        /// point. With three sides, _whosTurn goes from 2 to 3, equals the count, resets to 0, and
        /// TurnCount rises by one. The win check runs before the new side's BeginTurn, so BeginTurn
        /// is still called when a winner was just found.
        /// </summary>
        public void NextPlayersTurn()
        {
            _whosTurn++;            
            if (_whosTurn == _race.Count)
            {
                _whosTurn = 0;
                _turnCount++; 
            }
            checkForWin();
            WhosTurn.BeginTurn();
        }

        /// <summary>
        /// Asks every side, in order, whether it has won. A winning side has its actions checked
        /// and becomes the winner, and a human winner flags the campaign for an autosave. A side
        /// that has not won but wants to quit hands the win to the first AI side, which is null if
        /// there is none. Later sides in the list overwrite an earlier result, and _winner is never
        /// reset here.
        /// </summary>
        public void checkForWin()
        {            
            bool endGame = false;
            foreach (Race r in _race)
            {
                endGame = r.checkForWin();
                if (endGame)
                {
                    r.checkActions();
                    _winner = r;
                    if (r.PlayerType == MapSettings.PlayerType.HUMAN)
                    {
                        _campaign.AutoSaveRequired = true;
                    }
                }
                if (!endGame && r.wantsToQuit)
                {
                    _winner = AIRace();
                }
            }
        }

        /// <summary>
        /// One generator serves all callers, so every random choice draws from the same sequence.
        /// </summary>
        public Random Random
        {
            get
            {
                return _random;
            }
        }

        /// <summary>
        /// Returns the first AI side in list order, or null if there is none.
        /// </summary>
        public Race AIRace()
        {
            for (int i = 0; i != _race.Count; ++i)
            {
                if (_race[i].PlayerType == MapSettings.PlayerType.AI)
                {                                        
                    return _race[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Collects every hex owned by the piece's race, scanning column by column, and returns the
        /// first one. It throws ArgumentOutOfRangeException when the race owns no hex.
        /// </summary>
        internal Hex randomLegalHexForPiece(Piece p)
        {
            List<Hex> hexes = new List<Hex>(10);
            for (int x = 0; x != Width; ++x)
            {
                for (int y = 0; y != Height; ++y)
                {
                    if (_hex[x][y].OwnedBy == p.Race)
                    {
                        hexes.Add(_hex[x][y]);
                    }
                }
            }
            return hexes[0];
        }

        /// <summary>
        /// Counts owned hexes with a full scan of the grid, making Width times Height checks per
        /// call.
        /// </summary>
        internal int hexCountForRace(Race race)
        {
            int ret = 0;
            for (int x = 0; x != Width; ++x)
            {
                for (int y = 0; y != Height; ++y)
                {
                    if (_hex[x][y].OwnedBy == race)
                    {
                        ret++;
                    }
                }
            }
            return ret;            
        }

        /// <summary>
        /// Writes the map path, the turn position and one record per side, in _race order. sgd.Race
        /// must already be a list, because entries are appended to it.
        /// </summary>
        internal void populateSaveGame(SaveGameData sgd)
        {
            sgd.MapSettings = _settingsLocation;
            sgd.TurnCount = _turnCount;
            sgd.WhosTurn = _whosTurn;
            _race.ForEach(r =>
            {
                RaceSaveGameData rsgd = new RaceSaveGameData();
                r.populateSaveGame(rsgd);
                sgd.Race.Add(rsgd);
            });
        }
        
        /// <summary>
        /// FIFO queue of messages for the user: new ones are added at the end and taken from the
        /// front.
        /// </summary>
        private List<DesiredUserMessage> _desiredMessages;

        /// <summary>
        /// Pairs sides as AI against human. An AI side gets the first human side, and any other
        /// side gets the first AI side. When there is more than one side of a kind, only the first
        /// in list order is returned.
        /// </summary>
        public Race otherRace(Race race)
        {
            if (race.PlayerType == MapSettings.PlayerType.AI)
            {
                return HumanRace();
            }
            else
            {
                return AIRace();
            }
        }

        internal void addUserMessage(DesiredUserMessage message)
        {
            _desiredMessages.Add(message);            
        }

        public bool hasUserMessage()
        {
            return (_desiredMessages.Count > 0);
        }

        /// <summary>
        /// Takes the oldest message. First throws InvalidOperationException on an empty queue, so
        /// callers check hasUserMessage first. RemoveAt(0) then shifts the rest down.
        /// </summary>
        public DesiredUserMessage popDesiredUserMessage()
        {
            DesiredUserMessage ret = _desiredMessages.First();
            _desiredMessages.RemoveAt(0);
            return ret;
        }

        public Campaign Campaign
        {
            get
            {
                return _campaign;
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so changes made by callers alter the sides and
        /// the turn order.
        /// </summary>
        public List<Race> Race
        {
            get
            {
                return _race;
            }
        }

        /// <summary>
        /// Sets the given radius on the beacon of every occupied hex that the race cannot move even
        /// one more piece into, and returns those beacons. The new radius stays on those beacons
        /// after the call. Beacons of other hexes are left unchanged.
        /// </summary>
        internal List<Beacon> setAllyAndFullOccupiedBeaconRadius(Race race, float radius)
        {
            List<Beacon> ret = new List<Beacon>(16);
            for (int x = 0; x != Width; ++x)
            {
                for (int y = 0; y != Height; ++y)
                {
                    if (hex(x,y).IsOccupied && !hex(x, y).IsMovePiecesToMeAllowed(race, 1))                    
                    {
                        hex(x, y).Beacon.Radius = radius;
                        ret.Add(hex(x, y).Beacon);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Among all barrow hexes, one chosen at random gives the win when a piece moves there. Every
        /// other barrow shows a message instead. With no barrows, no actions are added.
        /// </summary>
        internal void createSpecialBarrowHexConditions(Race r)
        {            
            List<Hex> hexes = new List<Hex>(16);
            for (int x = 0; x != Width; ++x)
            {
                for (int y = 0; y != Height; ++y)
                {
                    if (hex(x, y).Terrain == HexSettings.TerrainType.Barrow)
                    {
                        hexes.Add(hex(x, y));
                    }
                }
            }
            if (hexes.Count > 0)
            {
                // Next(n) returns a value from 0 to n-1, so any barrow may be picked. Each call
                // makes a new pick and adds a new set of actions to the race.
                Hex winner = hexes[_random.Next(hexes.Count)];            
                MapSettings.Condition winCondition = new MapSettings.Condition()
                {
                    CheckType = MapSettings.Condition.Check.HexOwned,
                    XValue = winner.X,
                    YValue = winner.Y
                };
                MapSettings.Action winAction = new MapSettings.Action()
                {
                    ActionToApply = MapSettings.Action.ActionType.SignalWin,
                    Condition = winCondition,
                    WithMessage = new MapSettings.Action.MessageToUser()
                    {
                        Text = "You found it!",
                        Sound = "magic_birth"
                    }
                };
                r.addActionWithCondition(winAction);
                // The chosen hex is removed so that it gets only the win action.
                hexes.Remove(winner);
                foreach (Hex h in hexes)
                {
                    MapSettings.Condition messageCondition = new MapSettings.Condition()
                    {
                        CheckType = MapSettings.Condition.Check.HexOwned,
                        XValue = h.X,
                        YValue = h.Y
                    };
                    // This action carries its text in SetVariableTrue and a second string in
                    // SetVariableFalse, unlike the win action, which uses WithMessage.
                    MapSettings.Action messageAction = new MapSettings.Action()
                    {
                        ActionToApply = MapSettings.Action.ActionType.DisplayUserMessage,
                        Condition = messageCondition,
                        SetVariableTrue = "It isn't here. Keep looking!",
                        SetVariableFalse = "spell_run_out"
                    };
                    r.addActionWithCondition(messageAction);
                }
            }            
        }

        /// <summary>
        /// Collects hexes reachable in 1 to radius steps. Radius 0 gives an empty list, and the
        /// radius must not be negative, since the recursion stops only at exactly zero. With radius
        /// 1, the start hex is not in the result. With radius 2 around an inner hex, the result
        /// holds its neighbours, their neighbours and the start hex itself, reached back through
        /// any neighbour.
        /// </summary>
        internal List<Hex> hexesWithinRadius(Hex location, int radius)
        {
            List<Hex> ret = new List<Hex>(10);
            recursiveAddHexesWithinRadius(ret, location, radius);
            return ret;
        }

        /// <summary>
        /// Walks every path of up to depth steps, depth first. The number of calls grows with the
        /// neighbour count raised to the depth, and each step also runs a linear Contains over the
        /// results.
        /// </summary>
        private void recursiveAddHexesWithinRadius(List<Hex> results, Hex location, int depth)
        {
            if (depth == 0)
            {
                return;
            }
            foreach (Hex h in location.borderHexes())
            {
                // Null entries at board edges are skipped. Hexes already collected are not added
                // again, but are still expanded, as this route may reach them with more depth left.
                if (h!= null)
                {
                    if (!results.Contains(h))
                        results.Add(h);
                    recursiveAddHexesWithinRadius(results, h, depth - 1);
                }
            }
        }
    }
}
