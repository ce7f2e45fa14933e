/*
 * Plays the game's sound effects and background music through XNA audio and MediaPlayer, using one
 * shared instance that CreateInstance builds. The constructor loads every effect from the
 * ContentManager and stores each one under a short name in _sfiDictionary. Each effect is wrapped
 * in a SoundEffectExtender that owns one or five instances sharing a volume. Callers play, loop or
 * stop effects by name, and the pause, resume, stop and volume calls are passed on to every
 * wrapper. Songs are added one at a time, and because repeating is off, each song change moves
 * playback on to the next track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace StackLog
{
    public class SoundManager : IDisposable
    {
        /// <summary>
        /// Wraps one loaded SoundEffect together with a pool of playable instances. Single-instance
        /// sounds always use the first entry in _sfi. Multi-instance sounds let the same effect
        /// overlap with itself, up to _maxInstances copies.
        /// </summary>
        class SoundEffectExtender : IDisposable
        {
            bool _multiinstance;
            int _maxInstances = 5;
            float _volume;
            SoundEffect _soundEffect;
            List<SoundEffectInstance> _sfi;
            /// <summary>
            /// A single-instance sound gets exactly one instance. A multi-instance sound gets all
            /// _maxInstances (5) instances created up front, each starting at the given volume.
            /// </summary>
            public SoundEffectExtender(string path, ContentManager content,float volume, bool multi)
            {
                _soundEffect = content.Load<SoundEffect>(path);
                _multiinstance = multi;
                _volume = volume;
                _sfi = new List<SoundEffectInstance>(_maxInstances);
                if (!_multiinstance)
                {
                    _sfi.Add(createInstance());
                }
                else
                {
                    for (int i = 0; i != _maxInstances; ++i)
                    {
                        _sfi.Add(createInstance());
                    }
                }
            }
            /// <summary>
            /// Stores the volume so that instances created later start at it, and also applies it
            /// to every instance that already exists.
            /// </summary>
            public void Volume(float v)
            {
                _volume = v;
                foreach (SoundEffectInstance sfi in _sfi)
                {
                    sfi.Volume = v;
                }
            }
            SoundEffectInstance createInstance()
            {
                SoundEffectInstance sfi = _soundEffect.CreateInstance();
                sfi.Volume = _volume;
                return sfi;
            }
            /// <summary>
            /// Stops both playing and paused instances, which resets each one so the next Play
            /// starts from the beginning.
            /// </summary>
            public void Stop()
            {
                foreach (SoundEffectInstance sfi in _sfi)
                {
                    if (sfi.State == SoundState.Playing || sfi.State == SoundState.Paused)
                    {
                        sfi.Stop();
                    }
                }
            }

            /// <summary>
            /// Works only on the first instance. If it is stopped it starts looping from the start;
            /// if it is paused it resumes, now looping. If it is already playing, nothing happens,
            /// so repeated calls each frame do not restart the sound.
            /// </summary>
            public void PlayLooped()
            {
                switch (_sfi[0].State)
                {
                    case SoundState.Stopped:
                        if (!_sfi[0].IsLooped)
                        {
                            _sfi[0].IsLooped = true;
                        }
                        _sfi[0].Play();
                        break;
                    case SoundState.Paused:
                        if (!_sfi[0].IsLooped)
                        {
                            _sfi[0].IsLooped = true;
                        }
                        _sfi[0].Resume();
                        break;
                }


            }

            /// <summary>
            /// In multi mode, this finds the first stopped instance and plays it. A new instance is
            /// only created when none is stopped and the list holds fewer than _maxInstances. The
            /// full clip length is returned whether or not anything started, so callers can time
            /// events against it.
            /// </summary>
            public TimeSpan Play()
            {
                if (!_multiinstance)
                {
                    _sfi[0].Play();
                }
                else
                {
                    bool playwasCalled = false;
                    foreach (SoundEffectInstance sfi in _sfi)
                    {
                        if (sfi.State == SoundState.Stopped)
                        {
                            sfi.Play();
                            playwasCalled = true;
                            break;
                        }
                    }
                    if (!playwasCalled)
                    {
                        if (_sfi.Count < _maxInstances)
                        {
                            SoundEffectInstance newInstance = createInstance();
                            newInstance.Play();
                            _sfi.Add(newInstance);
                        }
                    }
                }
                return _soundEffect.Duration;
            }

            /// <summary>
            /// Only paused instances are resumed, so a sound that was stopped while paused stays
            /// silent.
            /// </summary>
            internal void ResumeAllCurrentSounds()
            {
                foreach (SoundEffectInstance sfi in _sfi)
                {
                    if (sfi.State == SoundState.Paused)
                    {
                        sfi.Resume();
                    }
                }
            }

            internal void PauseAllCurrentSounds()
            {
                foreach (SoundEffectInstance sfi in _sfi)
                {
                    if (sfi.State == SoundState.Playing)
                    {
                        sfi.Pause();
                    }
                }
            }

            /// <summary>
            /// Unlike Stop, this leaves paused instances in their paused state.
            /// </summary>
            internal void StopAllCurrentSounds()
            {
                foreach (SoundEffectInstance sfi in _sfi)
                {
                    if (sfi.State == SoundState.Playing)
                    {
                        sfi.Stop();
                    }
                }
            }

            /// <summary>
            /// Disposes and removes every instance. Play and PlayLooped index _sfi[0], so the
            /// wrapper must not be played after this.
            /// </summary>
            public void Dispose()
            {
                foreach (SoundEffectInstance sfi in _sfi)
                {
                    sfi.Dispose();
                }
                _sfi.Clear();
            }
        }


        /// <summary>
        /// Stays null until CreateInstance runs, so Instance() returns null before then.
        /// </summary>
        static SoundManager _instance;
        Dictionary<string, SoundEffectExtender> _sfiDictionary;
        ContentManager _content;
        /// <summary>
        /// A list of all the songs
        /// </summary>
        List<string> _allSongs;
        List<Song> _loadedSongs;  
        /// <summary>
        /// _allSongs and _loadedSongs grow together in addNewSongToList, so the same index refers
        /// to the same song in both lists.
        /// </summary>
        int _musicTrack; //index into above ^^
        string _currentSong;

        Random _random;
        /// <summary>
        /// The field initializers set both volumes to 0.5 first; this body then raises them to
        /// 0.75. _sfxVolume has to be set before addRegisteredSounds, because each wrapper takes
        /// its starting volume from it. Repeating is turned off so that the end of a song raises
        /// ActiveSongChanged, which advances to the next track.
        /// </summary>
        SoundManager(ContentManager content)
        {
            _content = content;
            _random = new Random();
            _sfxVolume = 0.75f;
            MusicVolume(0.75f);
            _sfiDictionary = new Dictionary<string, SoundEffectExtender>();
            _allSongs = new List<string>(10);
            _loadedSongs = new List<Song>(10);
            addRegisteredSounds();
            MediaPlayer.ActiveSongChanged += MediaPlayer_ActiveSongChanged;
            MediaPlayer.IsRepeating = false;
        }

        float _sfxVolume = 0.5f;
        float _musicVolume = 0.5f;
        bool _playMusic = true;
        public static SoundManager Instance()
        {
            return _instance;
        }
		/// <summary>
		/// Calling this again replaces the shared instance with a new one and reloads every sound.
		/// </summary>
		public static void CreateInstance(ContentManager content)
		{
			_instance = new SoundManager(content);
		}
        public float MusicVolume()
        {
            return _musicVolume;
        }
        public void MusicVolume(float v)
        {
            _musicVolume = v;
            MediaPlayer.Volume = v;
        }
        /// <summary>
        /// Pushes the new volume into every registered wrapper, so both playing and idle instances
        /// change together.
        /// </summary>
        public void SfxVolume(float v)
        {
            _sfxVolume = v;
            foreach (KeyValuePair<string, SoundEffectExtender> pair in _sfiDictionary)
            {
                pair.Value.Volume(_sfxVolume);
            }
        }
        public float SfxVolume()
        {
            return _sfxVolume;
        }

        /// <summary>
        /// Registers all sounds to the sfiDictionary for reference when 
        /// playing/stopping sounds
        /// </summary>
        private void addRegisteredSounds()
        {
            addSound("dragon_flap", "sounds/Batflaploop", false);
            addSound("heal", "sounds/heal", false);
            addSound("take_damage", "sounds/dragon_hurt", false);
            addSound("menu_highlight", "sounds/menu_highlight", true);
            addSound("menu_select", "sounds/menu_select", false);
            addSound("menu_back", "sounds/menu_back", false);
            addSound("gryphon_die", "sounds/gryphon_die", false);
            addSound("knight_die", "sounds/knight_die", false);
            addSound("pickup_mana", "sounds/pickup_mana", false);
            addSound("shield", "sounds/shield", false);
            addSound("spell_cast", "sounds/spell_cast", false);
            addSound("spell_run_out", "sounds/spell_run_out", false);
            addSound("bomb_explode", "sounds/Wexplo1", true);
            addSound("boss_die", "sounds/boss_die", false);
            addSound("boss_loop", "sounds/boss_loop", false);
            addSound("fire_cannon", "sounds/fire_cannon", false);
            addSound("extra_life", "sounds/extra_life", false);
            addSound("wipeout_enemies", "sounds/wipeout_enemies", false);
            addSound("cloud_death", "sounds/cloud_death", false);
            addSound("ballista_die", "sounds/ballista_die", false);
            addSound("knight_foot_die", "sounds/knight_foot_die", false);
            addSound("lightning_fire", "sounds/lightning_fire", false);
            addSound("bow_fire", "sounds/bow_fire", false);
            addSound("magic_birth", "sounds/magic_birth", false);
            addSound("zombie_death", "sounds/zombie_death", false);
            addSound("wolf_death", "sounds/wolf_death", false);
            addSound("mounted_knight_death", "sounds/mounted_knight_death", false);
            addSound("skeleton_death", "sounds/skeleton_death", false);
            addSound("spider_death", "sounds/spider_death", false);
            addSound("manda_welcome", "sounds/manda_welcome", false);
            addSound("manda_map", "sounds/manda_map", false);
            addSound("manda_endturn", "sounds/manda_endturn", false);
            addSound("manda_reinforcements1", "sounds/manda_reinforcements1", false);
            addSound("manda_reinforcements2", "sounds/manda_reinforcements2", false);
            addSound("manda_reinforcements3", "sounds/manda_reinforcements3", false);
            addSound("manda_moveandattack", "sounds/manda_moveandattack", false);
            addSound("manda_examinestack", "sounds/manda_examinestack", false);
            addSound("manda_reinforcements4", "sounds/manda_reinforcements4", false);
            addSound("manda_attacking", "sounds/manda_attacking", false);
            addSound("bnp_welcome", "sounds/bnp_welcome", false);
            addSound("bnp_settlementviewinfo", "sounds/bnp_settlementviewinfo", false);
            addSound("bnp_settlementupgrade", "sounds/bnp_settlementupgrade", false);
            addSound("bnp_settlementknightgreyout", "sounds/bnp_settlementknightgreyout", false);
            addSound("bnp_settlementtwospearmen", "sounds/bnp_settlementtwospearmen", false);
            addSound("bnp_settlementthreespearmen", "sounds/bnp_settlementthreespearmen", false);
            addSound("bnp_endtutorial", "sounds/bnp_endtutorial", false);

        }
        /// <summary>
        /// Dictionary.Add throws an ArgumentException if a name is registered twice. The content is
        /// loaded right away, so a missing asset fails during construction.
        /// </summary>
        private void addSound(string name, string path, bool multiinstance)
        {
            _sfiDictionary.Add(name, new SoundEffectExtender(path, _content,_sfxVolume, multiinstance));
        }

        public void PauseAllCurrentSounds()
        {
            foreach (KeyValuePair<string, SoundEffectExtender> pair in _sfiDictionary)
            {
                pair.Value.PauseAllCurrentSounds();
            }
        }

        public void ResumeAllCurrentSounds()
        {
            foreach (KeyValuePair<string, SoundEffectExtender> pair in _sfiDictionary)
            {
                pair.Value.ResumeAllCurrentSounds();
            }
        }
        internal void StopAllCurrentSounds()
        {
             foreach (KeyValuePair<string, SoundEffectExtender> pair in _sfiDictionary)
            {
                pair.Value.StopAllCurrentSounds();
            }
        }
        /// <summary>
        /// An empty name plays nothing and returns TimeSpan.Zero. An unregistered name throws a
        /// KeyNotFoundException from the dictionary, and a null name throws when its Length is
        /// read.
        /// </summary>
        public TimeSpan PlaySound(string sound)
        {
            if (sound.Length > 0)
            {
                return _sfiDictionary[sound].Play();
            }
            return TimeSpan.Zero;
        }
        public void PlaySoundLooped(string sound)
        {
            if (sound.Length > 0)
            {
                _sfiDictionary[sound].PlayLooped();
            }
        }
        public void StopSound(string sound)
        {
            if (sound.Length > 0)
            {
                _sfiDictionary[sound].Stop();
            }
        }
        public void Dispose()
        {
        }


        /// <summary>
        /// The track is only switched when the game controls the media player and the index is
        /// inside the song list. For example, with 3 songs, i = 3 is ignored. Any exception
        /// MediaPlayer.Play throws is caught and dropped, so _musicTrack may already point at a
        /// track that did not start.
        /// </summary>
        public void PlayMusicTrack(int i)
        {
            Console.WriteLine("PlayMusicTrack {0} (count={1})", i, _allSongs.Count);
            try
            {
                if (MediaPlayer.GameHasControl && i < _allSongs.Count && i >= 0)
                {                    
                    _musicTrack = i;
                    MediaPlayer.Play(_loadedSongs[i]);
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// This advances only when nothing is playing, so the change caused by starting a song does
        /// not skip ahead. With 3 songs and _musicTrack at 2, the index becomes 3, wraps to 0, and
        /// the first song plays.
        /// </summary>
        private void MediaPlayer_ActiveSongChanged(object sender, EventArgs e)
        {
            Console.WriteLine("MediaPlayer_ActiveSongChanged has occured (count {0})", _allSongs.Count);
            if (MediaPlayer.GameHasControl && !isPlayingASong())
            {
                int songCount = _allSongs.Count;
                if (songCount > 0)
                {
                    ++_musicTrack;
                    if (_musicTrack >= songCount)
                    {
                        _musicTrack = 0;
                    }
                    PlayMusicTrack(_musicTrack);
                }
            }
        }

        /// <summary>
        /// The song is loaded as soon as it is added, and its name and Song object are appended in
        /// matching order.
        /// </summary>
        public void addNewSongToList(string s)
        {
            _allSongs.Add(s);
            Song newSong = _content.Load<Song>(s);
            _loadedSongs.Add(newSong);
        }

        public bool isPlayingASong()
        {
            return MediaPlayer.State == MediaState.Playing;
        }


    }
}
