using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace SailwindCoop.Runtime {
    /// <summary>
    /// One co-op keybind: what it is called in the settings window, the config
    /// entry that stores it and the key it ships with.
    /// </summary>
    internal sealed class CoopKeybindEntry {
        public readonly string Id;                     // stable, never localised
        public readonly string Label;                  // the Set-it row label
        public readonly ConfigEntry<KeyCode> Config;   // the binding itself
        /// <summary>
        /// Restored by ResetAllToDefaults; KeyCode.None means the entry ships unbound.
        /// </summary>
        public readonly KeyCode DefaultKey;
        public readonly bool AllowNone;                // Backspace/Delete may clear it

        public CoopKeybindEntry(
            string id,
            string label,
            ConfigEntry<KeyCode> config,
            KeyCode defaultKey,
            bool allowNone) {
            Id = id;
            Label = label;
            Config = config;
            DefaultKey = defaultKey;
            AllowNone = allowNone;
        }
    }

    /// <summary>
    /// The co-op keybind registry. Each entry wraps a BepInEx
    /// <see cref="ConfigEntry{KeyCode}"/> held by <c>Plugin.Cfg</c>.
    /// </summary>
    internal static class CoopKeybinds {
        /// <summary>
        /// The three arrays are parallel, indexed by entry.
        /// </summary>
        private static CoopKeybindEntry[] _entries;
        private static string[] _entryLabels;
        /// <summary>
        /// Refilled from the config before every conflict query, since bindings can change outside
        /// this class.
        /// </summary>
        private static int[] _entryKeys;

        public static event Action Changed;

        public static CoopKeybindEntry[] Entries {
            get { EnsureInitialized(); return _entries; }
        }

        /// <summary>
        /// Reads the capture without initialising the registry.
        /// </summary>
        public static bool IsListening => _capture.IsListening;

        public static int ActiveIndex => _capture.ActiveIndex;
        public static KeyCaptureSource ActiveSource => _capture.Source;
        /// <summary>
        /// True while capturing from any surface and on the frame capture ended, and while the
        /// character studio has a text field typed in.
        /// </summary>
        public static bool SuppressGameplayInput => _capture.ShouldSuppress(Time.frameCount)
            || (CoopBehaviour.Instance != null && CoopBehaviour.Instance.AvatarTypingText);
        // Bumped on every keybind or capture change so callers with cached
        // labels or conflict text know to rebuild them.
        public static int Revision { get; private set; }

        public static bool SuppressFor(KeyCaptureSource source) =>
            _capture.ShouldSuppressFor(Time.frameCount, source);

        private static void EnsureInitialized() {
            // One-time lazy setup; Plugin.Cfg must be ready before the first call. The guard also
            // keeps each SettingChanged subscription to one.
            if (_entries != null) return;
            CoopConfig cfg = Plugin.Cfg;
            // This order fixes entry indices, label order and which co-op clash FindConflict
            // reports first.
            _entries = new[] {
                new CoopKeybindEntry("menu", "Co-op menu", cfg.MenuKey, KeyCode.F8, false),
                new CoopKeybindEntry("emote", "Gesture wheel", cfg.EmoteKey, KeyCode.G, true),
                new CoopKeybindEntry("give", "Offer / take money", cfg.GiveKey, KeyCode.H, true),
                new CoopKeybindEntry("dice_view", "Dice close-up", cfg.DiceViewKey, KeyCode.T, true),
                new CoopKeybindEntry("sit", "Sit / stand", cfg.SitKey, KeyCode.None, true),
                new CoopKeybindEntry("lean", "Lean / stand", cfg.LeanKey, KeyCode.None, true),
                new CoopKeybindEntry("voice_ptt", "Push-to-talk", cfg.PushToTalkKey, KeyCode.V, true),
                new CoopKeybindEntry("voice_shout", "Shout voice", cfg.VoiceShoutKey, KeyCode.None, true),
            };
            _entryLabels = new string[_entries.Length];
            _entryKeys = new int[_entries.Length];
            for (int i = 0; i < _entries.Length; i++) {
                _entryLabels[i] = _entries[i].Label;
                _entries[i].Config.SettingChanged += OnExternalSettingChanged;
            }
            // Mirrors ClassifyInput so the per-frame poll only asks about keys capture could bind.
            KeyCode[] all = (KeyCode[])Enum.GetValues(typeof(KeyCode));
            var bindable = new List<KeyCode>(all.Length);
            var seen = new HashSet<int>();
            for (int i = 0; i < all.Length; i++) {
                int value = (int)all[i];
                if (!seen.Add(value)) continue; // skip duplicate aliases
                if (value == CoopKeybindLogic.KeyEscape) continue; // Escape is cancellation
                if (CoopKeybindLogic.ClassifyInput(value, true).Kind == KeyCaptureKind.Ignore)
                    continue;
                bindable.Add(all[i]);
            }
            _bindableKeyCodes = bindable.ToArray();
            // Sized here; the current keys are filled per query by RefreshVanillaCache.
            _vanillaInputs = (InputName[])Enum.GetValues(typeof(InputName));
            _vanillaLabels = new string[_vanillaInputs.Length];
            _vanillaPrimary = new int[_vanillaInputs.Length];
            _vanillaSecondary = new int[_vanillaInputs.Length];
            for (int i = 0; i < _vanillaInputs.Length; i++)
                _vanillaLabels[i] = VanillaLabel(_vanillaInputs[i]);
        }

        // Labels and current keys of the vanilla actions, in InputName order.
        private static string[] _vanillaLabels;
        private static int[] _vanillaPrimary;
        private static int[] _vanillaSecondary;
        private static string VanillaLabel(InputName input) {
            switch (input) {
                case InputName.Up: return "Move up";
                case InputName.Down: return "Move down";
                case InputName.Left: return "Move left";
                case InputName.Right: return "Move right";
                case InputName.Jump: return "Jump";
                case InputName.Sprint: return "Run";
                case InputName.Walk: return "Walk";
                case InputName.Crouch: return "Crouch";
                case InputName.PickUp: return "Pick up";
                case InputName.Activate: return "Activate";
                case InputName.Throw: return "Throw";
                case InputName.RotateCamera: return "Rotate H";
                case InputName.RotateFloatingOriginVertical: return "Rotate V";
                case InputName.ScrollUp: return "Scroll up";
                case InputName.ScrollDown: return "Scroll down";
                case InputName.ReadLogbook: return "Inventory";
                case InputName.ExpandCamera: return "Camera";
                case InputName.ShowHint: return "Hint";
                case InputName.Custom1: return "Custom 1";
                case InputName.Custom2: return "Custom 2";
                case InputName.Custom3: return "Custom 3";
                default: return input.ToString();
            }
        }

        /// <summary>
        /// Starts listening for a new key on entry <paramref name="index"/>.
        /// </summary>
        public static void BeginCapture(int index, KeyCaptureSource source) {
            EnsureInitialized();
            // Out-of-range indices are ignored with no event or sound.
            if (index < 0 || index >= _entries.Length) return;
            // Replaces any capture already running.
            _capture.Begin(index, source, Time.frameCount);
            LastChangedIndex = index;
            Revision++;
            // Only the co-op window plays the click; other sources begin silently.
            if (source == KeyCaptureSource.CoopWindow)
                PlayClick(1.25f);
            NotifyChanged();
        }

        /// <summary>
        /// Cancels an in-flight capture without touching the binding.
        /// </summary>
        public static bool CancelCapture(
            KeyCaptureSource onlySource = KeyCaptureSource.None,
            bool playSound = true) {
            // Returns false with no sound or event when nothing matching was listening.
            if (!_capture.Cancel(Time.frameCount, onlySource))
                return false;
            Revision++;
            if (playSound) PlayBack();
            NotifyChanged();
            return true;
        }

        /// <summary>
        /// Clears the binding on an optional entry.
        /// </summary>
        public static void ClearKey(int index) {
            EnsureInitialized();
            if (index < 0 || index >= _entries.Length) return;
            CoopKeybindEntry entry = _entries[index];
            // Required entries cannot be cleared; the call then does nothing, not even cancel a
            // capture.
            if (!entry.AllowNone) return;
            // Any capture is cancelled first so a pending key cannot overwrite the cleared value.
            _capture.Cancel(Time.frameCount, KeyCaptureSource.None);
            WriteEntry(entry, KeyCode.None);
            LastChangedIndex = index;
            Revision++;
            PlayBack();
            NotifyChanged();
        }

        /// <summary>
        /// Restores every entry to its shipped key.
        /// </summary>
        public static void ResetAllToDefaults(bool playSound = true) {
            EnsureInitialized();
            // This cancel raises no event of its own; the single Revision bump below covers it.
            _capture.Cancel(Time.frameCount, KeyCaptureSource.None);
            try {
                // Held across the whole loop so the SettingChanged handler skips each write; one
                // Revision bump and one notify follow instead of one per entry.
                _internalWrite = true;
                for (int i = 0; i < _entries.Length; i++)
                    _entries[i].Config.Value = _entries[i].DefaultKey;
            } finally {
                _internalWrite = false;
            }
            // -1 because no single entry changed.
            LastChangedIndex = -1;
            Revision++;
            if (playSound) PlayClick(1.4f);
            NotifyChanged();
        }

        public static string FormatKey(KeyCode key) =>
            CoopKeybindLogic.FormatKey((int)key, key.ToString());

        /// <summary>
        /// Fills parallel arrays with a readable binding and a conflict hint for
        /// every entry, in registry order. Used by the custom keybind window.
        /// </summary>
        public static void FillConflicts(string[] labels, string[] conflicts) {
            EnsureInitialized();
            // Refreshed from the config first, because bindings may have been edited outside this
            // class.
            for (int i = 0; i < _entries.Length; i++)
                _entryKeys[i] = (int)_entries[i].Config.Value;
            RefreshVanillaCache();
            int count = _entries.Length;
            // Rows are written only up to the shortest supplied array; a null array is skipped.
            if (labels != null) count = Math.Min(count, labels.Length);
            if (conflicts != null) count = Math.Min(count, conflicts.Length);
            for (int i = 0; i < count; i++) {
                if (labels != null)
                    labels[i] = FormatKey(_entries[i].Config.Value);
                if (conflicts != null)
                    conflicts[i] = CoopKeybindLogic.FindConflict(
                        i, _entryKeys[i], _entryLabels, _entryKeys,
                        _vanillaLabels, _vanillaPrimary, _vanillaSecondary);
            }
        }

        /// <summary>
        /// Conflict hint for a single entry, built from its current binding.
        /// </summary>
        public static string FindConflict(int entryIndex) {
            EnsureInitialized();
            if (entryIndex < 0 || entryIndex >= _entries.Length) return "";
            for (int i = 0; i < _entries.Length; i++)
                _entryKeys[i] = (int)_entries[i].Config.Value;
            RefreshVanillaCache();
            return CoopKeybindLogic.FindConflict(
                entryIndex, _entryKeys[entryIndex], _entryLabels, _entryKeys,
                _vanillaLabels, _vanillaPrimary, _vanillaSecondary);
        }

        // Read the two vanilla slots per action live, so rebinds done with
        // Sailwind's own Set it window are reflected next time a build runs.
        private static void RefreshVanillaCache() {
            for (int i = 0; i < _vanillaInputs.Length; i++) {
                try {
                    // The second argument picks the secondary slot.
                    _vanillaPrimary[i] = (int)GameInput.GetKeyCode(_vanillaInputs[i], false, false);
                    _vanillaSecondary[i] = (int)GameInput.GetKeyCode(_vanillaInputs[i], true, false);
                } catch {
                    _vanillaPrimary[i] = CoopKeybindLogic.KeyNone;
                    _vanillaSecondary[i] = CoopKeybindLogic.KeyNone;
                }
            }
        }

        /// <summary>
        /// Polls the capture. Call once per frame while the window is open.
        /// Uses <c>Input.anyKeyDown</c> + <c>GetKeyDown</c> rather than
        /// <c>Event.current</c>.
        /// </summary>
        public static void Tick() {
            // Returns before initialisation when idle, so the per-frame cost stays low.
            if (!_capture.IsListening) return;
            EnsureInitialized();
            int frame = Time.frameCount;
            // Ignore the click that opened capture, then one input event per frame.
            if (frame <= _capture.StartedFrame || !Input.anyKeyDown) return;
            int activeIndex = _capture.ActiveIndex;
            // An index that no longer names an entry drops the capture entirely, with no event or
            // sound.
            if (activeIndex < 0 || activeIndex >= _entries.Length) {
                _capture.Reset();
                return;
            }
            bool allowNone = _entries[activeIndex].AllowNone;
            // Checked ahead of the loop because _bindableKeyCodes excludes Escape; it wins over
            // any other key pressed on the same frame.
            if (Input.GetKeyDown(KeyCode.Escape)) {
                if (_capture.TryProcess(frame, (int)KeyCode.Escape,
                        allowNone, out _, out _)) {
                    Revision++;
                    PlayBack();
                    NotifyChanged();
                }
                return;
            }
            // Windows/Unity can report AltGr as LAlt plus synthesized LControl.
            // Ignore that Control edge so an AltGr chord cannot prematurely close
            // capture before the following printable key arrives.
            bool rightAltDown = Input.GetKeyDown(KeyCode.RightAlt)
                || Input.GetKeyDown((KeyCode)CoopKeybindLogic.KeyAltGr);
            // Only the first key that ends capture is taken; when several go down on one frame,
            // KeyCode enum order decides.
            for (int codeIndex = 0; codeIndex < _bindableKeyCodes.Length; codeIndex++) {
                KeyCode code = _bindableKeyCodes[codeIndex];
                if (CoopKeybindLogic.IsSynthesizedLeftControl((int)code, rightAltDown))
                    continue;
                if (!Input.GetKeyDown(code))
                    continue;
                if (!_capture.TryProcess(frame, (int)code, allowNone,
                        out int changedIndex, out KeyCaptureResult result)) {
                    // Reached for Backspace or Delete on a required entry, which leave capture
                    // running.
                    continue;
                }
                // Clear stores KeyCode.None; Bind stores the captured code.
                WriteEntry(_entries[changedIndex],
                    result.Kind == KeyCaptureKind.Clear
                        ? KeyCode.None
                        : (KeyCode)result.KeyCode);
                LastChangedIndex = changedIndex;
                Revision++;
                if (result.Kind == KeyCaptureKind.Clear) PlayBack();
                else PlayClick(1.4f);
                NotifyChanged();
                return;
            }
        }

        private static void WriteEntry(CoopKeybindEntry entry, KeyCode value) {
            try {
                // Set before the write so the SettingChanged event it raises is not counted a
                // second time as external.
                _internalWrite = true;
                entry.Config.Value = value;
            } finally {
                _internalWrite = false;
            }
        }

        // Catches edits from anywhere else (a hand edited cfg, or a
        // BepInEx config manager) so labels stay truthful.
        private static void OnExternalSettingChanged(object sender, EventArgs e) {
            // Writes made here already bump Revision and notify.
            if (_internalWrite) return;
            Revision++;
            NotifyChanged();
        }

        private static void NotifyChanged() {
            // Local copy, so an unsubscribe during the loop does not change the list being walked.
            Action handler = Changed;
            if (handler == null) return;
            // Each listener runs in its own try, so one failure does not stop the rest.
            foreach (Action listener in handler.GetInvocationList()) {
                try { listener(); } catch (Exception ex) {
                    Plugin.Logger?.LogWarning("[Keybinds] Listener error: " + ex.Message);
                }
            }
        }

        // Reuses the vanilla UI sounds.
        private static void PlayClick(float pitch) {
            // Sound is best effort: a missing player or a failing call never interrupts rebinding.
            try { UISoundPlayer.instance?.PlayUISound(UISounds.PlayerClick, 1f, pitch); }
            catch { }
        }

        private static void PlayBack() {
            try { UISoundPlayer.instance?.PlayUISound(UISounds.PlayerBack, 1f, 1.1f); }
            catch { }
        }
        private static readonly KeyCaptureState _capture = new KeyCaptureState();
        private static KeyCode[] _bindableKeyCodes;
        private static InputName[] _vanillaInputs;
        /// <summary>
        /// True only while WriteEntry or ResetAllToDefaults is writing.
        /// </summary>
        private static bool _internalWrite;

        /// <summary>
        /// Index of the entry changed or captured most recently, -1 after a
        /// reset or before any change since launch.
        /// </summary>
        public static int LastChangedIndex { get; private set; } = -1;
    }
}
