/*
 * Models one game piece on the hex map. It tracks health, per-turn move, attack and defence
 * bookkeeping, attack and defence totals built from base settings plus owned upgrades, and the
 * recruitment and upgrade build queues advanced each turn. The constructor points every supplied
 * upgrade at this piece, optionally restores saved state, then derives two cached lists: upgrades
 * still purchasable and piece types recruitable. Both caches depend on the owned upgrades and the
 * owning race, so they are rebuilt whenever either changes. Per-turn checks compare stored turn
 * numbers with the map's TurnCount instead of resetting counters. populatePieceSaveGameData writes
 * the fields that applySaveGameData reads back by name.
 */
using System;
using System.Collections.Generic;
using StackGameSettings;

namespace StackLog
{
	public class Piece : IDisposable
	{
		public static int MaxRecruits = 6;
		public static int MaxUpgrades = 2;


		/// <summary>
		/// One pending recruit: the piece type to produce and the turns of work it has received so
		/// far; instantiateNewRecruits produces it once AmountBuilt reaches the type's
		/// TurnsToBuild.
		/// </summary>
		public class BuildQueueEntry
		{
			public PieceSettings settings;
			public int AmountBuilt;
		}

		/// <summary>
		/// One pending upgrade and its accumulated turns; instantiateNewUpgrades moves it into the
		/// owned list once AmountBuilt reaches the upgrade's TurnsToBuild.
		/// </summary>
		public class BuildQueueUpgradeEntry
		{
			public PieceUpgrade Upgrade;
			public int AmountBuilt;
		}

		private PieceSettings _settings;

		/// <summary>
		/// Owned upgrades; Attack, Defense, DefenseMultiplier and the gold methods all fold over
		/// this list.
		/// </summary>
		private List<PieceUpgrade> _upgrades;
		/// <summary>
		/// Cached subset of _allUpgrades that are not owned and whose prerequisites are all owned.
		/// </summary>
		private List<PieceUpgrade> _availableUpgrades;
		private List<PieceUpgrade> _allUpgrades;

		/// <summary>
		/// Resolves prerequisite names to settings; a name missing from it makes the lookups throw
		/// KeyNotFoundException.
		/// </summary>
		private Dictionary<string, PieceUpgradeSettings> _dictionaryOfPus; 

		private Race _race;
		private Hex _location;
		private Hex _targetLocation;
		private bool _alive;
		/// <summary>
		/// Comparing these turn numbers with the map's TurnCount takes the place of any per-turn
		/// reset, so a stale value simply means "not this turn".
		/// </summary>
		private int _lastMovedTurn;
		private int _lastAttackedTurn;
		private int _lastDefendedTurn;
		/// <summary>
		/// Meaningful only while _lastMovedTurn equals the current turn; AmountMovedThisTurn
		/// reports 0 otherwise.
		/// </summary>
		private int _amountMovedThisTurn;
		private int _framesRenderedDead;
		/// <summary>
		/// One-shot flag consumed and cleared by the next moveTowardsTargetLocation call that
		/// reaches the pathfind.
		/// </summary>
		private bool _disableAllyOccupiedBeaconsOnNextPathFind;

		/// <summary>
		/// Recruitable types per race, kept by reference; only the list for the current _race is
		/// read.
		/// </summary>
		private Dictionary<Race,List<PieceSettings>> _ableToRecruit;

		private List<BuildQueueEntry> _recruiting;
		private List<BuildQueueUpgradeEntry> _upgrading;
		/// <summary>
		/// Cached union of the race's base recruit list and the recruit lists of owned upgrades,
		/// without duplicates.
		/// </summary>
		private List<PieceSettings> _availableRacialAbleToRecruit;
		public Race Race {
			get {
				return _race;
			}
		}
		private int _health;
		private int _startingHealth;

		public int LastMovedTurn {
			get {
				return _lastMovedTurn;
			}
		}
		public int LastAttackedTurn {
			get {
				return _lastAttackedTurn;
			}
		}
		public int LastDefendedTurn {
			get {
				return _lastDefendedTurn;
			}
			set {
				_lastDefendedTurn = value;
			}
		}

