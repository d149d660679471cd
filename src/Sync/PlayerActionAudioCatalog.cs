/*
 * Supplies the audio clips used to voice player actions and plays them, either locally or at a
 * world position. Clips owned by the game are read out of private fields on game components
 * through Harmony field refs, with FieldInfo reflection as a fallback, and are cached in static
 * fields. Ready fills that cache, doing its lookups at most once every two seconds, and the
 * getters for game clips call it while their clip is still missing. Clips the game does not expose
 * are synthesized from seeded noise and sine waves on first use. ClipFor maps a PlayerSoundKind to
 * one of these clips, and PlayLocalOneShot, PlayLocalCatch and PlayWorldGoldAt play the result;
 * failures are logged once per key through WarnOnce.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;
using PlayerSoundKind = SailwindCoop.Net.PlayerSoundKind;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// All state lives in static fields, so every caller shares one cache and one local audio
    /// source.
    /// </summary>
    internal static class PlayerActionAudioCatalog
    {
        /// <summary>
        /// Sample rate shared by every procedural clip: each builder sizes its buffer as rate ×
        /// duration and turns sample index i into seconds as i / rate, e.g. 0.42 s × 22050 = 9261
        /// samples for the splash.
        /// </summary>
        private const int ProceduralSampleRate = 22050;
        /// <summary>
        /// Unscaled time before which Ready skips its lookups and returns the last _hasAnyCore;
        /// each real attempt pushes it two seconds ahead.
        /// </summary>
        private static float _retryAt;
        /// <summary>
        /// True once both mouth sources, the exhale clip and the pour clip exist and the boat
        /// splash has been checked; together with AllOptionalClipsCached it lets Ready return true
        /// without doing any work.
        /// </summary>
        private static bool _coreReady;
        /// <summary>
        /// True when at least one of the eat, drink, exhale or pour clips is cached; this is what
        /// Ready returns from a throttled or partial attempt.
        /// </summary>
        private static bool _hasAnyCore;
        /// <summary>
        /// Set once a BoatSplash source with a clip has been examined, whether or not that clip was
        /// kept; it stops further splash searches and lets SplashClip settle on the procedural
        /// fallback.
        /// </summary>
        private static bool _splashChecked;
        /// <summary>
        /// Marks that the prefab directory was walked; it is set only when the directory is
        /// non-empty, so a directory that is not yet loaded gets scanned on a later attempt.
        /// </summary>
        private static bool _prefabOptionalScanned;
        /// <summary>
        /// Limits the "clips cached" info line to one per readiness; it is cleared whenever a mouth
        /// source goes missing, so a fresh scene logs again.
        /// </summary>
        private static bool _loggedReady;
        private static AudioClip _eatClip, _drinkClip, _pourClip, _exhaleClip, _splashClip;
        /// <summary>
        /// Synthesized splash used when the game's boat splash clip is missing or was rejected.
        /// </summary>
        private static AudioClip _proceduralSplash;
        private static AudioClip _clinkClip, _clapClip;
        private static AudioClip _pipeInhaleClip, _pipeSparkClip;
        /// <summary>
        /// Indexed by the UISounds enum value in UiClip.
        /// </summary>
        private static AudioClip[] _uiSounds;
        private static AudioClip[] _parchmentClips;
        private static AudioClip[] _writingClips;
        private static AudioClip _parchmentOpenClip;
        private static AudioClip _parchmentCloseClip;
        private static AudioClip _rodReelClip;
        private static AudioClip _broomClip;
        private static AudioClip _winchClip;
        private static AudioClip _oarClip;
        private static AudioClip _yawnClip;
        private static AudioClip _snoreClip;
        private static AudioClip _stomachGrowlClip;
        private static AudioClip _catchClip;
        private static AudioClip _goldClip;
        /// <summary>
        /// Shared 2D source for local one-shots, created by EnsureLocalSource.
        /// </summary>
        private static AudioSource _localSource;

        /// <summary>
        /// Direct accessors to private game fields. InitAudioFieldRef turns a failed lookup into
        /// null, and each read site then falls back to the FieldInfo of the same name declared
        /// below.
        /// </summary>
        private static readonly AccessTools.FieldRef<MouthCol, AudioSource> MouthEatRef =
            InitAudioFieldRef<MouthCol, AudioSource>("eatAudio");
        private static readonly AccessTools.FieldRef<MouthCol, AudioSource> MouthDrinkRef =
            InitAudioFieldRef<MouthCol, AudioSource>("drinkAudio");
        private static readonly AccessTools.FieldRef<PipeExhaleEffect, AudioSource> ExhaleAudioRef =
            InitAudioFieldRef<PipeExhaleEffect, AudioSource>("audio");
        private static readonly AccessTools.FieldRef<UISoundPlayer, AudioClip> UiPourRef =
            InitAudioFieldRef<UISoundPlayer, AudioClip>("liquidPour");
        private static readonly AccessTools.FieldRef<UISoundPlayer, AudioClip> UiGoldRef =
            InitAudioFieldRef<UISoundPlayer, AudioClip>("gold");
        private static readonly AccessTools.FieldRef<BoatSplash, AudioSource> BoatSplashAudioRef =
            InitAudioFieldRef<BoatSplash, AudioSource>("audio");
        private static readonly AccessTools.FieldRef<ShipItemPipe, AudioSource> PipeInhaleRef =
            InitAudioFieldRef<ShipItemPipe, AudioSource>("inhaleAudio");
        private static readonly AccessTools.FieldRef<ShipItemPipe, AudioSource> PipeSparkRef =
            InitAudioFieldRef<ShipItemPipe, AudioSource>("sparkAudio");
        private static readonly AccessTools.FieldRef<UISoundPlayer, AudioClip[]> UiSoundsRef =
            InitAudioFieldRef<UISoundPlayer, AudioClip[]>("uiSounds");
        private static readonly AccessTools.FieldRef<UISoundPlayer, AudioClip[]> ParchmentSoundsRef =
            InitAudioFieldRef<UISoundPlayer, AudioClip[]>("parchmentSounds");
        private static readonly AccessTools.FieldRef<UISoundPlayer, AudioClip> ParchmentOpenRef =
            InitAudioFieldRef<UISoundPlayer, AudioClip>("parchmentOpen");
        private static readonly AccessTools.FieldRef<UISoundPlayer, AudioClip> ParchmentCloseRef =
            InitAudioFieldRef<UISoundPlayer, AudioClip>("parchmentClose");
        private static readonly AccessTools.FieldRef<UISoundPlayer, AudioClip[]> WritingSoundsRef =
            InitAudioFieldRef<UISoundPlayer, AudioClip[]>("writingSounds");
        private static readonly AccessTools.FieldRef<ShipItemFishingRod, AudioSource> RodReelAudioRef =
            InitAudioFieldRef<ShipItemFishingRod, AudioSource>("reelAudio");
        private static readonly AccessTools.FieldRef<ShipItemFishingRod, bool> RodThrowingRef =
            InitAudioFieldRef<ShipItemFishingRod, bool>("throwing");
        private static readonly AccessTools.FieldRef<Cleaner, AudioSource> CleanerAudioRef =
            InitAudioFieldRef<Cleaner, AudioSource>("audio");
        private static readonly AccessTools.FieldRef<WinchAudioPlayer, AudioSource[]> WinchAudiosRef =
            InitAudioFieldRef<WinchAudioPlayer, AudioSource[]>("audios");

        /// <summary>
        /// Reflection fallbacks for the FieldRefs above, read through GetValue only when the
        /// matching FieldRef is null; every read site guards against a null FieldInfo as well,
        /// either with ?. or with an explicit check.
        /// </summary>
        private static readonly FieldInfo MouthEatField = AccessTools.Field(typeof(MouthCol), "eatAudio");
        private static readonly FieldInfo MouthDrinkField = AccessTools.Field(typeof(MouthCol), "drinkAudio");
        private static readonly FieldInfo ExhaleAudioField = AccessTools.Field(typeof(PipeExhaleEffect), "audio");
        private static readonly FieldInfo UiPourField = AccessTools.Field(typeof(UISoundPlayer), "liquidPour");
        private static readonly FieldInfo UiGoldField = AccessTools.Field(typeof(UISoundPlayer), "gold");
        private static readonly FieldInfo BoatSplashAudioField = AccessTools.Field(typeof(BoatSplash), "audio");
        private static readonly FieldInfo PipeInhaleField = AccessTools.Field(typeof(ShipItemPipe), "inhaleAudio");
        private static readonly FieldInfo PipeSparkField = AccessTools.Field(typeof(ShipItemPipe), "sparkAudio");
        private static readonly FieldInfo UiSoundsField = AccessTools.Field(typeof(UISoundPlayer), "uiSounds");
        private static readonly FieldInfo ParchmentSoundsField = AccessTools.Field(typeof(UISoundPlayer), "parchmentSounds");
        private static readonly FieldInfo ParchmentOpenField = AccessTools.Field(typeof(UISoundPlayer), "parchmentOpen");
        private static readonly FieldInfo ParchmentCloseField = AccessTools.Field(typeof(UISoundPlayer), "parchmentClose");
        private static readonly FieldInfo WritingSoundsField = AccessTools.Field(typeof(UISoundPlayer), "writingSounds");
        private static readonly FieldInfo RodReelAudioField = AccessTools.Field(typeof(ShipItemFishingRod), "reelAudio");
        private static readonly FieldInfo RodThrowingField = AccessTools.Field(typeof(ShipItemFishingRod), "throwing");
        private static readonly FieldInfo CleanerAudioField = AccessTools.Field(typeof(Cleaner), "audio");
        private static readonly FieldInfo WinchAudiosField = AccessTools.Field(typeof(WinchAudioPlayer), "audios");

        /// <summary>
        /// Keys already warned about, so that WarnOnce logs each kind of failure only once for as
        /// long as this static set lives.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        /// <summary>
        /// Any exception from FieldRefAccess, such as a missing field or a field type that does not
        /// match TField, yields null. Without this, an exception inside a static field initializer
        /// would surface as a TypeInitializationException and make the whole class unusable.
        /// </summary>
        private static AccessTools.FieldRef<T, TField> InitAudioFieldRef<T, TField>(string name)
        {
            try { return AccessTools.FieldRefAccess<T, TField>(name); }
            catch { return null; }
        }

        /// <summary>
        /// The mouth collider's eat and drink sources, kept across attempts. Ready treats either
        /// one being null, including a destroyed object that Unity's == reports as null, as a lost
        /// scene and resets its readiness flags.
        /// </summary>
        public static AudioSource EatSource { get; private set; }
        public static AudioSource DrinkSource { get; private set; }

        /// <summary>
        /// The config value is clamped to 0..1, or full volume is used when no config is loaded;
        /// e.g. a setting of 1.3 plays at 1 and a setting of -0.2 plays at 0.
        /// </summary>
        internal static float CrewVolume =>
            Plugin.Cfg != null ? Mathf.Clamp01(Plugin.Cfg.CrewSoundsVolume.Value) : 1f;

        public static AudioClip EatClip
        {
            // Game-clip getters call Ready only while their clip is still null. Ready's two-second
            // throttle keeps repeated misses cheap, and the value returned can still be null.
            get { if (_eatClip == null) Ready(); return _eatClip; }
        }

        public static AudioClip DrinkClip
        {
            get { if (_drinkClip == null) Ready(); return _drinkClip; }
        }

        public static AudioClip PourClip
        {
            get { if (_pourClip == null) Ready(); return _pourClip; }
        }

        public static AudioClip ExhaleClip
        {
            get { if (_exhaleClip == null) Ready(); return _exhaleClip; }
        }

        public static AudioClip SplashClip
        {
            // Asks Ready only until the splash check has happened. A kept game clip wins;
            // otherwise the procedural splash is built the first time it is needed and then
            // reused.
            get
            {
                if (!_splashChecked && _splashClip == null)
                    Ready();
                return _splashClip != null ? _splashClip : (_proceduralSplash ?? (_proceduralSplash = BuildSplashClip()));
            }
        }

        /// <summary>
        /// Purely synthesized clips are built lazily on first access and never call Ready.
        /// </summary>
        public static AudioClip ClinkClip => _clinkClip ?? (_clinkClip = BuildClinkClip());
        public static AudioClip ClapClip => _clapClip ?? (_clapClip = BuildClapClip());

        public static AudioClip PipeInhaleClip
        {
            get { if (_pipeInhaleClip == null) Ready(); return _pipeInhaleClip; }
        }

        public static AudioClip PipeSparkClip
        {
            get { if (_pipeSparkClip == null) Ready(); return _pipeSparkClip; }
        }

        public static AudioClip ParchmentOpenClip
        {
            get { if (_parchmentOpenClip == null) Ready(); return _parchmentOpenClip; }
        }

        public static AudioClip ParchmentCloseClip
        {
            get { if (_parchmentCloseClip == null) Ready(); return _parchmentCloseClip; }
        }

        public static AudioClip ParchmentRustleClip
        {
            // Each read picks a fresh random entry, so consecutive rustles can differ; the result
            // is null when the array is missing or empty.
            get
            {
                if (_parchmentClips == null) Ready();
                return PickRandom(_parchmentClips);
            }
        }

        public static AudioClip WritingClip
        {
            get
            {
                if (_writingClips == null) Ready();
                return PickRandom(_writingClips);
            }
        }

        public static AudioClip RodReelClip
        {
            get { if (_rodReelClip == null) Ready(); return _rodReelClip; }
        }

        public static AudioClip BroomClip
        {
            get { if (_broomClip == null) Ready(); return _broomClip; }
        }

        public static AudioClip WinchClip
        {
            get { if (_winchClip == null) Ready(); return _winchClip; }
        }

        public static AudioClip OarClip
        {
            get { if (_oarClip == null) Ready(); return _oarClip; }
        }

        public static AudioClip YawnClip => _yawnClip ?? (_yawnClip = BuildYawnClip());
        public static AudioClip SnoreClip => _snoreClip ?? (_snoreClip = BuildSnoreClip());
        public static AudioClip StomachGrowlClip => _stomachGrowlClip ?? (_stomachGrowlClip = BuildStomachGrowlClip());
        public static AudioClip CatchClip => _catchClip ?? (_catchClip = BuildCatchClip());
        internal static AudioClip GoldClip
        {
            get { if (_goldClip == null) Ready(); return _goldClip; }
        }

        /// <summary>
        /// The enum's integer value is used as the array index, so the array order must line up
        /// with UISounds. An index out of range returns null instead of throwing, e.g. an enum
        /// value of 12 against a ten-entry array.
        /// </summary>
        internal static AudioClip UiClip(UISounds sound)
        {
            if (_uiSounds == null) Ready();
            int i = (int)sound;
            if (_uiSounds == null || i < 0 || i >= _uiSounds.Length) return null;
            return _uiSounds[i];
        }

        private static AudioClip PickRandom(AudioClip[] clips)
        {
            if (clips == null || clips.Length == 0) return null;
            // Range with int bounds excludes the upper bound, so the index always lies in
            // 0..Length-1.
            return clips[UnityEngine.Random.Range(0, clips.Length)];
        }

        /// <summary>
        /// Decides whether Ready can stop polling. Besides the UI-player clips, the winch clip and
        /// the gold clip, it needs all five prefab or world clips. While a game is being played it
        /// also needs the splash check, but outside play the splash check does not hold it back.
        /// </summary>
        private static bool AllOptionalClipsCached()
        {
            if (_uiSounds == null || _parchmentClips == null
                || _parchmentOpenClip == null || _parchmentCloseClip == null
                || _writingClips == null || _winchClip == null || _goldClip == null)
                return false;
            if (!_splashChecked && GameState.playing)
                return false;
            bool prefabReady = _pipeInhaleClip != null && _pipeSparkClip != null
                && _rodReelClip != null && _broomClip != null && _oarClip != null;
            return prefabReady;
        }

        /// <summary>
        /// Walks every prefab in the game's directory and fills whichever pipe, rod, broom and oar
        /// clips are still missing. The broom's Cleaner is searched through the prefab's children,
        /// inactive ones included, while the other components are looked up on the prefab root
        /// only. The scan runs at most once because _prefabOptionalScanned is never cleared; clips
        /// it does not find are left to the in-scene search in Ready.
        /// </summary>
        private static void ScanOptionalFromPrefabs()
        {
            var directory = PrefabsDirectory.instance?.directory;
            if (directory == null || directory.Length == 0) return;
            _prefabOptionalScanned = true;
            for (int i = 0; i < directory.Length; i++)
            {
                GameObject prefab = directory[i];
                // Null slots are skipped. Each component lookup happens only while its clip is
                // still missing, so the remaining prefabs cost little once everything has been
                // found.
                if (prefab == null) continue;
                if (_pipeInhaleClip == null || _pipeSparkClip == null)
                {
                    var pipe = prefab.GetComponent<ShipItemPipe>();
                    if (pipe != null) CachePipeClips(pipe);
                }
                if (_rodReelClip == null)
                {
                    var rod = prefab.GetComponent<ShipItemFishingRod>();
                    if (rod != null) CacheRodClip(rod);
                }
                if (_broomClip == null)
                {
                    var broom = prefab.GetComponentInChildren<Cleaner>(true);
                    if (broom != null) CacheCleanerClip(broom);
                }
                if (_oarClip == null)
                {
                    var oar = prefab.GetComponent<ShipItemOar>();
                    if (oar != null) CacheOarClip(oar);
                }
            }
        }

        /// <summary>
        /// Tries to fill the clip cache and reports whether any core clip is available. A lost
        /// mouth source first resets the flags, and a fully cached state returns true at once.
        /// Otherwise attempts are throttled to one per two seconds of unscaled time, so pausing
        /// with timeScale 0 does not stall them. Each attempt reads the mouth, exhale, UI-player
        /// and winch sources, checks the boat splash, scans the prefabs once and, during play,
        /// searches the scene. Any exception is logged once and the previous _hasAnyCore is
        /// returned.
        /// </summary>
        public static bool Ready()
        {
            if (EatSource == null || DrinkSource == null)
            {
                _coreReady = false;
                _loggedReady = false;
                _splashChecked = false;
            }
            else if (_coreReady && AllOptionalClipsCached())
                return true;

            // Between attempts the last partial answer is returned; e.g. a call 0.5 s after an
            // attempt that found nothing does no lookups and returns false.
            if (Time.unscaledTime < _retryAt)
                return _hasAnyCore;
            // The next retry time is set before the lookups, so an exception below still waits two
            // seconds before the next try.
            _retryAt = Time.unscaledTime + 2f;

            try
            {
                if (Refs.playerMouthCol != null)
                {
                    // Each source is fetched once and kept, but its clip is re-read on every
                    // attempt in which one is present, so a clip assigned later is picked up.
                    if (EatSource == null)
                        EatSource = MouthEatRef != null
                            ? MouthEatRef(Refs.playerMouthCol)
                            : MouthEatField?.GetValue(Refs.playerMouthCol) as AudioSource;
                    if (EatSource != null && EatSource.clip != null)
                        _eatClip = EatSource.clip;
                    if (DrinkSource == null)
                        DrinkSource = MouthDrinkRef != null
                            ? MouthDrinkRef(Refs.playerMouthCol)
                            : MouthDrinkField?.GetValue(Refs.playerMouthCol) as AudioSource;
                    if (DrinkSource != null && DrinkSource.clip != null)
                        _drinkClip = DrinkSource.clip;
                }

                if (_exhaleClip == null && PipeExhaleEffect.instance != null)
                {
                    var exhale = ExhaleAudioRef != null
                        ? ExhaleAudioRef(PipeExhaleEffect.instance)
                        : ExhaleAudioField?.GetValue(PipeExhaleEffect.instance) as AudioSource;
                    if (exhale != null && exhale.clip != null) _exhaleClip = exhale.clip;
                }

                if (_pourClip == null && UISoundPlayer.instance != null)
                    _pourClip = UiPourRef != null
                        ? UiPourRef(UISoundPlayer.instance)
                        : UiPourField?.GetValue(UISoundPlayer.instance) as AudioClip;

                // Each UI-player field is read only while its cache slot is null, so values found
                // earlier are never overwritten.
                if (UISoundPlayer.instance != null)
                {
                    if (_uiSounds == null)
                        _uiSounds = UiSoundsRef != null
                            ? UiSoundsRef(UISoundPlayer.instance)
                            : UiSoundsField?.GetValue(UISoundPlayer.instance) as AudioClip[];
                    if (_parchmentClips == null)
                        _parchmentClips = ParchmentSoundsRef != null
                            ? ParchmentSoundsRef(UISoundPlayer.instance)
                            : ParchmentSoundsField?.GetValue(UISoundPlayer.instance) as AudioClip[];
                    if (_parchmentOpenClip == null)
                        _parchmentOpenClip = ParchmentOpenRef != null
                            ? ParchmentOpenRef(UISoundPlayer.instance)
                            : ParchmentOpenField?.GetValue(UISoundPlayer.instance) as AudioClip;
                    if (_parchmentCloseClip == null)
                        _parchmentCloseClip = ParchmentCloseRef != null
                            ? ParchmentCloseRef(UISoundPlayer.instance)
                            : ParchmentCloseField?.GetValue(UISoundPlayer.instance) as AudioClip;
                    if (_writingClips == null)
                        _writingClips = WritingSoundsRef != null
                            ? WritingSoundsRef(UISoundPlayer.instance)
                            : WritingSoundsField?.GetValue(UISoundPlayer.instance) as AudioClip[];
                    if (_goldClip == null)
                        _goldClip = UiGoldRef != null
                            ? UiGoldRef(UISoundPlayer.instance)
                            : UiGoldField?.GetValue(UISoundPlayer.instance) as AudioClip;
                }

                // The winch player holds several sources; the first one that has a clip supplies
                // the winch sound.
                if (_winchClip == null && WinchAudioPlayer.instance != null)
                {
                    AudioSource[] sources = WinchAudiosRef != null
                        ? WinchAudiosRef(WinchAudioPlayer.instance)
                        : WinchAudiosField?.GetValue(WinchAudioPlayer.instance) as AudioSource[];
                    if (sources != null)
                    {
                        for (int i = 0; i < sources.Length; i++)
                        {
                            if (sources[i] != null && sources[i].clip != null)
                            {
                                _winchClip = sources[i].clip;
                                break;
                            }
                        }
                    }
                }

                // The splash is looked for only during play. Its source comes from the BoatSplash
                // field, or from the component's own AudioSource when the field yields nothing.
                if (!_splashChecked && GameState.playing)
                {
                    var boat = UnityEngine.Object.FindObjectOfType<BoatSplash>();
                    if (boat != null)
                    {
                        var fx = (BoatSplashAudioRef != null
                            ? BoatSplashAudioRef(boat)
                            : BoatSplashAudioField?.GetValue(boat) as AudioSource)
                            ?? boat.GetComponent<AudioSource>();
                        if (fx != null && fx.clip != null)
                        {
                            _splashChecked = true;
                            // Only short one-shot clips are reused. A looping clip, or one longer
                            // than 3.5 s, is rejected, and because the check is already marked
                            // done, SplashClip falls back to the procedural splash; e.g. a 5 s
                            // looping wash is never played as a splash.
                            if (!fx.loop && fx.clip.length <= 3.5f)
                                _splashClip = fx.clip;
                        }
                    }
                }

                // Prefabs are scanned before the scene search, so clips can be found even when no
                // matching item exists in the scene.
                if (!_prefabOptionalScanned)
                    ScanOptionalFromPrefabs();

                // FindObjectOfType only returns loaded, active objects, so these searches run only
                // during play and only for clips that are still missing.
                if (GameState.playing)
                {
                    if (_pipeInhaleClip == null || _pipeSparkClip == null)
                    {
                        var pipe = UnityEngine.Object.FindObjectOfType<ShipItemPipe>();
                        if (pipe != null) CachePipeClips(pipe);
                    }
                    if (_rodReelClip == null)
                    {
                        var rod = UnityEngine.Object.FindObjectOfType<ShipItemFishingRod>();
                        if (rod != null) CacheRodClip(rod);
                    }
                    if (_broomClip == null)
                    {
                        var broom = UnityEngine.Object.FindObjectOfType<Cleaner>();
                        if (broom != null) CacheCleanerClip(broom);
                    }
                    if (_oarClip == null)
                    {
                        var oar = UnityEngine.Object.FindObjectOfType<ShipItemOar>();
                        if (oar != null) CacheOarClip(oar);
                    }
                }

                // _hasAnyCore is the method's answer. _coreReady is stricter, also requiring both
                // sources and the splash check, and only it enables the early return at the top.
                _hasAnyCore = _eatClip != null || _drinkClip != null
                    || _exhaleClip != null || _pourClip != null;
                _coreReady = EatSource != null && DrinkSource != null
                    && _exhaleClip != null && _pourClip != null && _splashChecked;
                if (_coreReady && !_loggedReady)
                {
                    _loggedReady = true;
                    Plugin.Logger?.LogInfo("[PlayerActionAudio] clips cached: eat=" + (_eatClip != null)
                        + " drink=" + (_drinkClip != null) + " pour=" + (_pourClip != null)
                        + " exhale=" + (_exhaleClip != null) + " gameSplash=" + (_splashClip != null));
                }
                return _hasAnyCore;
            }
            catch (Exception e)
            {
                WarnOnce("ready", "[PlayerActionAudio] catalog load failed: " + e.Message);
                return _hasAnyCore;
            }
        }

        /// <summary>
        /// Fills the inhale and spark clips from the given pipe, each one independently, so one
        /// pipe can supply one clip and a later pipe the other. It returns at once for a null pipe
        /// or when both clips are cached, and any failure is warned once.
        /// </summary>
        public static void CachePipeClips(ShipItemPipe pipe)
        {
            if (pipe == null) return;
            if (_pipeInhaleClip != null && _pipeSparkClip != null) return;
            try
            {
                if (_pipeInhaleClip == null && (PipeInhaleRef != null || PipeInhaleField != null))
                {
                    var src = PipeInhaleRef != null ? PipeInhaleRef(pipe) : PipeInhaleField.GetValue(pipe) as AudioSource;
                    if (src != null && src.clip != null) _pipeInhaleClip = src.clip;
                }
                if (_pipeSparkClip == null && (PipeSparkRef != null || PipeSparkField != null))
                {
                    var src = PipeSparkRef != null ? PipeSparkRef(pipe) : PipeSparkField.GetValue(pipe) as AudioSource;
                    if (src != null && src.clip != null) _pipeSparkClip = src.clip;
                }
            }
            catch (Exception e)
            {
                WarnOnce("pipe-clips", "[PlayerActionAudio] CachePipeClips failed: " + e.Message);
            }
        }

        /// <summary>
        /// Reports what a pipe is audibly doing: inhaling needs the inhale source to be playing
        /// above 0.02 volume, while sparking only needs the spark source to be playing. It returns
        /// true whenever the reads finish without an exception, even if neither accessor exists and
        /// both flags stay false. It returns false for a null pipe or after an exception.
        /// </summary>
        internal static bool ReadPipeAudioState(ShipItemPipe pipe, out bool inhaling, out bool sparking)
        {
            inhaling = false;
            sparking = false;
            if (pipe == null) return false;
            try
            {
                if (PipeInhaleRef != null || PipeInhaleField != null)
                {
                    var s = PipeInhaleRef != null ? PipeInhaleRef(pipe) : PipeInhaleField.GetValue(pipe) as AudioSource;
                    // A source that is playing at volume 0.01 reads as not inhaling.
                    inhaling = s != null && s.isPlaying && s.volume > 0.02f;
                }
                if (PipeSparkRef != null || PipeSparkField != null)
                {
                    var s = PipeSparkRef != null ? PipeSparkRef(pipe) : PipeSparkField.GetValue(pipe) as AudioSource;
                    sparking = s != null && s.isPlaying;
                }
                return true;
            }
            catch (Exception e)
            {
                WarnOnce("pipe-state", "[PlayerActionAudio] ReadPipeAudioState failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Caches the reel clip from the first rod that has one. When the reel field yields
        /// nothing, it falls back to any AudioSource under the rod, inactive children included.
        /// </summary>
        public static void CacheRodClip(ShipItemFishingRod rod)
        {
            if (rod == null || _rodReelClip != null) return;
            try
            {
                var src = (RodReelAudioRef != null
                    ? RodReelAudioRef(rod)
                    : RodReelAudioField?.GetValue(rod) as AudioSource)
                    ?? rod.GetComponentInChildren<AudioSource>(true);
                if (src != null && src.clip != null) _rodReelClip = src.clip;
            }
            catch (Exception e)
            {
                WarnOnce("rod-clip", "[PlayerActionAudio] CacheRodClip failed: " + e.Message);
            }
        }

        /// <summary>
        /// Caches the broom clip from the Cleaner's audio field, falling back to any AudioSource
        /// under it, inactive children included; it does nothing once the clip is cached.
        /// </summary>
        internal static void CacheCleanerClip(Cleaner cleaner)
        {
            if (cleaner == null || _broomClip != null) return;
            try
            {
                var src = (CleanerAudioRef != null
                    ? CleanerAudioRef(cleaner)
                    : CleanerAudioField?.GetValue(cleaner) as AudioSource)
                    ?? cleaner.GetComponentInChildren<AudioSource>(true);
                if (src != null && src.clip != null) _broomClip = src.clip;
            }
            catch (Exception e)
            {
                WarnOnce("broom-clip", "[PlayerActionAudio] CacheCleanerClip failed: " + e.Message);
            }
        }

        /// <summary>
        /// Uses the oar's public audio member and falls back to any child AudioSource, inactive
        /// ones included.
        /// </summary>
        internal static void CacheOarClip(ShipItemOar oar)
        {
            if (oar == null || _oarClip != null) return;
            try
            {
                var src = oar.audio ?? oar.GetComponentInChildren<AudioSource>(true);
                if (src != null && src.clip != null) _oarClip = src.clip;
            }
            catch (Exception e)
            {
                WarnOnce("oar-clip", "[PlayerActionAudio] CacheOarClip failed: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the rod's private throwing flag and whether its reel source is playing above 0.08
        /// volume; e.g. a reel source playing at 0.05 reports reeling as false. The return value
        /// follows the same rule as ReadPipeAudioState.
        /// </summary>
        internal static bool ReadRodAudioState(ShipItemFishingRod rod, out bool throwing, out bool reeling)
        {
            throwing = false;
            reeling = false;
            if (rod == null) return false;
            try
            {
                if (RodThrowingRef != null) throwing = RodThrowingRef(rod);
                else if (RodThrowingField != null) throwing = (bool)RodThrowingField.GetValue(rod);
                if (RodReelAudioRef != null || RodReelAudioField != null)
                {
                    var src = RodReelAudioRef != null
                        ? RodReelAudioRef(rod)
                        : RodReelAudioField.GetValue(rod) as AudioSource;
                    reeling = src != null && src.isPlaying && src.volume > 0.08f;
                }
                return true;
            }
            catch (Exception e)
            {
                WarnOnce("rod-state", "[PlayerActionAudio] ReadRodAudioState failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks whether the broom held by the player with this net id is already making its own
        /// sweeping sound, judged by its Cleaner source playing above 0.15 volume. Net id 0 never
        /// matches. As a side effect, the broom clip is cached from that Cleaner. Any exception
        /// yields false and logs no warning.
        /// </summary>
        internal static bool IsRemoteBroomAlreadyAudible(uint netId)
        {
            if (netId == 0) return false;
            try
            {
                var item = ItemSync.Instance?.HeldItemOf(netId);
                if (!(item is ShipItemBroom broom)) return false;
                var cleaner = broom.GetComponentInChildren<Cleaner>(true);
                if (cleaner == null) return false;
                CacheCleanerClip(cleaner);
                var src = CleanerAudioRef != null
                    ? CleanerAudioRef(cleaner)
                    : CleanerAudioField?.GetValue(cleaner) as AudioSource;
                return src != null && src.isPlaying && src.volume > 0.15f;
            }
            catch { return false; }
        }

        /// <summary>
        /// Plays a kind's clip on the shared 2D source. It stays silent when crew volume is at most
        /// 0.001, when the scale is not positive, or when no clip resolves. Pitch is clamped to
        /// 0.5..2, and volume is the scale clamped to 0..1 times the crew volume; e.g. a scale of
        /// 1.4 with crew volume 0.6 plays at 0.6, and a scale of 0.5 plays at 0.3.
        /// </summary>
        public static void PlayLocalOneShot(PlayerSoundKind kind, float pitch = 1f, float volumeScale = 1f)
        {
            try
            {
                float vol = CrewVolume;
                if (vol <= 0.001f || volumeScale <= 0f) return;
                AudioClip clip = ClipFor(kind);
                if (clip == null) return;
                var src = EnsureLocalSource();
                src.pitch = Mathf.Clamp(pitch, 0.5f, 2f);
                src.PlayOneShot(clip, Mathf.Clamp01(volumeScale) * vol);
            }
            catch (Exception e)
            {
                WarnOnce("local-oneshot", "[PlayerActionAudio] PlayLocalOneShot failed: " + e.Message);
            }
        }

        /// <summary>
        /// Plays the synthesized catch sound on the shared source. A big catch uses pitch 0.8 at
        /// volume 0.58; a small one uses pitch 1.08 at volume 0.45.
        /// </summary>
        internal static void PlayLocalCatch(bool big)
        {
            try
            {
                AudioClip clip = CatchClip;
                if (clip == null) return;
                var source = EnsureLocalSource();
                source.pitch = big ? 0.8f : 1.08f;
                source.PlayOneShot(clip, big ? 0.58f : 0.45f);
            }
            catch (Exception e) { WarnOnce("local-catch", "[PlayerActionAudio] PlayLocalCatch failed: " + e.Message); }
        }

        /// <summary>
        /// Plays the gold clip as a 3D sound at a world position. It does nothing when time is
        /// stopped, gameplay is paused, crew volume is near zero, or the observing camera is beyond
        /// maxDistance. The distance check compares squared lengths: with the default 25 m the
        /// limit is 625, so a camera 20 m away (400) hears the sound and one 30 m away (900) does
        /// not.
        /// </summary>
        internal static void PlayWorldGoldAt(Vector3 position, float maxDistance = 25f)
        {
            try
            {
                if (Time.timeScale <= 0f || (CoopBehaviour.Instance?.WorldGameplayPaused ?? false)) return;
                float vol = CrewVolume;
                if (vol <= 0.001f) return;
                // The observer is the camera picked by the players' render logic, or Camera.main
                // when that gives nothing.
                var observer = CoopBehaviour.Instance?.Players?.PickRenderCamera() ?? Camera.main;
                if (observer == null || (observer.transform.position - position).sqrMagnitude > maxDistance * maxDistance)
                    return;
                AudioClip clip = GoldClip;
                if (clip == null) return;
                // Each call gets its own temporary object, so overlapping gold sounds can play at
                // different places.
                var go = new GameObject("CoopWorldGoldAudio") { transform = { position = position } };
                var source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                source.spatialBlend = 1f;
                // Linear rolloff fades the sound from full volume at 2 m to silence at
                // maxDistance, matching the distance cutoff above; Doppler is turned off.
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 2f;
                source.maxDistance = maxDistance;
                source.dopplerLevel = 0f;
                // The source uses the step sound template's mixer group when that template exists.
                if (StepSounds.StepTemplate != null)
                    source.outputAudioMixerGroup = StepSounds.StepTemplate.outputAudioMixerGroup;
                source.volume = 1f;
                source.PlayOneShot(clip, 0.75f * vol);
                // The object lives for the clip length plus 0.2 s, and at least 0.5 s; e.g. a 1.2
                // s clip is destroyed after 1.4 s.
                UnityEngine.Object.Destroy(go, Mathf.Max(0.5f, clip.length + 0.2f));
            }
            catch (Exception e) { WarnOnce("world-gold", "[PlayerActionAudio] PlayWorldGoldAt failed: " + e.Message); }
        }

        /// <summary>
        /// Creates the shared local source on first use and keeps it across scene loads with
        /// DontDestroyOnLoad. Because Unity's == treats a destroyed source as null, a destroyed
        /// source is recreated. The mixer group is checked on every call, so the step template is
        /// adopted whenever it becomes available.
        /// </summary>
        private static AudioSource EnsureLocalSource()
        {
            if (_localSource == null)
            {
                var go = new GameObject("CoopActionAudioLocal");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _localSource = go.AddComponent<AudioSource>();
                _localSource.playOnAwake = false;
                // With spatialBlend at 0 the source is 2D, heard at the same level wherever the
                // listener is.
                _localSource.spatialBlend = 0f;
                _localSource.volume = 1f;
            }
            if (_localSource.outputAudioMixerGroup == null && StepSounds.StepTemplate != null)
                _localSource.outputAudioMixerGroup = StepSounds.StepTemplate.outputAudioMixerGroup;
            return _localSource;
        }

        /// <summary>
        /// Maps each sound kind to a clip. Several kinds share one game UI clip, a few fall back
        /// with ?? to a second clip, and any kind not listed returns null so the caller stays
        /// silent.
        /// </summary>
        internal static AudioClip ClipFor(PlayerSoundKind kind)
        {
            switch (kind)
            {
                case PlayerSoundKind.EatLoop: return EatClip;
                case PlayerSoundKind.Drink:
                case PlayerSoundKind.Elixir: return DrinkClip;
                case PlayerSoundKind.Pour: return PourClip;
                case PlayerSoundKind.PipeSpark: return PipeSparkClip;
                case PlayerSoundKind.PipeInhale: return PipeInhaleClip;
                case PlayerSoundKind.PipeExhale: return ExhaleClip;
                case PlayerSoundKind.CheersClink: return ClinkClip;
                case PlayerSoundKind.Clap: return ClapClip;
                case PlayerSoundKind.AxeSwing: return UiClip(UISounds.axe1);
                case PlayerSoundKind.AxeBreak: return UiClip(UISounds.axeBreak);
                case PlayerSoundKind.KnifeCut: return UiClip(UISounds.knife);
                // Prefers the pipe spark and uses the match scratch only when the spark getter
                // returns null.
                case PlayerSoundKind.LightSpark: return PipeSparkClip ?? UiClip(UISounds.matchScratch);
                case PlayerSoundKind.ParchmentOpen: return ParchmentOpenClip;
                case PlayerSoundKind.ParchmentClose: return ParchmentCloseClip;
                case PlayerSoundKind.ParchmentRustle: return ParchmentRustleClip;
                case PlayerSoundKind.ChartWrite: return UiClip(UISounds.write) ?? WritingClip;
                case PlayerSoundKind.RodCast: return UiClip(UISounds.knife);
                case PlayerSoundKind.RodReel: return RodReelClip;
                case PlayerSoundKind.GearGrab: return UiClip(UISounds.axe1);
                case PlayerSoundKind.BroomSweep: return BroomClip ?? UiClip(UISounds.wood);
                case PlayerSoundKind.SleepBreath: return SnoreClip;
                case PlayerSoundKind.OarRow: return OarClip ?? SplashClip;
                case PlayerSoundKind.HammerTap: return UiClip(UISounds.axe1);
                case PlayerSoundKind.OakumCaulk: return UiClip(UISounds.wood);
                case PlayerSoundKind.RiggingClimb: return UiClip(UISounds.wood);
                case PlayerSoundKind.StomachGrowl: return StomachGrowlClip;
                case PlayerSoundKind.ItemCatch: return CatchClip;
                default: return null;
            }
        }

        /// <summary>
        /// Synthesizes a mono 0.42 s splash (9261 samples) from seeded noise, so every build
        /// produces the same waveform. The noise goes through a one-pole smoother whose coefficient
        /// slides from 0.45 down to 0.12 across the clip, followed by a second stage that follows
        /// lp. The envelope multiplies a 15 ms fade-in, a 15 ms fade-out, a 0.11 s decay carrying a
        /// 42 Hz wobble that dies away, and a bump. It returns null after a logged failure.
        /// </summary>
        private static AudioClip BuildSplashClip()
        {
            try
            {
                float duration = 0.42f;
                int count = Mathf.RoundToInt(ProceduralSampleRate * duration);
                var data = new float[count];
                var rng = new System.Random(1337);
                float lp = 0f;
                float hp = 0f;
                for (int i = 0; i < count; i++)
                {
                    float t = i / (float)ProceduralSampleRate;
                    float noise = (float)(rng.NextDouble() * 2 - 1);
                    // Halfway through the clip, t / duration is 0.5 and the coefficient is 0.285.
                    float cutoff = Mathf.Lerp(0.45f, 0.12f, t / duration);
                    lp += cutoff * (noise - lp);
                    hp += cutoff * 0.85f * (lp - hp);
                    float attack = Mathf.Min(1f, t / 0.015f);
                    float tail = Mathf.Min(1f, (duration - t) / 0.015f);
                    float wobble = 0.72f + 0.28f * Mathf.Sin(t * 42f * 2f * Mathf.PI) * Mathf.Exp(-t / 0.18f);
                    // A Gaussian bump that peaks at 0.35 at t = 0.14 s, with a 45 ms width; e.g.
                    // at 0.185 s it is 0.35 × e⁻¹ ≈ 0.13.
                    float trough = Mathf.Exp(-Mathf.Pow((t - 0.14f) / 0.045f, 2f)) * 0.35f;
                    float env = attack * tail * (Mathf.Exp(-t / 0.11f) * wobble + trough);
                    // Samples are clamped to ±0.95 so the 1.45 gain cannot push them past full
                    // scale.
                    data[i] = Mathf.Clamp(hp * env * 1.45f, -0.95f, 0.95f);
                }
                // The clip is created with the sample count, one channel, the shared rate and no
                // streaming; SetData then writes the buffer starting at sample 0.
                var clip = AudioClip.Create("CoopSplash", count, 1, ProceduralSampleRate, false);
                clip.SetData(data, 0);
                return clip;
            }
            catch (Exception e)
            {
                WarnOnce("build-splash", "[PlayerActionAudio] BuildSplashClip failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A 0.22 s clink (4851 samples): two sine partials at 1850 Hz and 2920 Hz that decay with
        /// 65 ms and 42 ms time constants, plus a seeded noise click that dies within a few
        /// milliseconds. A 0.4 ms ramp and a 6 ms fade keep both ends from clicking; e.g. at t = 65
        /// ms the lower partial has fallen to 0.55 × e⁻¹ ≈ 0.20.
        /// </summary>
        private static AudioClip BuildClinkClip()
        {
            try
            {
                float duration = 0.22f;
                int count = Mathf.RoundToInt(ProceduralSampleRate * duration);
                var data = new float[count];
                var rng = new System.Random(4242);
                for (int i = 0; i < count; i++)
                {
                    float t = i / (float)ProceduralSampleRate;
                    float tone = (Mathf.Sin(t * 1850f * 2f * Mathf.PI) * Mathf.Exp(-t / 0.065f) * 0.55f
                        + Mathf.Sin(t * 2920f * 2f * Mathf.PI) * Mathf.Exp(-t / 0.042f) * 0.4f);
                    float click = (float)(rng.NextDouble() * 2 - 1) * Mathf.Exp(-t / 0.0025f) * 0.32f;
                    float attack = Mathf.Min(1f, t / 0.0004f);
                    float tail = Mathf.Min(1f, (duration - t) / 0.006f);
                    data[i] = Mathf.Clamp((tone + click) * attack * tail * 0.72f, -0.95f, 0.95f);
                }
                var clip = AudioClip.Create("CoopClink", count, 1, ProceduralSampleRate, false);
                clip.SetData(data, 0);
                return clip;
            }
            catch (Exception e)
            {
                WarnOnce("build-clink", "[PlayerActionAudio] BuildClinkClip failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// An 80 ms clap (1764 samples) built from seeded noise: hp smooths the noise, and the
        /// envelope is a 15 ms decay plus a second, weaker decay that starts at 11 ms.
        /// </summary>
        private static AudioClip BuildClapClip()
        {
            try
            {
                float duration = 0.08f;
                int count = Mathf.RoundToInt(ProceduralSampleRate * duration);
                var data = new float[count];
                var rng = new System.Random(7777);
                float hp = 0f, lp = 0f, highPassed = 0f;
                for (int i = 0; i < count; i++)
                {
                    float t = i / (float)ProceduralSampleRate;
                    float noise = (float)(rng.NextDouble() * 2 - 1);
                    hp += 0.45f * (noise - hp);
                    // Leaky difference of consecutive hp samples, with lp holding the previous hp.
                    // It acts as a high-pass that removes the low end of the filtered noise.
                    highPassed = 0.82f * (highPassed + hp - lp);
                    lp = hp;
                    float hit = Mathf.Exp(-t / 0.015f);
                    // Before 11 ms the release term is zero; at 11 ms it jumps to 0.35 and then
                    // halves roughly every 10 ms.
                    float release = t >= 0.011f ? 0.35f * Mathf.Exp(-(t - 0.011f) / 0.014f) : 0f;
                    // Fades the clap out over its last 5 ms so it ends at zero.
                    float fadeOut = Mathf.Min(1f, (duration - t) / 0.005f);
                    data[i] = Mathf.Clamp(highPassed * (hit + release) * fadeOut * 0.85f, -0.95f, 0.95f);
                }
                var clip = AudioClip.Create("CoopClap", count, 1, ProceduralSampleRate, false);
                clip.SetData(data, 0);
                return clip;
            }
            catch (Exception e)
            {
                WarnOnce("build-clap", "[PlayerActionAudio] BuildClapClip failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A 0.85 s breathy tone: a sine gliding from 360 Hz down to 230 Hz, mixed with noise
        /// passed through two smoothing stages, and shaped by a 160 ms rise and a 280 ms fade.
        /// Samples are clamped to ±0.8.
        /// </summary>
        private static AudioClip BuildYawnClip()
        {
            try
            {
                float duration = 0.85f;
                int count = Mathf.RoundToInt(ProceduralSampleRate * duration);
                var data = new float[count];
                var rng = new System.Random(2025);
                float lp = 0f, lp2 = 0f;
                double phase = 0;
                for (int i = 0; i < count; i++)
                {
                    float t = i / (float)ProceduralSampleRate;
                    float frac = t / duration;
                    float freq = Mathf.Lerp(360f, 230f, frac);
                    // The phase is accumulated per sample in double precision, so the changing
                    // frequency glides smoothly; evaluating sin(2πft) with a varying f would jump
                    // and distort instead.
                    phase += freq * Math.PI * 2 / ProceduralSampleRate;
                    float noise = (float)(rng.NextDouble() * 2 - 1);
                    lp += 0.22f * (noise - lp);
                    lp2 += 0.16f * (lp - lp2);
                    float attack = Mathf.Min(1f, t / 0.16f);
                    float tail = Mathf.Min(1f, (duration - t) / 0.28f);
                    float env = attack * tail;
                    float tone = Mathf.Sin((float)phase) * 0.22f + lp2 * 0.65f;
                    data[i] = Mathf.Clamp(tone * env * 0.55f, -0.8f, 0.8f);
                }
                var clip = AudioClip.Create("CoopYawn", count, 1, ProceduralSampleRate, false);
                clip.SetData(data, 0);
                return clip;
            }
            catch (Exception e)
            {
                WarnOnce("build-yawn", "[PlayerActionAudio] BuildYawnClip failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A 1.05 s snore: a tone around 115 Hz that wobbles by ±12 Hz (sin(7t) repeats about every
        /// 0.9 s), with its second harmonic at 0.35 level, plus smoothed noise. A 220 ms rise, a
        /// 320 ms fade and a breath curve that climbs from 0.65 to 1.0 at the midpoint shape it.
        /// </summary>
        private static AudioClip BuildSnoreClip()
        {
            try
            {
                float duration = 1.05f;
                int count = Mathf.RoundToInt(ProceduralSampleRate * duration);
                var data = new float[count];
                var rng = new System.Random(3031);
                float lp = 0f;
                double phase = 0;
                for (int i = 0; i < count; i++)
                {
                    float t = i / (float)ProceduralSampleRate;
                    float freq = 115f + 12f * Mathf.Sin(t * 7f);
                    phase += freq * Math.PI * 2 / ProceduralSampleRate;
                    float noise = (float)(rng.NextDouble() * 2 - 1);
                    lp += 0.14f * (noise - lp);
                    float attack = Mathf.Min(1f, t / 0.22f);
                    float tail = Mathf.Min(1f, (duration - t) / 0.32f);
                    float breath = 0.65f + 0.35f * Mathf.Sin(t / duration * Mathf.PI);
                    float tone = (Mathf.Sin((float)phase) + 0.35f * Mathf.Sin((float)phase * 2f)) * 0.18f;
                    data[i] = Mathf.Clamp((lp * 0.55f + tone) * attack * tail * breath * 0.55f, -0.8f, 0.8f);
                }
                var clip = AudioClip.Create("CoopSnore", count, 1, ProceduralSampleRate, false);
                clip.SetData(data, 0);
                return clip;
            }
            catch (Exception e)
            {
                WarnOnce("build-snore", "[PlayerActionAudio] BuildSnoreClip failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A 0.85 s growl: a low tone that starts near 88 Hz, falls by 28 Hz across the clip and
        /// wobbles by ±11 Hz, with a detuned partial at 2.05 times the phase. Noise passes through
        /// two slow smoothers. The envelope sin(frac·π) starts and ends at zero, so no separate
        /// fades are needed, and rumble moves the level between 0.1 and 1.0.
        /// </summary>
        private static AudioClip BuildStomachGrowlClip()
        {
            try
            {
                float duration = 0.85f;
                int count = Mathf.RoundToInt(ProceduralSampleRate * duration);
                var data = new float[count];
                var rng = new System.Random(4049);
                float lp = 0f, lp2 = 0f;
                double phase = 0;
                for (int i = 0; i < count; i++)
                {
                    float t = i / (float)ProceduralSampleRate;
                    float frac = t / duration;
                    float freq = 88f - 28f * frac + 11f * Mathf.Sin(t * 22f);
                    phase += freq * Math.PI * 2 / ProceduralSampleRate;
                    float noise = (float)(rng.NextDouble() * 2 - 1);
                    lp += 0.06f * (noise - lp);
                    lp2 += 0.04f * (lp - lp2);
                    float rumble = 0.55f + 0.45f * Mathf.Sin(t * 17f) * Mathf.Cos(t * 7f);
                    float env = Mathf.Sin(frac * Mathf.PI);
                    float tone = (Mathf.Sin((float)phase) + 0.4f * Mathf.Sin((float)phase * 2.05f)) * 0.28f;
                    data[i] = Mathf.Clamp((lp2 * 0.9f + tone) * rumble * env * 0.5f, -0.8f, 0.8f);
                }
                var clip = AudioClip.Create("CoopStomachGrowl", count, 1, ProceduralSampleRate, false);
                clip.SetData(data, 0);
                return clip;
            }
            catch (Exception e)
            {
                WarnOnce("build-growl", "[PlayerActionAudio] BuildStomachGrowlClip failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A 90 ms catch thud: a sine sweeping from 175 Hz down to 72 Hz that decays over 22 ms,
        /// plus smoothed noise decaying over 11 ms for the snap, with a 0.8 ms ramp and an 8 ms
        /// fade at the ends.
        /// </summary>
        private static AudioClip BuildCatchClip()
        {
            try
            {
                float duration = 0.09f;
                int count = Mathf.RoundToInt(ProceduralSampleRate * duration);
                var data = new float[count];
                var rng = new System.Random(5153);
                float hp = 0f;
                double phase = 0;
                for (int i = 0; i < count; i++)
                {
                    float t = i / (float)ProceduralSampleRate;
                    float freq = Mathf.Lerp(175f, 72f, t / duration);
                    phase += freq * Math.PI * 2 / ProceduralSampleRate;
                    float noise = (float)(rng.NextDouble() * 2 - 1);
                    hp += 0.32f * (noise - hp);
                    float thump = Mathf.Sin((float)phase) * Mathf.Exp(-t / 0.022f) * 0.65f;
                    float snap = hp * Mathf.Exp(-t / 0.011f) * 0.55f;
                    float attack = Mathf.Min(1f, t / 0.0008f);
                    float tail = Mathf.Min(1f, (duration - t) / 0.008f);
                    data[i] = Mathf.Clamp((thump + snap) * attack * tail * 0.9f, -0.95f, 0.95f);
                }
                var clip = AudioClip.Create("CoopCatch", count, 1, ProceduralSampleRate, false);
                clip.SetData(data, 0);
                return clip;
            }
            catch (Exception e)
            {
                WarnOnce("build-catch", "[PlayerActionAudio] BuildCatchClip failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// HashSet.Add returns false for a key that is already present, so each key logs only once;
        /// a later message under the same key is dropped even if its text differs.
        /// </summary>
        private static void WarnOnce(string key, string message)
        {
            if (Warned.Add(key))
                Plugin.Logger?.LogWarning(message);
        }
    }
}
