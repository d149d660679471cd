/*
 * Holds every co-op setting as a BepInEx ConfigEntry, each bound once in the constructor under the
 * General, Network, Keys, Audio or Voice section of the plug-in's config file. Other code keeps
 * one instance and reads or writes each entry's Value, which BepInEx stores in that file. The
 * descriptions only tell the player the ranges. With a plain string description, nothing here
 * clamps or checks a value, so callers such as the co-op window sanitise or step values
 * themselves.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace SailwindCoop
{
    /// <summary>
    /// Every co-op setting, bound on the plug-in's BepInEx config file. The defaults are the ones
    /// the settings page restores.
    /// </summary>
    public sealed class CoopConfig
    {
        /// <summary>
        /// The co-op window stores this only after passing it through
        /// CoopSettingsLogic.SanitizePlayerName, and every join target it builds carries the
        /// current value.
        /// </summary>
        public readonly ConfigEntry<string> PlayerName;
        public readonly ConfigEntry<int> MaxClients;
        /// <summary>
        /// The co-op window passes this to the join-field parser as the port and names it in the
        /// hint it shows when the typed text cannot be read.
        /// </summary>
        public readonly ConfigEntry<int> Port;
        /// <summary>
        /// LanBeacon broadcasts only when its address parses as 255.255.255.255. Any other address,
        /// such as one host's, gets a direct unconnected message on the port instead.
        /// </summary>
        public readonly ConfigEntry<string> LanBeaconAddress;
        public readonly ConfigEntry<bool> SharedWallet;
        /// <summary>
        /// The co-op window formats this slot with CoopSettingsLogic.FormatSaveSlot when it warns
        /// that a join will replace the world saved there.
        /// </summary>
        public readonly ConfigEntry<int> CoopSaveSlot;
        public readonly ConfigEntry<bool> AutoReconnect;
        public readonly ConfigEntry<bool> ConnectionIndicator;
        public readonly ConfigEntry<bool> CatchThrownItems;
        public readonly ConfigEntry<bool> NeedsFrameRateFix;
        public readonly ConfigEntry<string> AvatarSelection;

        /// <summary>
        /// There are eight key entries, and the co-op window keeps room for at most eight key rows.
        /// KeyCode.None, the default for three of them, is Unity's value for no key.
        /// </summary>
        public readonly ConfigEntry<KeyCode> MenuKey;
        public readonly ConfigEntry<KeyCode> EmoteKey;
        public readonly ConfigEntry<KeyCode> GiveKey;
        public readonly ConfigEntry<KeyCode> DiceViewKey;
        public readonly ConfigEntry<KeyCode> SitKey;
        public readonly ConfigEntry<KeyCode> LeanKey;
        public readonly ConfigEntry<KeyCode> PushToTalkKey;
        public readonly ConfigEntry<KeyCode> VoiceShoutKey;

        public readonly ConfigEntry<float> CrewSoundsVolume;
        public readonly ConfigEntry<float> EmoteVoiceVolume;
        public readonly ConfigEntry<float> CrewMusicVolume;
        public readonly ConfigEntry<float> CrewVoiceVolume;

        public readonly ConfigEntry<bool> VoiceEnabled;
        public readonly ConfigEntry<bool> VoiceOpenMic;
        public readonly ConfigEntry<bool> VoiceNoiseSuppression;
        /// <summary>
        /// The co-op window cycles this through the system's devices and back to the empty string.
        /// When the named device is missing, the window reports the one actually in use.
        /// </summary>
        public readonly ConfigEntry<string> VoiceInputDevice;
        public readonly ConfigEntry<float> VoiceMicGain;
        public readonly ConfigEntry<float> VoiceVadThreshold;
        public readonly ConfigEntry<int> VoiceVisualMode;

        /// <summary>
        /// The section and key strings are the names that values are saved under in the file.
        /// Renaming one makes a value already saved there read back as the default given here.
        /// </summary>
        public CoopConfig(ConfigFile config)
        {
            PlayerName = config.Bind("General", "PlayerName", "Player", "The name the other players see (32 characters at most).");
            MaxClients = config.Bind("General", "MaxClients", 4, "How many guests a hosted session takes.");
            Port = config.Bind("Network", "Port", 7777, "The UDP port a host listens on and a LAN join connects to.");
            LanBeaconAddress = config.Bind("Network", "LanBeaconAddress", "255.255.255.255",
                "Where the LAN search sends its beacon: the broadcast address, or one host's address.");
            SharedWallet = config.Bind("General", "SharedWallet", true, "Host: guests spend from the host's purse.");
            CoopSaveSlot = config.Bind("General", "CoopSaveSlot", 6, "The save slot a guest's copy of the host's world goes to (6 is the co-op slot).");
            AutoReconnect = config.Bind("General", "AutoReconnect", true, "Join again by itself after an unexpected disconnect.");
            ConnectionIndicator = config.Bind("General", "ConnectionIndicator", true, "Warn when the link to the other players is poor.");
            CatchThrownItems = config.Bind("General", "CatchThrownItems", true, "Catch items that other players throw at you.");
            NeedsFrameRateFix = config.Bind("General", "NeedsFrameRateFix", true, "Drain hunger, thirst and sleep by time, not by frame rate.");
            AvatarSelection = config.Bind("General", "AvatarSelection", "npc:auto", "Your look: npc:auto, an npc:custom|... look from the Character Studio, a world NPC's npc: key, or an avatar .bundle file in the plug-in's folder.");

            MenuKey = config.Bind("Keys", "MenuKey", KeyCode.F8, "Opens the co-op window.");
            EmoteKey = config.Bind("Keys", "EmoteKey", KeyCode.G, "Gesture wheel.");
            GiveKey = config.Bind("Keys", "GiveKey", KeyCode.H, "Offer or take money.");
            DiceViewKey = config.Bind("Keys", "DiceViewKey", KeyCode.T, "Dice close-up.");
            SitKey = config.Bind("Keys", "SitKey", KeyCode.None, "Sit or stand.");
            LeanKey = config.Bind("Keys", "LeanKey", KeyCode.None, "Lean or stand.");
            PushToTalkKey = config.Bind("Keys", "PushToTalkKey", KeyCode.V, "Hold to talk.");
            VoiceShoutKey = config.Bind("Keys", "VoiceShoutKey", KeyCode.None, "Hold to shout.");

            CrewSoundsVolume = config.Bind("Audio", "CrewSoundsVolume", 0.7f, "Other players' action sounds (0 to 1).");
            EmoteVoiceVolume = config.Bind("Audio", "EmoteVoiceVolume", 1f, "Gesture voices (0 to 1).");
            CrewMusicVolume = config.Bind("Audio", "CrewMusicVolume", 1f, "Other players' instruments (0 to 1).");
            CrewVoiceVolume = config.Bind("Audio", "CrewVoiceVolume", 1f, "Other players' voices (0 to 2).");

            VoiceEnabled = config.Bind("Voice", "VoiceEnabled", true, "Send your microphone.");
            VoiceOpenMic = config.Bind("Voice", "VoiceOpenMic", false, "Send without holding the push-to-talk key.");
            VoiceNoiseSuppression = config.Bind("Voice", "VoiceNoiseSuppression", true, "Filter background noise from the microphone.");
            VoiceInputDevice = config.Bind("Voice", "VoiceInputDevice", "", "Microphone device name; empty for the default one.");
            VoiceMicGain = config.Bind("Voice", "VoiceMicGain", 1f, "Microphone gain.");
            VoiceVadThreshold = config.Bind("Voice", "VoiceVadThreshold", 0.45f, "How loud speech must be for open mic to send.");
            VoiceVisualMode = config.Bind("Voice", "VoiceVisualMode", 2, "Waves over a speaking avatar: 0 off, 1 shout only, 2 always.");
        }
    }
}