		/// <summary>
		/// Negative values clamp to 0, so setting -3 stores 0; there is no upper clamp here, only
		/// rechargeHealth caps at full health.
		/// </summary>
		public int Health {
			get {
				return _health;
			}
			set {
				_health = value;
				if (_health < 0) {
					_health = 0;
				}
			}
		}

		public int StartingHealth {
			get {
				return _startingHealth;
			}
			set {
				_startingHealth = value;
			}
		}

		/// <summary>
		/// With Movement 2 and one move made this turn, a second move is allowed unless the piece
		/// now stands on a Mountain. The terrain rule applies only after the first step, so a piece
		/// starting on a mountain can still leave it. Movement 0 never moves.
		/// </summary>
		public bool IsAbleToMove() {
			bool ret = Movement () > 0 && AmountMovedThisTurn () < Movement ();
			if (ret && AmountMovedThisTurn () > 0) {
				ret =  Location.Terrain != HexSettings.TerrainType.Mountain;
			}
			return ret;
		}
		public bool IsAbleToAttack() {
			return _lastAttackedTurn != _race.Map.TurnCount;
		}

		private string _specialName = string.Empty;
		public string SpecialName {
			get {
				return _specialName;
			}
			set {
				_specialName = value;
			}
		}

		public List<BuildQueueEntry> RecruitingQueue {
			get {
				return _recruiting;
			}
			set {
				_recruiting = value;
			}
		}

		public List<BuildQueueUpgradeEntry> UpgradeQueue {
			get {
				return _upgrading;
			}
			set {
				_upgrading = value;
			}
		}

		public List<PieceUpgrade> Upgrades {
			get {
				return _upgrades;
			}
		}

		public List<PieceUpgrade> AvailableUpgrades {
			get {
				return _availableUpgrades;
			}
		}

		public List<PieceUpgrade> AllUpgrades {
			get {
				return _allUpgrades;
			}
		}

		public bool DisableAllyOccupiedBeaconsOnNextPathfind {
			get {
				return _disableAllyOccupiedBeaconsOnNextPathFind;
			}
			set {
				_disableAllyOccupiedBeaconsOnNextPathFind = value;
			}
		}
		/// <summary>
		/// Each upgrade in allUpgrades gets its Piece set to this instance, so if one list were
		/// passed to two pieces, every upgrade would point to the later one. StartingHealth is
		/// taken from settings before save data overwrites _health, so a restored damaged piece
		/// still reports full StartingHealth. The caches are computed last so they reflect restored
		/// upgrades.
		/// </summary>
		public Piece(PieceSettings settings, Race race,
					 Dictionary<Race,List<PieceSettings>> ableToRecruit,
					 List<PieceUpgrade> allUpgrades, Dictionary<string, PieceUpgradeSettings> dictPus,
				     PieceSaveGameData psgd) {
			_location = null;
			_race = race;
			_settings = settings;
			_alive = true;
			_ableToRecruit = ableToRecruit;
			_dictionaryOfPus = dictPus;
			_recruiting = new List<BuildQueueEntry> (10);
			_upgrading = new List<BuildQueueUpgradeEntry> (10);
			_upgrades = new List<PieceUpgrade> (10);
			_allUpgrades = allUpgrades;
			_health = settings.Health;
			_startingHealth = _health;
			foreach (PieceUpgrade pu in _allUpgrades) {
				pu.Piece = this;
			}
			if (psgd != null) {
				applySaveGameData (psgd);
			}
			computeAvailableUpgrades ();
			computeAvailableRacialAbleToRecruit ();
		}

		/// <summary>
		/// Returns the first candidate with that Name, or null when none matches.
		/// </summary>
		private PieceSettings findSettingsNameMatch(List<PieceSettings> candidates, string name) {
			foreach (PieceSettings ps in candidates) {
				if (ps.Name == name) {
					return ps;
				}
			}
			return null;
		}

