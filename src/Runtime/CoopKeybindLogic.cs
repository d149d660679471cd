using System;

namespace SailwindCoop.Runtime {
    /// <summary>
    /// Unity-free rules for the co-op keybind UI. Kept separate from the
    /// BepInEx/Unity sources so the capture, suppression, formatting and
    /// conflict behaviour can be unit-tested without loading Sailwind.
    /// Unity's KeyCode values are integers; the few constants used here are the
    /// stable public KeyCode numbers.
    /// </summary>
    public readonly struct KeyCaptureResult {
        /// <summary>
        /// Cancel and Clear results carry KeyNone; only a Bind result carries the pressed key.
        /// </summary>
        public readonly KeyCaptureKind Kind;
        public readonly int KeyCode;

        public KeyCaptureResult(KeyCaptureKind kind, int keyCode) {
            Kind = kind;
            KeyCode = keyCode;
        }
    }

    public static class CoopKeybindLogic {
        // Documented stable Unity KeyCode values used by this feature.
        public const int KeyNone = 0;
        public const int KeyBackspace = 8;
        public const int KeyTab = 9;
        public const int KeyReturn = 13;
        public const int KeyEscape = 27;
        public const int KeySpace = 32;
        public const int KeyQuote = 39;
        public const int KeyComma = 44;
        public const int KeyMinus = 45;
        public const int KeyPeriod = 46;
        public const int KeySlash = 47;
        public const int KeyAlpha0 = 48;
        public const int KeyAlpha9 = 57;
        public const int KeySemicolon = 59;
        public const int KeyEquals = 61;
        public const int KeyLeftBracket = 91;
        public const int KeyBackslash = 92;
        public const int KeyRightBracket = 93;
        public const int KeyBackQuote = 96;
        public const int KeyDelete = 127;
        public const int KeyKeypad0 = 256;
        public const int KeyKeypad9 = 265;
        public const int KeyKeypadPeriod = 266;
        public const int KeyKeypadDivide = 267;
        public const int KeyKeypadMultiply = 268;
        public const int KeyKeypadMinus = 269;
        public const int KeyKeypadPlus = 270;
        public const int KeyKeypadEnter = 271;
        public const int KeyKeypadEquals = 272;
        public const int KeyUpArrow = 273;
        public const int KeyDownArrow = 274;
        public const int KeyRightArrow = 275;
        public const int KeyLeftArrow = 276;
        public const int KeyPageUp = 280;
        public const int KeyPageDown = 281;
        public const int KeyF10 = 291;
        public const int KeyRightShift = 303;
        public const int KeyLeftShift = 304;
        public const int KeyRightControl = 305;
        public const int KeyLeftControl = 306;
        public const int KeyRightAlt = 307;
        public const int KeyLeftAlt = 308;
        public const int KeyRightCommand = 309;
        public const int KeyLeftCommand = 310;
        public const int KeyLeftWindows = 311;
        public const int KeyRightWindows = 312;
        public const int KeyAltGr = 313;
        public const int KeyMenu = 319;
        public const int KeyMouse0 = 323;
        public const int KeyMouse1 = 324;
        public const int KeyMouse2 = 325;
        public const int KeyMouse3 = 326;
        public const int KeyMouse6 = 329;
        public const int KeyJoystickFirst = 330;
        public const int KeyJoystickLast = 509;

        /// <summary>
        /// Classifies a key-down event during Set-it capture. Escape always
        /// cancels. Backspace/Delete clear only when the entry allows it;
        /// otherwise they are ignored rather than binding accidentally.
        /// The left and right mouse buttons, Command/Windows/Menu keys and
        /// joystick buttons are ignored, so clicking UI during capture never
        /// creates a bad binding.
        /// </summary>
        public static KeyCaptureResult ClassifyInput(int keyCode, bool allowNone) {
            // Escape is checked first, so it cancels on every entry and can never become a
            // binding.
            if (keyCode == KeyEscape)
                return new KeyCaptureResult(KeyCaptureKind.Cancel, KeyNone);
            // Placed ahead of the bind rule so Backspace and Delete never become a binding; on a
            // required entry the capture simply keeps waiting.
            if (keyCode == KeyBackspace || keyCode == KeyDelete) {
                return allowNone
                    ? new KeyCaptureResult(KeyCaptureKind.Clear, KeyNone)
                    : new KeyCaptureResult(KeyCaptureKind.Ignore, KeyNone);
            }
            // Reject KeyCode.None, the UI mouse buttons, system keys and
            // joystick buttons. Do not use Enum.IsDefined here: Unity's
            // KeyCode is non-contiguous.
            if (keyCode <= KeyNone
                || keyCode == KeyMouse0 || keyCode == KeyMouse1
                || keyCode == KeyRightCommand || keyCode == KeyLeftCommand
                || keyCode == KeyLeftWindows || keyCode == KeyRightWindows
                || keyCode == KeyMenu
                || (keyCode >= KeyJoystickFirst && keyCode <= KeyJoystickLast))
                return new KeyCaptureResult(KeyCaptureKind.Ignore, KeyNone);
            // Everything else binds, including the middle and extra mouse buttons and F10, which
            // FindConflict warns about instead of rejecting.
            return new KeyCaptureResult(KeyCaptureKind.Bind, keyCode);
        }

