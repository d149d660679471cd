using System;
using System.Text;

namespace SailwindCoop.Runtime {
    /// <summary>
    /// Pure, Unity-free rules for the coop settings surface: volume stepping,
    /// save-slot selection and player-name cleanup. Kept out of the BepInEx
    /// sources so it can be unit-tested without a Sailwind runtime.
    /// </summary>
    public static class CoopSettingsLogic {
        // Save-slot rules. Vanilla saves live in slots 0..MaxVanillaSaveSlot;
        // slot 6 names the single dedicated co-op file.
        public const int MinSaveSlot = 0;
        public const int MaxVanillaSaveSlot = 5;
        public const int DedicatedCoopSaveSlot = 6;
        /// <summary>
        /// Must stay DedicatedCoopSaveSlot + 1, because CycleSaveSlot uses it as the wrap modulus.
        /// </summary>
        public const int SaveSlotCount = 7;                              // 0..6 inclusive

        // Voice-waves policy modes.
        public const int VoiceWavesOff = 0;
        public const int VoiceWavesShoutOnly = 1;
        public const int VoiceWavesAlways = 2;

        /// <summary>
        /// Steps a 0..<paramref name="maxVolume"/> volume by
        /// <paramref name="deltaSteps"/> tenths, clamping between 0 and the
        /// allowed max. Values the UI writes are always multiples of 0.1, so
        /// stepping the rounded tenth count stays exact for the live volume.
        /// </summary>
        public static float StepVolume(float current, int deltaSteps, float maxVolume = 1f) {
            // A max below 0.1 would round to zero steps, so it falls back to 1.
            if (float.IsNaN(maxVolume) || float.IsInfinity(maxVolume) || maxVolume < 0.1f)
                maxVolume = 1f;
            // A NaN or infinite current resets to full and is then clamped to the max.
            if (float.IsNaN(current) || float.IsInfinity(current))
                current = 1f;
            float clampedStart = current < 0f ? 0f : (current > maxVolume ? maxVolume : current);
            // Example: max 1.5 gives 15 steps; current 0.33 with +1 gives round(3.3) = 3, then 4,
            // so 0.4.
            int maxSteps = Math.Max(1, (int)Math.Round(maxVolume * 10f, MidpointRounding.AwayFromZero));
            int steps = (int)Math.Round(clampedStart * 10f, MidpointRounding.AwayFromZero)
                + deltaSteps;
            // Clamping in whole steps pins a large delta at 0 or the max instead of overshooting.
            if (steps < 0) steps = 0;
            if (steps > maxSteps) steps = maxSteps;
            return steps / 10f;
        }

        /// <summary>
        /// "Muted" for (near) zero, otherwise a rounded percentage
        /// (0.33 -> "33%"). Invalid inputs collapse to safe fallbacks.
        /// </summary>
        public static string FormatVolume(float value, float maxVolume = 1f) {
            if (float.IsNaN(maxVolume) || float.IsInfinity(maxVolume) || maxVolume < 0.1f)
                maxVolume = 1f;
            if (float.IsNaN(value) || float.IsInfinity(value)) value = 1f;
            float clamped = value < 0f ? 0f : (value > maxVolume ? maxVolume : value);
            // Examples: 0.004 -> "Muted", 0.006 -> "1%"; with a max of 1.5 the top reads "150%".
            if (clamped <= 0.005f) return "Muted";
            return Math.Round(clamped * 100f, MidpointRounding.AwayFromZero).ToString() + "%";
        }

        /// <summary>
        /// Forces a requested save slot into 0..<see cref="DedicatedCoopSaveSlot"/>.
        /// </summary>
        public static int ClampSaveSlot(int slot) {
            if (slot < MinSaveSlot) return MinSaveSlot;
            if (slot > DedicatedCoopSaveSlot) return DedicatedCoopSaveSlot;
            return slot;
        }

        /// <summary>
        /// True for the dedicated co-op file.
        /// </summary>
        public static bool IsDedicatedCoopSlot(int slot) =>
            ClampSaveSlot(slot) == DedicatedCoopSaveSlot;

        /// <summary>
        /// Steps the in-game save slot forward or backward with wrap-around,
        /// cycling through all <see cref="SaveSlotCount"/> slots and including
        /// the dedicated slot 6.
        /// </summary>
        public static int CycleSaveSlot(int currentSlot, int delta = 1) {
            // Out-of-range slots are clamped first. Examples: 6 + 1 -> 0; 0 - 1 -> -1, which the
            // next line turns into 6, since C# % keeps the dividend's sign.
            int next = (ClampSaveSlot(currentSlot) + delta) % SaveSlotCount;
            if (next < 0) next += SaveSlotCount;
            return next;
        }

        /// <summary>
        /// "Slot N" for the vanilla range or "Co-op (Slot 7)" for the slot-6
        /// coop file.
        /// </summary>
        public static string FormatSaveSlot(int slot) {
            int clamped = ClampSaveSlot(slot);
            // Display is one-based: slot 0 -> "Slot 1", slot 6 -> "Co-op (Slot 7)".
            return IsDedicatedCoopSlot(clamped) ? "Co-op (Slot 7)" : "Slot " + (clamped + 1);
        }

        public static int ClampVoiceWavesMode(int mode) {
            if (mode < VoiceWavesOff) return VoiceWavesOff;
            if (mode > VoiceWavesAlways) return VoiceWavesAlways;
            return mode;
        }

        public static int CycleVoiceWavesMode(int current, int delta = 1) {
            // 3 is the mode count, Off..Always; wraps like the save slots, so Off - 1 -> Always.
            int next = (ClampVoiceWavesMode(current) + delta) % 3;
            if (next < 0) next += 3;
            return next;
        }

        /// <summary>
        /// Display name for a voice-waves mode.
        /// </summary>
        public static string FormatVoiceWavesMode(int mode) {
            switch (ClampVoiceWavesMode(mode)) {
                case VoiceWavesOff: return "Off";
                case VoiceWavesShoutOnly: return "Shout only";
                default: return "Always";
            }
        }

        /// <summary>
        /// Player-name cleanup: trims whitespace, caps the length and falls
        /// back to "Player" when nothing usable remains (null, empty, spaces
        /// or control characters only).
        /// </summary>
        public static string SanitizePlayerName(string raw) {
            if (string.IsNullOrWhiteSpace(raw))
                return "Player";
            // 32 is the length cap in characters.
            var builder = new StringBuilder(Math.Min(raw.Length, 32));
            for (int i = 0; i < raw.Length; i++) {
                char c = raw[i];
                // Control characters are dropped anywhere; whitespace is dropped only while
                // nothing has been kept, which strips leading spaces even when they follow dropped
                // control characters.
                if (char.IsControl(c) || (builder.Length == 0 && char.IsWhiteSpace(c)))
                    continue;
                builder.Append(c);
                // The cap counts kept characters, so it applies after control characters are
                // removed.
                if (builder.Length >= 32)
                    break;
            }
            // Trim also removes trailing whitespace, so the result can be shorter than 32; a name
            // of control characters alone ends up empty and becomes "Player".
            string value = builder.ToString().Trim();
            return value.Length == 0 ? "Player" : value;
        }
    }
}