		/// <summary>
		/// Owned upgrades are restored and the caches recomputed before the recruit queue is
		/// rebuilt. Saved recruit entries are resolved against _availableRacialAbleToRecruit, which
		/// includes types unlocked by upgrades. Upgrade-queue entries are resolved against
		/// _allUpgrades instead.
		/// </summary>
		private void applySaveGameData(PieceSaveGameData psgd) {
			_health = psgd.Health;
			_specialName = psgd.SpecialName;
			_lastAttackedTurn = psgd.LastAttackedTurn;
			_lastDefendedTurn = psgd.LastDefendedTurn;
			_lastMovedTurn = psgd.LastMovedTurn;
			_amountMovedThisTurn = psgd.AmountMovedThisTurn;
			_disableAllyOccupiedBeaconsOnNextPathFind = psgd.DisableAllyOccupiedBeaconsOnNextPathFind;

			foreach (PieceUpgradeSaveGameData puData in psgd.PieceUpgrade) {
				_upgrades.Add (findMatchingUpgradeFromName(puData.SettingsNames));
			}

			computeAvailableUpgrades ();
			computeAvailableRacialAbleToRecruit ();

			foreach (BuildQueueEntrySaveGameData bqData in psgd.BuildQueueEntry) {
				BuildQueueEntry bq = new BuildQueueEntry () {
					AmountBuilt = bqData.AmountBuilt,
					settings = findSettingsNameMatch (_availableRacialAbleToRecruit, bqData.SettingsName)
				};
				_recruiting.Add (bq);
			}
			foreach (BuildQueueUpgradeEntrySaveGameData bquData in psgd.BuildQueueUpgrade) {
				BuildQueueUpgradeEntry bqu = new BuildQueueUpgradeEntry () {
					AmountBuilt = bquData.AmountBuilt,
					Upgrade = findMatchingUpgradeFromName(bquData.SettingsName),
				};
				_upgrading.Add (bqu);
			}

		}

		/// <summary>
		/// Appends only when absent, so a type offered both by the race and by an upgrade is listed
		/// once.
		/// </summary>
		private void safeAddToList(List<PieceSettings> list, PieceSettings ps) {
			if (!list.Contains (ps)) {
				list.Add (ps);
			}
		}
		/// <summary>
		/// Rebuilds from scratch: the race's base list first, then the recruit lists of owned
		/// upgrades in _allUpgrades order. Throws KeyNotFoundException if _ableToRecruit has no
		/// entry for the current race.
		/// </summary>
		private void computeAvailableRacialAbleToRecruit() {
				_availableRacialAbleToRecruit = new List<PieceSettings>(_ableToRecruit[_race].Count);
				foreach (PieceSettings ps in _ableToRecruit[_race]) {
					safeAddToList (_availableRacialAbleToRecruit, ps);
				}
				foreach (PieceUpgrade pu in _allUpgrades) {
					if (hasUpgrade (pu.Settings)) {
						foreach (PieceSettings ps in pu.racialAbleToRecruit()) {
							safeAddToList(_availableRacialAbleToRecruit, ps);
						}
					}
				}
		}

		/// <summary>
		/// An upgrade is listed when it is not owned and every prerequisite name resolves to an
		/// owned upgrade; a null prerequisite list means none are needed. Example: B requires A,
		/// and A has no prerequisites. With neither owned, only A is listed. After A is acquired, A
		/// drops out and B appears.
		/// </summary>
		private void computeAvailableUpgrades() {
				_availableUpgrades = new List<PieceUpgrade> (10);
			foreach (PieceUpgrade pu in _allUpgrades) {
				bool prereqSatisfied = !hasUpgrade(pu.Settings);
				if (prereqSatisfied && pu.Settings.PrerequisiteUpgrades != null) {
					bool passed = true;
					foreach (string prerequisiteName in pu.Settings.PrerequisiteUpgrades) {
						if (!hasUpgrade(_dictionaryOfPus[prerequisiteName])) {
							passed = false;
							break;
						}
					}
					if (!passed) {
						prereqSatisfied = false;
					}
				}
				if (prereqSatisfied) {
					_availableUpgrades.Add (pu);
				}
			}
		}

		/// <summary>
		/// Matches by settings reference across all upgrades, owned or not; null if absent.
		/// </summary>
		public PieceUpgrade findMatchingUpgrade(PieceUpgradeSettings pus) {
			foreach (PieceUpgrade pu in _allUpgrades) {
				if (pu.Settings == pus) {
					return pu;
				}
			}
			return null;
		}

