/*
 * Holds one campaign: its settings loaded through the content manager, the map currently being
 * played, and the global variable pool seeded from those settings. A map is chosen either by menu
 * flow (setMapOnFlow) or by settings path when restoring a save (setMapOnSettings). Each map
 * definition ties a flow to a map settings path and a voice-over script. Loading a saved game
 * builds a fresh campaign, picks its map, then overrides global variables with the saved values,
 * so the save's values win over the campaign defaults.
 */
namespace StackLog
{
    using Microsoft.Xna.Framework.Content;
    using StackGameSettings;

    /// <summary>
    /// Define the campaign settings that are needed and defined for this Map screen - preloading the Map combinations.
    /// </summary>
    public class Campaign
    {
        /// <summary>
        /// Retrieve the current map, if it has been set.
        /// </summary>
        public Map CurrentMap { get { return _currentMap; } }
        public bool AutoSaveRequired { get; set; }

        private CampaignSettings _settings;
        /// <summary>
        /// Kept so a save game can record which campaign settings to reload.
        /// </summary>
        private string _settingsLocation;
        private Map _currentMap;

        /// <summary>
        /// Campaign settings.
        /// </summary>
        /// <param name="settings">settings location.</param>
        /// <param name="content">manager to load maps associated with the campaign.</param>
        public Campaign(string settings, ContentManager content)
        {
            _settingsLocation = settings;
            _settings = content.Load<CampaignSettings>(settings);

            // The pool is recreated before seeding, so constructing a campaign starts from only
            // this campaign's defaults.
            StorageManager.Instance().createNewGlobalVariablePool();
            _settings.TrueGlobalVariables.ForEach(s => StorageManager.Instance().addGlobalVariableToPool(s, true));
            _settings.FalseGlobalVariables.ForEach(s => StorageManager.Instance().addGlobalVariableToPool(s, false));

            AutoSaveRequired = false;
        }

        /// <summary>
        /// Initialise the state at the transition between Screens.
        /// </summary>
        /// <param name="flow">keyword defining the new screen location.</param>
        public string setMapOnFlow(MenuSettings.FlowControl flow, ContentManager content)
        {
            // Cleared first so a flow with no matching map leaves no map and returns null; with
            // duplicate flows the first definition wins.
            _currentMap = null;
            foreach (CampaignSettings.MapDefinition mapDefinition in _settings.Maps)
            {
                if (mapDefinition.Flow == flow)
                {
                    _currentMap = new Map(mapDefinition.Settings, content, this);
                    return mapDefinition.VoiceOverScript;
                }
            }
            return null;
        }

        public void populateSaveGame(SaveGameData sgd)
        {
            sgd.CampaignSettings = _settingsLocation;
            _currentMap.populateSaveGame(sgd);
        }

        public MenuSettings.FlowControl setMapOnSettings(string settingsPath, ContentManager content, SaveGameData sgd)
        {
            // TOTAL is returned when no definition has this settings path, and the current map is
            // then null.
            MenuSettings.FlowControl flow = MenuSettings.FlowControl.TOTAL;
            _currentMap = null;
            foreach (CampaignSettings.MapDefinition mapDefinition in _settings.Maps)
            {
                if (mapDefinition.Settings == settingsPath)
                {
                    flow = mapDefinition.Flow;
                    _currentMap = new Map(mapDefinition.Settings, content, this, sgd);
                    break;
                }
            }
            return flow;
        }
        public string voiceOverForFlow(MenuSettings.FlowControl flow)
        {
            foreach (CampaignSettings.MapDefinition mapDefinition in _settings.Maps)
            {
                if (mapDefinition.Flow == flow)
                {
                    return mapDefinition.VoiceOverScript;
                }
            }
            // Unlike setMapOnFlow, an unmatched flow gives an empty string here rather than null.
            return string.Empty;
        }
        public bool wantsAutoSave()
        {
            return _settings.WantsAutoSave;
        }

        public static void loadSavedGameCampaign(ContentManager content, SaveGameData saveGameData, 
            out Campaign campaign, out MenuSettings.FlowControl flow)
        {
            campaign = new Campaign(saveGameData.CampaignSettings, content);
            flow = campaign.setMapOnSettings(saveGameData.MapSettings, content, saveGameData);
            // Saved values are applied after the constructor has recreated and seeded the pool;
            // doing it earlier would let the defaults overwrite them.
            foreach (string globalVariable in saveGameData.SetVariablesToTrue)
            {
                StorageManager.Instance().setGlobalVariable(globalVariable, true);
            }
            foreach (string globalVariable in saveGameData.SetVariablesToFalse)
            {
                StorageManager.Instance().setGlobalVariable(globalVariable, false);
            }
        }
    }
}