        /// <summary>
        /// A readable label for a key: digits, keypad keys, extra mouse
        /// buttons, common punctuation, arrows and modifiers get short names,
        /// everything else falls back to the given name.
        /// </summary>
        public static string FormatKey(int keyCode, string fallbackName) {
            // Checked before the ranges so an unbound key shows "---" rather than the fallback
            // name.
            if (keyCode == KeyNone)
                return "---";
            // Top-row digits print bare: 48 -> "0", 57 -> "9".
            if (keyCode >= KeyAlpha0 && keyCode <= KeyAlpha9)
                return ((char)('0' + (keyCode - KeyAlpha0))).ToString();
            // Keypad digits: 256 -> "Num 0", 265 -> "Num 9".
            if (keyCode >= KeyKeypad0 && keyCode <= KeyKeypad9)
                return "Num " + (keyCode - KeyKeypad0);
            if (keyCode == KeyMouse2)
                return "MMB";
            // Counted from Mouse0 as button one: 326 (Mouse3) -> "Mouse 4", 329 (Mouse6) -> "Mouse
            // 7".
            if (keyCode >= KeyMouse3 && keyCode <= KeyMouse6)
                return "Mouse " + (keyCode - KeyMouse0 + 1);
            switch (keyCode) {
                case KeyReturn: return "Enter";
                case KeySpace: return "Space";
                case KeyTab: return "Tab";
                case KeyQuote: return "'";
                case KeyComma: return ",";
                case KeyMinus: return "-";
                case KeyPeriod: return ".";
                case KeySlash: return "/";
                case KeySemicolon: return ";";
                case KeyEquals: return "=";
                case KeyLeftBracket: return "[";
                case KeyBackslash: return "\\";
                case KeyRightBracket: return "]";
                case KeyBackQuote: return "`";
                case KeyKeypadPeriod: return "Num .";
                case KeyKeypadDivide: return "Num /";
                case KeyKeypadMultiply: return "Num *";
                case KeyKeypadMinus: return "Num -";
                case KeyKeypadPlus: return "Num +";
                case KeyKeypadEnter: return "Num Enter";
                case KeyKeypadEquals: return "Num =";
                case KeyUpArrow: return "Up";
                case KeyDownArrow: return "Down";
                case KeyLeftArrow: return "Left";
                case KeyRightArrow: return "Right";
                case KeyPageUp: return "PgUp";
                case KeyPageDown: return "PgDn";
                case KeyLeftShift: return "L-Shift";
                case KeyRightShift: return "R-Shift";
                case KeyLeftControl: return "L-Ctrl";
                case KeyRightControl: return "R-Ctrl";
                case KeyLeftAlt: return "L-Alt";
                case KeyRightAlt: return "R-Alt";
                case KeyAltGr: return "AltGr";
            }
            // A null or empty fallback shows the raw number, so the label is never blank.
            return string.IsNullOrEmpty(fallbackName) ? keyCode.ToString() : fallbackName;
        }

        /// <summary>
        /// Describes the first conflicting binding for <paramref name="keyCode"/>,
        /// checking co-op bindings first (excluding the entry being edited) and
        /// then the two vanilla slots per action so the player sees clashes
        /// before they discover them in play. Returns "" when nothing conflicts.
        /// Equal bindings are allowed to resolve, but the warning stays visible.
        /// </summary>
        public static string FindConflict(
            int entryIndex,
            int keyCode,
            string[] entryLabels,
            int[] entryKeys,
            string[] vanillaLabels,
            int[] vanillaPrimary,
            int[] vanillaSecondary) {
            // An unbound key never conflicts; without this, every empty co-op entry or vanilla
            // slot, which also holds KeyNone, would match.
            if (keyCode == KeyNone)
                return "";
            // A null array skips the co-op group; when lengths differ only the shared prefix is
            // compared.
            if (entryKeys != null && entryLabels != null) {
                int count = Math.Min(entryKeys.Length, entryLabels.Length);
                for (int i = 0; i < count; i++) {
                    // An entryIndex outside the array excludes nothing, so the key is compared
                    // against every entry.
                    if (i == entryIndex) continue;
                    // Only the first clash is reported: co-op entries in array order, then vanilla
                    // actions, then the pause key.
                    if (entryKeys[i] == keyCode)
                        return "Also: " + entryLabels[i];
                }
            }
            // A missing primary or secondary value counts as unbound, so shorter key arrays never
            // throw.
            if (vanillaLabels != null) {
                for (int i = 0; i < vanillaLabels.Length; i++) {
                    int p = vanillaPrimary != null && i < vanillaPrimary.Length
                        ? vanillaPrimary[i] : KeyNone;
                    int s = vanillaSecondary != null && i < vanillaSecondary.Length
                        ? vanillaSecondary[i] : KeyNone;
                    if (p == keyCode || s == keyCode)
                        return "Also: " + vanillaLabels[i];
                }
            }
            // The pause menu owns F10, so warn when an entry uses it.
            if (keyCode == KeyF10)
                return "Also: Pause menu";
            return "";
        }