		public PieceUpgrade findMatchingUpgradeFromName(string name) {
			foreach (PieceUpgrade pu in _allUpgrades) {
				if (pu.Settings.Name == name) {
					return pu;
				}
			}
			return null;
		}

		/// <summary>
		/// Searches only owned upgrades; hasUpgrade is built on this.
		/// </summary>
		public PieceUpgrade checkForActiveMatchingUpgrade(PieceUpgradeSettings pus) {
			foreach (PieceUpgrade u in _upgrades) {
				if (u.Settings == pus) {
					return u;
				}
			}
			return null;
		}
		/// <summary>
		/// The old hex is notified before the new one, so the piece is never registered on two
		/// hexes. The first placement, when there is no previous location, is not counted as a
		/// move. Every later assignment is counted, including assigning null, which removes the
		/// piece from its hex.
		/// </summary>
		public void assignTo(Hex newLocation) {
			bool startingPlacing = _location == null;
			if (_location != null) {
				_location.pieceLeaving (this, Hex.LeavingReason.Moving);
			}
			_location = newLocation;
			if (_location != null) {
				_location.pieceAdded(this);
			}
			if (!startingPlacing) {
				incrementMovedAmount();
			}

		}

		/// <summary>
		/// Example: at turn 5 with _lastMovedTurn 4, the count restarts at 1 and the turn becomes
		/// 5; a second call in turn 5 makes it 2.
		/// </summary>
		public void incrementMovedAmount() {
			if (_lastMovedTurn == _race.Map.TurnCount) {
				_amountMovedThisTurn++;
			} else {
				_lastMovedTurn = _race.Map.TurnCount;
				_amountMovedThisTurn = 1;
			}
		}

		public bool canAttack() {
			return _lastAttackedTurn != _race.Map.TurnCount;
		}

		/// <summary>
		/// Blocks attacking until TurnCount changes, and blocks health recharge until two turns
		/// have passed.
		/// </summary>
		public void setAttackedThisTurn() {
			_lastAttackedTurn = _race.Map.TurnCount;
		}

		public void setDefendedThisTurn() {
			_lastDefendedTurn = _race.Map.TurnCount;
		}

		private int AmountMovedThisTurn() {
			if (_lastMovedTurn == _race.Map.TurnCount) {
				return _amountMovedThisTurn;
			}
			return 0;
		}

		/// <summary>
		/// Base attack plus each owned upgrade's Attack; for example, base 3 with upgrades of +2
		/// and +1 gives 6.
		/// </summary>
		public int Attack() {
			int att = _settings.Attack;
			foreach (PieceUpgrade pu in _upgrades) {
				att += pu.Settings.Attack;
			}
			return att;
		}

		public int Defense() {
			int def = _settings.Defense;
			foreach (PieceUpgrade pu in _upgrades) {
				def += pu.Settings.Defense;
			}
			return def;
		}

		/// <summary>
		/// Unlike Attack and Defense, movement ignores upgrades.
		/// </summary>
		public int Movement() {
			return _settings.Movement;
		}

		public string Name() {
			if (!string.IsNullOrEmpty(_specialName)) {
				return _specialName;
			}
			return _settings.Name;
		}

		public PieceSettings Settings {
			get {
				return _settings;
			}
		}
		public bool IsAlive {
			get {
				return _alive;
			}
		}

		/// <summary>
		/// Notifies the hex with reason BecomeDead but keeps _location. It restarts the frame
		/// counter used by incrementFramesRenderedDead.
		/// </summary>
		public void BecomeDead() {
			if (_location != null) {
				_location.pieceLeaving (this, Hex.LeavingReason.BecomeDead);
			}
			_alive = false;
			_framesRenderedDead = 0;
		}

		/// <summary>
		/// Returns Visible for the first 100 calls after death and None from the 101st call on.
		/// </summary>
		public Visibility incrementFramesRenderedDead() {
			_framesRenderedDead++;
			if (_framesRenderedDead > 100) {
				return Visibility.None;
			}
			return Visibility.Visible;
		}

		/// <summary>
		/// Notifies the hex with reason Purged; _location itself is left set.
		/// </summary>
		public void removeFromHex() {
			if (_location != null) {
				_location.pieceLeaving (this, Hex.LeavingReason.Purged);
			}
		}

