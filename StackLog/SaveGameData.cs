/*
 * Plain data containers for a saved game: a SaveGameData holds one RaceSaveGameData per race. Each
 * race holds PieceSaveGameData for placed and to-be-placed pieces, and each piece names its
 * settings, queued work and upgrades by string. The constructors create the piece, race and
 * variable lists so saving code can append directly. matchRace finds a race's entry by colour.
 */
using System.Collections.Generic;
using System;

namespace StackLog
{
	public class BuildQueueEntrySaveGameData {
		public string SettingsName;
		public int AmountBuilt;
	}
	public class BuildQueueUpgradeEntrySaveGameData {
		public string SettingsName;
		public int AmountBuilt;
	}
	public class PieceUpgradeSaveGameData {
		/// <summary>
		/// One upgrade's settings name per entry.
		/// </summary>
		public string SettingsNames;
	}

	public class PieceSaveGameData {
		public int Health;
		public int X;
		public int Y;
		public int TargetX;
		public int TargetY;
		public string SettingsName;
		/// <summary>
		/// Filled by populatePieceSaveGameData; these names are resolved against the piece's
		/// recruitable types and upgrades on load.
		/// </summary>
		public List<BuildQueueEntrySaveGameData> BuildQueueEntry;
		public List<BuildQueueUpgradeEntrySaveGameData> BuildQueueUpgrade;
		public List<PieceUpgradeSaveGameData> PieceUpgrade;
		public string SpecialName;
		public int LastMovedTurn;
		public int LastAttackedTurn;
		public int AmountMovedThisTurn;
		/// <summary>
		/// When false, TargetX and TargetY are left unset by populatePieceSaveGameData.
		/// </summary>
		public bool HasTargetLocation;
		public bool DisableAllyOccupiedBeaconsOnNextPathFind;
		public int LastDefendedTurn;

		public PieceSaveGameData () {
			BuildQueueEntry = new List<BuildQueueEntrySaveGameData> ();
			BuildQueueUpgrade = new List<BuildQueueUpgradeEntrySaveGameData> ();
			PieceUpgrade = new List<PieceUpgradeSaveGameData> ();

		}

		}
    public class RaceSaveGameData {
		public StackGameSettings.MapSettings.PlayerType PlayerType;
		public StackGameSettings.HexSettings.RaceColour Colour;
		/// <summary>
		/// Pieces already on the map, as opposed to ToBePlacedPiece.
		/// </summary>
		public List<PieceSaveGameData> Piece;
		public List<PieceSaveGameData> ToBePlacedPiece;
		public int Gold;
		public RaceStatistics Statistics;
		public bool HasDetectedTheEnemy;
		public List<StackGameSettings.MapSettings.Action> Actions;
		public StackGameSettings.MapSettings.Strategy CurrentStrategy;
		public int StartingPieceCount;
		public bool HasWon;

		public RaceSaveGameData() {
			Piece = new List<PieceSaveGameData> ();
			ToBePlacedPiece = new List<PieceSaveGameData> ();
		}
    }

 
	public class SaveGameData
	{
		public string Filename;
	        public DateTime SaveTime;
		public string PlayerTag;
		public string CampaignSettings;
		public string MapSettings;
		public List<RaceSaveGameData>Race;
		public List<string> SetVariablesToTrue;
		public List<string> SetVariablesToFalse;
		public int VoiceOverStage;
		public bool InMenus;

		public SaveGameData () {
			Race = new List<RaceSaveGameData> ();
			SetVariablesToTrue = new List<string> (10);
			SetVariablesToFalse = new List<string> (10);
		}
		public int WhosTurn {
			get;
			set;
		}

		/// <summary>
		/// Linear search returning the first race entry with that colour, or null.
		/// </summary>
		internal RaceSaveGameData matchRace (StackGameSettings.HexSettings.RaceColour colour)
		{
			foreach (RaceSaveGameData savedRaceData in Race) {
				if (savedRaceData.Colour == colour) {
					return savedRaceData;
				}
			}
			return null;
		}

		public int TurnCount {
			get;
			set;
		}
	}
	/// <summary>
	/// Orders saves by ascending SaveTime, oldest first.
	/// </summary>
	public class SaveGameDataRecentComparer : IComparer<SaveGameData> {
		public int Compare (SaveGameData x, SaveGameData y)
		{
			return x.SaveTime.CompareTo (y.SaveTime);
		}
	}
}
