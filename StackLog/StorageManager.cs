/*
 * Keeps one shared manager that owns the chosen storage device, the saved games read from it, the
 * options file and a pool of named boolean game variables. CreateInstance must run before Instance
 * returns anything; setting Player hooks sign-in so the device selector is shown, and the selector
 * callback stores the device, reads every save and applies stored options. Saves and options are
 * written as XML into one fixed container, and global variables are copied into each save. Storage
 * errors are swallowed throughout, so with no device or a failed open nothing is read or written.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;
using System.Xml.Serialization;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using System.Globalization;
using StackGameSettings;
using Pathfind;

namespace StackLog
{
    public class StorageManager : IDisposable
    {
        //  so it can be a Singleton
        private static StorageManager _instance;

        /// <summary>
        /// Private so instances come only from CreateInstance, which replaces the shared instance
        /// on each call; the variable pool is created here because it must exist before any
        /// variable is added.
        /// </summary>
        private StorageManager()
        {
            createNewGlobalVariablePool();
        }

        static StorageManager()
        {
        }

        public void createNewGlobalVariablePool()
        {
            // Replaces the dictionary, dropping every variable set so far; also run on sign-out.
            _globalVariable = new Dictionary<string, bool>(10);
        }

        public void Dispose()
        {
        }

        #region Storage container management

        /// <summary>
        /// Passes this manager as async state so the static ShowStorageCallback can store the
        /// device on it; an exception while starting the selector is swallowed and leaves no
        /// device.
        /// </summary>
        public void BeginShowSelector()
        {
            try
            {
                StorageDevice.BeginShowSelector(ShowStorageCallback, this);
            }
            catch
            {
            }
        }

        public bool HasStorageDevice()
        {
            return (_storageDevice != null);
        }

        /// <summary>
        /// Null until the selector callback completes and again after playerSignedOut; every read
        /// and write checks it first.
        /// </summary>
        private StorageDevice _storageDevice;
        private PlayerIndex _player;

        public PlayerIndex Player
        {
            get { return _player; }
            // The SignedIn handler is removed before it is added, so it is held once however often
            // the player is set.
            set
            {
                _player = value;
                SignedInGamer.SignedIn -= new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
                SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
            }
        }

        public void playerSignedOut()
        {
            // Clearing the device makes later saves and option writes skip storage until a new
            // selector completes.
            _storageDevice = null;
            createNewGlobalVariablePool();
        }


        /// <summary>
        /// Handles any sign-in without checking which player signed in, shows the selector only
        /// while no device is held, and goes through Instance() rather than this.
        /// </summary>
        private void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            if (!HasStorageDevice())
            {
                Instance().BeginShowSelector();
            }
        }

        /// <summary>
        /// Returns the first signed-in gamer whose PlayerIndex matches Player, or null when none
        /// does or enumeration throws.
        /// </summary>
        public SignedInGamer getSignedInGamer()
        {
            try
            {
                foreach (SignedInGamer signedInGamer in Gamer.SignedInGamers)
                {
                    if (signedInGamer.PlayerIndex == _player)
                    {
                        return signedInGamer;
                    }
                }
            }
            catch { }

            return null;
        }

        #endregion

        #region Singleton Management
        public static StorageManager Instance()
        {
            return _instance;
        }

        public static void CreateInstance()
        {
            _instance = new StorageManager();
        }
        #endregion

        #region Saving
        public enum SaveType
        {
            Autosave, UserSave
        }

        public string persistGame(SaveGameData saveGame, SaveType saveType)
        {
            // Autosaves always reuse one name and overwrite each other; user saves are stamped to
            // the second with the invariant culture, so two user saves in the same second share a
            // file.
            string filename = saveType == SaveType.Autosave ? "autosave.sav" :
                String.Format("HordeOfTheDamned-{0}.sav", DateTime.Now.ToString("yyyyMMddTHHmmss", 
                CultureInfo.InvariantCulture));

            // Without a device the name is still returned though nothing was written, and the same
            // holds when any step below throws.
            if (_storageDevice != null)
            {
                try
                {
                    // Open a storage container.
                    using (StorageContainer container = OpenContainer(_storageDevice, "HordeOfTheDamned"))
                    {
                        // Name and time are set on the passed object before writing, so they go
                        // into the file and stay on the in-memory copy.
                        saveGame.Filename = filename;
                        saveGame.SaveTime = DateTime.Now;

                        // Each global variable is appended to the true or false list by its
                        // current value; the lists are not cleared first, so they keep whatever
                        // the caller already put in them.
                        foreach (KeyValuePair<string, bool> pair in _globalVariable)
                        {
                            if (pair.Value)
                            {
                                saveGame.SetVariablesToTrue.Add(pair.Key);
                            }
                            else
                            {
                                saveGame.SetVariablesToFalse.Add(pair.Key);
                            }
                        }

                        using (Stream stream = container.OpenFile(filename, FileMode.Create))
                        {
                            // The extra types tell XmlSerializer about save-data classes that the
                            // declared member types do not name; enumerateSavedGames builds its
                            // serializer with the same list so saved files read back.
                            XmlSerializer serializer = new XmlSerializer(typeof(SaveGameData),
                                new Type[] {typeof(RaceSaveGameData), typeof(PieceSaveGameData), 
                                    typeof(PieceUpgradeSaveGameData), typeof(PieceUpgradeSaveGameData),
                                    typeof(BuildQueueEntrySaveGameData),
                                    typeof(BuildQueueUpgradeEntrySaveGameData)});
                            serializer.Serialize(stream, saveGame);
                            // The save is added to the in-memory list only after serializing
                            // succeeds, which lets it be found without enumerating the container
                            // again; an entry for the file it overwrote is dropped.
                            _savedGames.RemoveAll(g => g.Filename == filename);
                            _savedGames.Add(saveGame);
                        }
                    }
                }
                catch (Exception)
                {
                    //  Exceptions can occur, especially due to corrupt drives, but failure to save is OK.
                }
            }

            return filename;
        }

        /// <summary>
        /// Blocks the calling thread until the container opens, then closes the wait handle. On any
        /// exception it returns null, and a caller's later use of that null throws inside the
        /// caller's own try, so the operation is skipped.
        /// </summary>
        private static StorageContainer OpenContainer(StorageDevice storageDevice, string saveGameName)
        {
            try
            {
                IAsyncResult result = storageDevice.BeginOpenContainer(saveGameName, null, null);

                // Wait for the WaitHandle to become signaled.
                result.AsyncWaitHandle.WaitOne();

                StorageContainer container = storageDevice.EndOpenContainer(result);

                // Close the wait handle.
                result.AsyncWaitHandle.Close();

                return container;
            }
            catch
            {
            }
            return null;
        }
        #endregion

        #region Loading
        /// <summary>
        /// Static because the selector calls it with only the async result; the manager comes back
        /// from AsyncState. The device is stored before enumerateSavedGames and loadOptions run,
        /// since both open the container from it, and any exception ends the sequence silently.
        /// </summary>
        public static void ShowStorageCallback(IAsyncResult state)
        {
            if (state != null && state.IsCompleted)
            {
                try
                {
                    StorageManager sm = (StorageManager)state.AsyncState;
                    sm._storageDevice = StorageDevice.EndShowSelector(state);
                    sm.enumerateSavedGames();
                    sm.loadOptions();
                }
                catch { }
            }
        }

        private void enumerateSavedGames()
        {
            // The list is replaced before the container is opened, so it is empty rather than null
            // if opening or listing fails, and earlier entries are dropped.
            _savedGames = new List<SaveGameData>(10);
            try
            {
                using (StorageContainer container = OpenContainer(_storageDevice, "HordeOfTheDamned"))
                {
                    string[] filenames = container.GetFileNames();
                    foreach (string filename in filenames)
                    {
                        Console.WriteLine("Saved game name {0}", filename);

                        // Only names longer than four characters ending in ".sav", matched
                        // case-sensitively, are read, so the options file is skipped.
                        if (filename.Length > 4 && filename.Substring(filename.Length - 4, 4) == ".sav")
                        {
                            try
                            {
                                using (Stream stream = container.OpenFile(filename, FileMode.Open))
                                {
                                    // Convert the saved game file back into an object.
                                    XmlSerializer serializer = new XmlSerializer(typeof(SaveGameData),
                                        new Type[] {typeof(RaceSaveGameData), typeof(PieceSaveGameData), 
                                    typeof(PieceUpgradeSaveGameData), typeof(PieceUpgradeSaveGameData),
                                    typeof(BuildQueueEntrySaveGameData),
                                    typeof(BuildQueueUpgradeEntrySaveGameData)});
                                    // Deserialize reports malformed XML as
                                    // InvalidOperationException, which the per-file catch logs and
                                    // skips; other exceptions reach the outer catch and end the
                                    // scan with the files read so far.
                                    SaveGameData data = (SaveGameData)serializer.Deserialize(stream);

                                    _savedGames.Add(data);
                                }
                            }
                            catch (InvalidOperationException e)
                            {
                                Console.WriteLine("Error in the XML {0}", e.Message);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null when no list was read, no gamer matches Player, or that gamer has no saves;
        /// otherwise the last game in the order SaveGameDataRecentComparer sorts by.
        /// </summary>
        public SaveGameData latestSignedInPlayerGame()
        {
            //  can't be if the gamer isn't signed in...
            if (_savedGames == null)
            {
                return null;
            }

            List<SaveGameData> gamerGames = new List<SaveGameData>();
            SignedInGamer gamer = getSignedInGamer();
            
            if (gamer == null)
            {
                return null;
            }

            foreach (SaveGameData game in _savedGames)
            {
                // Saves are matched to the gamer by comparing PlayerTag with the gamer tag.
                if (game.PlayerTag == gamer.Gamertag)
                {
                    gamerGames.Add(game);
                }
            }

            if (gamerGames.Count == 0)
            {
                return null;
            }
            else
            {
                SaveGameDataRecentComparer comparer = new SaveGameDataRecentComparer();
                gamerGames.Sort(comparer);
                return gamerGames.Last();
            }
        }

        /// <summary>
        /// Same filter as latestSignedInPlayerGame, but returns every match in reverse comparer
        /// order, so its first element is the game that method returns; no matches give null, not
        /// an empty list.
        /// </summary>
        public List<SaveGameData> signedInGamerSavedGames()
        {
            //  can't be if the gamer isn't signed in...
            if (_savedGames == null)
            {
                return null;
            }

            List<SaveGameData> gamerGames = new List<SaveGameData>();
            SignedInGamer gamer = getSignedInGamer();

            if (gamer == null)
            {
                return null;
            }

            foreach (SaveGameData game in _savedGames)
            {
                if (game.PlayerTag == gamer.Gamertag)
                {
                    gamerGames.Add(game);
                }
            }

            if (gamerGames.Count == 0)
            {
                return null;
            }
            else
            {
                SaveGameDataRecentComparer comparer = new SaveGameDataRecentComparer();
                gamerGames.Sort(comparer);
                gamerGames.Reverse();
                return gamerGames;
            }

        }
        #endregion

        #region Game level created variables
        public bool globalVariable(string name)
        {
            // Throws KeyNotFoundException for a name not added or set since the pool was last
            // recreated.
            return _globalVariable[name];
        }

        public void setGlobalVariable(string name, bool newValue)
        {
            // Adds the name if missing, otherwise overwrites its value.
            _globalVariable[name] = newValue;
        }

        public void addGlobalVariableToPool(string name, bool value)
        {
            // Throws ArgumentException if the name is already in the pool.
            _globalVariable.Add(name, value);
        }
        private Dictionary<string, bool> _globalVariable;

        #endregion

        #region list of persisted games
        /// <summary>
        /// Null until the first selector callback; both getters treat null as nothing read yet.
        /// </summary>
        List<SaveGameData> _savedGames;
        #endregion

        #region Options management

        /// <summary>
        /// Needs a device; a missing options file leaves the current volumes unchanged, otherwise
        /// the stored music and effect volumes are passed to the sound manager.
        /// </summary>
        public void loadOptions()
        {
            if (_storageDevice != null)
            {
                try
                {
                    using (StorageContainer container = OpenContainer(_storageDevice, "HordeOfTheDamned"))
                    {
                        string filename = "HordeOfTheDamnedOptions.opt";

                        if (container.FileExists(filename))
                        {
                            using (Stream stream = container.OpenFile(filename, FileMode.Open))
                            {
                                // Convert the preferences file back into an object.
                                XmlSerializer serializer = new XmlSerializer(typeof(OptionsData));
                                OptionsData data = (OptionsData)serializer.Deserialize(stream);

                                SoundManager.Instance().MusicVolume(data.MusicVolume);
                                SoundManager.Instance().SfxVolume(data.SfxVolume);
                            }
                        }

                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// FileMode.Create replaces any previous options file; without a device, or on any storage
        /// error, nothing is written.
        /// </summary>
        public void persistOptions(OptionsData options)
        {
            if (_storageDevice != null)
            {
                try
                {
                    // Open a storage container.
                    using (StorageContainer container = OpenContainer(_storageDevice, "HordeOfTheDamned"))
                    {
                        // Open a file.
                        using (Stream stream = container.OpenFile("HordeOfTheDamnedOptions.opt",
                            FileMode.Create))
                        {
                            XmlSerializer serializer = new
                                XmlSerializer(typeof(OptionsData));
                            serializer.Serialize(stream, options);
                        }
                    }
                }
                catch { }

            }

        }

        #endregion

        #region Set map
        public void saveMap(MapSettings map)
        {
        }

        #endregion
    }
}