		public Hex Location {
			get {
				return _location;
			}
		}

		public Hex TargetLocation {
			get {
				return _targetLocation;
			}
			set {
				_targetLocation = value;
			}
		}

		/// <summary>
		/// A target equal to the current hex counts as no target, so arriving ends movement without
		/// clearing the field.
		/// </summary>
		public bool hasTargetLocation() {
			return _targetLocation != null && _targetLocation != _location;
		}

		/// <summary>
		/// Acts only on a real change: the piece leaves the old race before joining the new one.
		/// Both caches are rebuilt because the recruit list is read under the new race. The upgrade
		/// queue is left intact.
		/// </summary>
		internal void safeChangeRacialOwnership(Race newRace) {
			if (_race != newRace) {
				_race.RemovePiece (this);
				_race = newRace;
				_race.addPieceWithHex (this);
				// if constructing while taken over, clear the queue.
				_recruiting.Clear ();
				computeAvailableRacialAbleToRecruit ();
				computeAvailableUpgrades ();
			}
		}

		public Dictionary<Race,List<PieceSettings>> fullAbleToRecruit() {
			return _ableToRecruit;
		}

		public List<PieceSettings> racialAbleToRecruit() {
			return _availableRacialAbleToRecruit;
		}

		/// <summary>
		/// Base AddsToRecruitment plus each owned upgrade's amount.
		/// </summary>
		public int addsToGold() {
			int add = _settings.AddsToRecruitment;
			foreach (PieceUpgrade pu in _upgrades) {
				add += pu.Settings.AddsToRecruitment;
			}
			return add;
		}

		/// <summary>
		/// No eligibility or queue-length check is made here.
		/// </summary>
		public void AddToRecruitmentQueue(PieceSettings ps) {
			_recruiting.Add (new BuildQueueEntry {
				AmountBuilt = 0,
				settings = ps
			});
		}

		/// <summary>
		/// Eligible means a living non-settlement piece below full health, on a hex with a
		/// settlement, idle for the current and previous turn, whose type that settlement can
		/// recruit. Example: at turn 10, a piece that moved on turn 9 gives 10-9=1, which is less
		/// than 2, so it is ineligible. If it last moved on turn 8, it qualifies.
		/// </summary>
		public bool isEligibleForHealthRecharge() {
			bool eligible = !IsSettlement && IsAlive && _location != null && _location.status().HasSettlement && _health < _settings.Health;
			if (eligible) {
				if (_race.Map.TurnCount - _lastAttackedTurn < 2) {
					eligible = false;
				} else if (_race.Map.TurnCount - _lastDefendedTurn < 2) {
					eligible = false;
				} else if (_race.Map.TurnCount - _lastMovedTurn < 2) {
					eligible = false;
				}
			}
			if (eligible) {
				Piece settlement = _location.status().Settlement;
				eligible = settlement.racialAbleToRecruit().Contains(_settings);
			}
			return eligible;
		}

		/// <summary>
		/// Adds a tenth of full health by integer division, capped at full. Max 25 gives +2 per
		/// call (20 becomes 22); a max below 10 gives +0.
		/// </summary>
		public void rechargeHealth() {
			_health += _settings.Health / 10;
			if (_health > _settings.Health) {
				_health = _settings.Health;
			}
		}

		/// <summary>
		/// Every entry gains a turn of progress, but only the first recruitsPerTurn() finished
		/// entries that pass IsDeployAllowed are produced, in queue order. Others stay queued and
		/// keep accumulating. Removal happens after the loop because changing _recruiting inside
		/// foreach throws InvalidOperationException. Example: cap 1 with two finished entries: the
		/// first is created, the second waits for a later call.
		/// </summary>
		public void instantiateNewRecruits() {
			List<BuildQueueEntry> removeList = new List<BuildQueueEntry>(10);
			int recruits = 0;
			foreach (BuildQueueEntry bqe in _recruiting) {
				bqe.AmountBuilt++;

				if (recruits < recruitsPerTurn() && _location.IsDeployAllowed(_race) && (bqe.AmountBuilt >= bqe.settings.TurnsToBuild)) {
					_race.Map.createPiece(bqe.settings, _race, _location, null);
					removeList.Add (bqe);
					recruits++;
				}
			}
			foreach (BuildQueueEntry bqe in removeList) {
				_recruiting.Remove(bqe);
			}
			removeList.Clear();
		}
			