        /// <summary>
        /// Windows drivers commonly synthesize Left Control while reporting AltGr.
        /// Capture/suppression should ignore LControl in that evidenced combination.
        /// </summary>
        public static bool IsSynthesizedLeftControl(int keyCode, bool rightAltOrAltGrDown) =>
            keyCode == KeyLeftControl && rightAltOrAltGrDown;
    }

    /// <summary>
    /// Tracks one in-flight key capture: which entry is listening, which
    /// surface started it and the frames on which it began and ended.
    /// </summary>
    public sealed class KeyCaptureState {
        /// <summary>
        /// Reset to None when capture ends; LastSource keeps the surface so end-frame suppression
        /// still applies to it.
        /// </summary>
        public KeyCaptureSource Source { get; private set; }
        public KeyCaptureSource LastSource { get; private set; }

        /// <summary>
        /// ActiveIndex -1 means idle; any value of 0 or more is the entry being captured.
        /// </summary>
        public bool IsListening => ActiveIndex >= 0;

        // Also true on the frame capture ended, so the key that ended it does
        // not reach gameplay.
        public bool ShouldSuppress(int currentFrame) =>
            ActiveIndex >= 0 || EndedFrame == currentFrame;

        /// <summary>
        /// Per-surface variant: a capture, or its end frame, on one surface does not suppress input
        /// on another.
        /// </summary>
        public bool ShouldSuppressFor(int currentFrame, KeyCaptureSource source) =>
            (ActiveIndex >= 0 && Source == source)
            || (EndedFrame == currentFrame && LastSource == source);

        /// <summary>
        /// Calling this while already listening retargets the capture; EndedFrame is left as it
        /// was.
        /// </summary>
        public void Begin(int index, KeyCaptureSource source, int currentFrame) {
            ActiveIndex = index;
            Source = source;
            LastSource = source;
            StartedFrame = currentFrame;
        }

        /// <summary>
        /// Stops listening. With <paramref name="onlySource"/> set, only a
        /// capture started from that source is cancelled.
        /// </summary>
        public bool Cancel(int currentFrame, KeyCaptureSource onlySource = KeyCaptureSource.None) {
            // With nothing to cancel, EndedFrame is untouched, so no frame gets suppressed.
            if (ActiveIndex < 0)
                return false;
            // None as the filter cancels a capture from any source.
            if (onlySource != KeyCaptureSource.None && Source != onlySource)
                return false;
            ActiveIndex = -1;
            Source = KeyCaptureSource.None;
            // Recording the end frame keeps the cancelling key out of gameplay for the rest of
            // this frame.
            EndedFrame = currentFrame;
            return true;
        }

        /// <summary>
        /// Feeds one key-down into the capture. Returns true when it ended the
        /// capture (bind, clear or cancel), giving the entry it was for.
        /// </summary>
        public bool TryProcess(
            int currentFrame,
            int keyCode,
            bool allowNone,
            out int entryIndex,
            out KeyCaptureResult result) {
            entryIndex = -1;
            result = default(KeyCaptureResult);
            // Keys on the frame capture began, or earlier, are refused, so the click or key that
            // opened capture cannot become the binding.
            if (ActiveIndex < 0 || currentFrame <= StartedFrame)
                return false;
            KeyCaptureResult classified = CoopKeybindLogic.ClassifyInput(keyCode, allowNone);
            // Ignored keys leave the capture running and report nothing.
            if (classified.Kind == KeyCaptureKind.Ignore)
                return false;
            // Read before ActiveIndex is cleared; the caller writes the result to this entry.
            entryIndex = ActiveIndex;
            ActiveIndex = -1;
            Source = KeyCaptureSource.None;
            EndedFrame = currentFrame;
            result = classified;
            return true;
        }

        /// <summary>
        /// Unlike Cancel, this also drops LastSource and EndedFrame, so no end-frame suppression
        /// follows.
        /// </summary>
        public void Reset() {
            ActiveIndex = -1;
            Source = KeyCaptureSource.None;
            LastSource = KeyCaptureSource.None;
            StartedFrame = -1;
            EndedFrame = -1;
        }

        public int ActiveIndex { get; private set; } = -1;
        public int StartedFrame { get; private set; } = -1;
        public int EndedFrame { get; private set; } = -1;
    }
}