		internal bool hasActiveBuildQueue() {
			return _recruiting.Count > 0;
		}
		/// <summary>
		/// Base value only; upgrades do not change it.
		/// </summary>
		public int recruitsPerTurn() {
			return _settings.BaseRecruitsPerTurn;
		}

		/// <summary>
		/// Takes at most one step per call: it pathfinds from the current hex's beacon to the
		/// target's and steps to the route's second beacon, the first being the start. nextHex is
		/// set whenever the route has a next step, even if the move is then refused. The method
		/// returns true only if the step was taken. TargetLocation must be non-null. With the
		/// one-shot flag set, ally-occupied beacons get radius 0 for the pathfind and are set back
		/// to 1.0 afterwards.
		/// </summary>
		internal bool moveTowardsTargetLocation(ref Hex nextHex) {
			bool isMoving = false;
			if (IsAbleToMove()) {
				List<Pathfind.Beacon> blockingBeacons = null;
				if (_disableAllyOccupiedBeaconsOnNextPathFind) {
					blockingBeacons = _race.Map.setAllyAndFullOccupiedBeaconRadius (_race, 0.0f);
				}
				Pathfind.Pathfinder route = Location.Beacon.Graph.performImmediatePathfind (Location.Beacon, 
																							TargetLocation.Beacon, 
																							1.0f);
				if (_disableAllyOccupiedBeaconsOnNextPathFind) {
					foreach (Pathfind.Beacon b in blockingBeacons) {
						b.Radius = 1.0f;
					}
					_disableAllyOccupiedBeaconsOnNextPathFind = false;
				}
				List<Pathfind.Beacon> allsteps = route.route ();
				if (allsteps.Count > 1) {
					// Beacon positions are truncated to ints to index the hex grid.
					nextHex = _race.Map.hex ((int)allsteps [1].Position.X, (int)allsteps [1].Position.Y);
					Hex.OccupancyStatus stat = nextHex.status ();
					if (nextHex.IsMovePiecesToMeAllowed (_race, 1)) {
						assignTo (nextHex);
						isMoving = true;
					}

				}
			}
			return isMoving;
		}

		/// <summary>
		/// A piece that cannot be destroyed in an attack counts as a settlement.
		/// </summary>
		public bool IsSettlement {
			get {
				return !_settings.CanBeDestroyedInAttack;
			}
		}

		public bool hasUpgrade(PieceUpgradeSettings pieceUpgradeSettings) {
			return null != checkForActiveMatchingUpgrade(pieceUpgradeSettings);
		}

		/// <summary>
		/// Unlike recruits, every finished upgrade completes in the same call with no per-turn cap.
		/// Both caches are refreshed after each completion. Removal is deferred past the loop for
		/// the same reason as in instantiateNewRecruits.
		/// </summary>
		public void instantiateNewUpgrades() {
			List<BuildQueueUpgradeEntry> removeList = new List<BuildQueueUpgradeEntry>(10);
			foreach (BuildQueueUpgradeEntry bqu in _upgrading) {
				bqu.AmountBuilt++;

				if (bqu.AmountBuilt >= bqu.Upgrade.Settings.TurnsToBuild) {
					_upgrades.Add(bqu.Upgrade);
					computeAvailableUpgrades ();
					computeAvailableRacialAbleToRecruit ();
					removeList.Add (bqu);
				}
			}
			foreach (BuildQueueUpgradeEntry bqu in removeList) {
				_upgrading.Remove(bqu);
			}
			removeList.Clear();
		}
		/// <summary>
		/// Multiplies rather than adds: base 1.5 with upgrade multipliers 2 and 0.5 gives 1.5.
		/// </summary>
		public float DefenseMultiplier() {
			float mult = _settings.DefenseMultiplier;
			foreach (PieceUpgrade pu in _upgrades) {
				mult *= pu.Settings.DefenseMultiplier;
			}
			return mult;
		}
		/// <summary>
		/// True for upgrades currently purchasable or already owned; an unowned upgrade with unmet
		/// prerequisites gives false.
		/// </summary>
		public bool IsAllowedUpgradeForPiece(PieceUpgradeSettings pus) {
			foreach (PieceUpgrade pu in _availableUpgrades) {
				if (pu.Settings == pus) {
					return true;
				}
			}
			return hasUpgrade (pus);
		}

		/// <summary>
		/// After this, Attack, Defense and the queue methods would dereference null lists.
		/// </summary>
		public void Dispose() {
			_dictionaryOfPus = null;
			_upgrades = null;
			_availableUpgrades = null;
			_allUpgrades = null;
			_recruiting = null;
			_upgrading = null;
		}
			
		/// <summary>
		/// Returns upgrades that list p directly as a prerequisite, compared by resolved settings
		/// reference. Indirect dependents are excluded, and the break keeps each result to a single
		/// entry.
		/// </summary>
		public List<PieceUpgrade> downstreamUpgrades(PieceUpgrade p) {
			List<PieceUpgrade> ret = new List<PieceUpgrade>(10);
			foreach (PieceUpgrade pu in _allUpgrades) {
				if (pu.Settings.PrerequisiteUpgrades != null) {
					foreach (string prerequisiteName in pu.Settings.PrerequisiteUpgrades) {
						if (_dictionaryOfPus[prerequisiteName] == p.Settings) {
							ret.Add(pu);
							break;
						}
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// A non-settlement piece on a settlement hex uses SubtractsFromRecruitmentInSettlement
		/// instead of the base value, and upgrade amounts are added either way. Example: base 3,
		/// in-settlement 1, one upgrade +1 gives 2 on a settlement and 4 elsewhere.
		/// </summary>
		public int subtractsFromGold() {
			int sub = _settings.SubtractsFromRecruitment;
			if (!IsSettlement && _location != null && Location.status ().HasSettlement) {
				sub = _settings.SubtractsFromRecruitmentInSettlement;
			}
			foreach (PieceUpgrade pu in _upgrades) {
				sub += pu.Settings.SubtractsFromRecruitment;
			}
			return sub;
		}
		/// <summary>
		/// Appends to psgd's lists rather than replacing them, so a fresh PieceSaveGameData is
		/// expected. X and Y keep their defaults when there is no location, and target coordinates
		/// are written only when hasTargetLocation holds. Settings, queued items and upgrades are
		/// stored by name, matching how applySaveGameData resolves them.
		/// </summary>
		internal void populatePieceSaveGameData (PieceSaveGameData psgd)
		{
			psgd.Health = _health;
			if (_location != null) {
			psgd.X = _location.X;
			psgd.Y = _location.Y;
			}
			psgd.HasTargetLocation = hasTargetLocation ();
			if (hasTargetLocation ()) {
				psgd.TargetX = _targetLocation.X;
				psgd.TargetY = _targetLocation.Y;
			}
			psgd.SettingsName = _settings.Name;
			psgd.SpecialName = _specialName;

			psgd.LastMovedTurn = _lastMovedTurn;
			psgd.LastAttackedTurn = _lastAttackedTurn;
			psgd.LastDefendedTurn = _lastDefendedTurn;
			psgd.AmountMovedThisTurn = _amountMovedThisTurn;
			psgd.DisableAllyOccupiedBeaconsOnNextPathFind = _disableAllyOccupiedBeaconsOnNextPathFind;

			_recruiting.ForEach((bqe) => {
				psgd.BuildQueueEntry.Add(new BuildQueueEntrySaveGameData() {
					SettingsName = bqe.settings.Name,
					AmountBuilt = bqe.AmountBuilt
				});
			});
			_upgrading.ForEach((bque) => {
				psgd.BuildQueueUpgrade.Add(new BuildQueueUpgradeEntrySaveGameData() {
					SettingsName = bque.Upgrade.Settings.Name,
					AmountBuilt = bque.AmountBuilt
				});
			});

			_upgrades.ForEach((u) => {
				psgd.PieceUpgrade.Add(new PieceUpgradeSaveGameData() {
					SettingsNames = u.Settings.Name
				});
			});
		}
		
		/// <summary>
		/// Result of incrementFramesRenderedDead.
		/// </summary>
		public enum Visibility {
			Visible = 0,
			None
		}


	}
}
