/*
 * Lets MusicMod instruments be heard by crewmates in co-op. Init finds MusicMod through
 * reflection, and ApplyPatches, which must run after it, hooks the instrument strike and the flute
 * and hurdy-gurdy key reads. A local strike or a change in a held flute note goes out through
 * CrewMusic.Send; OnRemoteNote replays incoming strikes through the same strike method and records
 * flute notes in _remote. The rewritten flute key read then answers from _remote, so the flute
 * plays the crewmate's note. Scaled volumes in _sourceScales keep their unscaled base, which is
 * restored before any local play, on Tick cleanup and on Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Shares playing on MusicMod instruments between crewmates.
    ///
    /// Strikes on any instrument are sent as notes and replayed through the same MusicMod
    /// method on the receiving side. The flute's held notes are sent as voice states; a
    /// remote flute's key reads are answered from the crewmate's note. Remote playback is
    /// scaled by the crew instrument volume.
    /// </summary>
    public static class MusicModCompat
    {
        /// <summary>
        /// Key looked up in the BepInEx chainloader's plugin table to detect MusicMod.
        /// </summary>
        public const string Guid = "com.vikingdmike.musicmod";

        // The LaudMod assembly's name, used when the plugin instance is missing.
        private const string AssemblyName = "LaudMod";

        /// <summary>
        /// Reflected MusicMod members, filled by Init and null when absent. SyncEnabled needs all
        /// of them except _gurdyRead, which is optional.
        /// </summary>
        private static Type _instrumentType;
        private static Type _fluteType;
        private static MethodInfo _strike;
        private static MethodInfo _fluteRead;
        private static MethodInfo _gurdyRead;
        private static FieldInfo _playing;
        private static FieldInfo _note;
        private static PropertyInfo _data;
        private static FieldInfo _keys;
        /// <summary>
        /// True only while OnRemoteNote invokes the strike itself, so that StrikePrefix and
        /// StrikePostfix neither restore the volume just scaled nor send the replayed note back
        /// out.
        /// </summary>
        private static bool _applying;   // own replay firing

        public static bool IsInstalled { get; private set; }
        public static bool SyncEnabled { get; private set; }

        public static void Init()
        {
            // Both flags start false, so a call that returns early or throws never leaves a stale
            // true from an earlier run.
            IsInstalled = false;
            SyncEnabled = false;
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info == null)
                {
                    Plugin.Logger.LogInfo("[MusicCompat] MusicMod not installed.");
                    return;
                }
                // Set as soon as the plugin is registered, even if its members fail to resolve
                // later.
                IsInstalled = true;

                var version = info.Metadata.Version.ToString();
                // Without a plugin instance, the first loaded assembly named LaudMod is used
                // instead.
                var assembly = info.Instance != null
                    ? info.Instance.GetType().Assembly
                    : AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a => a.GetName().Name == AssemblyName);
                _instrumentType = assembly?.GetType("LaudMod.InstrumentoItem");
                _fluteType = assembly?.GetType("LaudMod.FlautaItem");
                var gurdyType = assembly?.GetType("LaudMod.ZanfonaItem");
                var instrumentBase = assembly?.GetType("LaudMod.Instrumento");
                _strike = _instrumentType != null
                    ? AccessTools.Method(_instrumentType, "Golpe", new[] { typeof(int) })
                    : null;
                _playing = _instrumentType != null ? AccessTools.Field(_instrumentType, "tocando") : null;
                _data = _instrumentType != null ? AccessTools.Property(_instrumentType, "Datos") : null;
                _fluteRead = _fluteType != null
                    ? AccessTools.DeclaredMethod(_fluteType, "LeerTeclas", new[] { typeof(bool) })
                    : null;
                _note = _fluteType != null ? AccessTools.Field(_fluteType, "notaActual") : null;
                _gurdyRead = gurdyType != null
                    ? AccessTools.DeclaredMethod(gurdyType, "LeerTeclas", new[] { typeof(bool) })
                    : null;
                _keys = instrumentBase != null ? AccessTools.Field(instrumentBase, "Teclas") : null;
                // InputGetKeyDown and InputGetKey are static field initializers, so they are
                // already set when this runs. The transpiler needs both to find the flute's key
                // reads.
                SyncEnabled = _strike != null && _playing != null && _data != null
                              && _fluteRead != null && _note != null && _keys != null
                              && InputGetKeyDown != null && InputGetKey != null;

                if (SyncEnabled)
                    Plugin.Logger.LogInfo($"[MusicCompat] MusicMod v{version} detected; instrument sync enabled" +
                        (_gurdyRead == null ? " (no hurdy-gurdy in this version)." : "."));
                else
                    Plugin.Logger.LogWarning($"[MusicCompat] MusicMod v{version} detected, but its members did not " +
                        "resolve. Instrument sync disabled, so crewmates will not hear each other play. " +
                        "Check for a Sailwind Co-op update.");
            }
            catch (Exception e)
            {
                // Any failure in detection disables sync, while IsInstalled keeps whatever value
                // it had reached.
                SyncEnabled = false;
                Plugin.Logger.LogWarning($"[MusicCompat] Detection threw. Instrument sync disabled. {e}");
            }
        }

        public static void ApplyPatches(Harmony harmony)
        {
            // Nothing is patched unless Init resolved every required member.
            if (!SyncEnabled) return;
            try
            {
                harmony.Patch(_strike,
                    prefix: new HarmonyMethod(typeof(MusicModCompat), nameof(StrikePrefix)),
                    postfix: new HarmonyMethod(typeof(MusicModCompat), nameof(StrikePostfix)));
                // The flute and the gurdy read raw keys through their own LeerTeclas.
                // Postfix publishes what the holder just read; the transpiler routes
                // every key read through an adapter that answers for a remote instrument.
                harmony.Patch(_fluteRead,
                    prefix: new HarmonyMethod(typeof(MusicModCompat), nameof(ReadPrefix)),
                    postfix: new HarmonyMethod(typeof(MusicModCompat), nameof(FluteReadPostfix)),
                    transpiler: new HarmonyMethod(typeof(MusicModCompat), nameof(FluteReadTranspiler)));
                // The hurdy-gurdy gets only the prefix. Its held notes are not published, and its
                // reads are not rewritten.
                if (_gurdyRead != null)
                    harmony.Patch(_gurdyRead,
                        prefix: new HarmonyMethod(typeof(MusicModCompat), nameof(ReadPrefix)));
            }
            catch (Exception e)
            {
                // Clearing the flag makes OnRemoteNote ignore instrument notes from then on. Horn
                // notes are still forwarded.
                SyncEnabled = false;
                Plugin.Logger.LogWarning($"[MusicCompat] Patching threw. Instrument sync disabled. {e}");
            }
        }

        /// <summary>Restores every scaled volume and forgets all voices and sent states.</summary>
        public static void Reset()
        {
            // Only sources that still exist and are still marked scaled get their base volume
            // back, because RestoreItemSources may already have reset some.
            foreach (var kv in _sourceScales)
            {
                if (kv.Key != null && kv.Value.Scaled)
                    kv.Key.volume = kv.Value.UnscaledVolume;
            }
            _sourceScales.Clear();
            _remote.Clear();
            _sent.Clear();
            _applying = false;
        }

        /// <summary>
        /// Puts every AudioSource under the item, inactive ones included, back to its recorded
        /// base. The entry stays with Scaled false, so the next ScaleItemSources call records a
        /// fresh base.
        /// </summary>
        private static void RestoreItemSources(ShipItem item)
        {
            if (item == null || _sourceScales.Count == 0) return;
            foreach (var src in item.GetComponentsInChildren<AudioSource>(true))
            {
                if (src != null && _sourceScales.TryGetValue(src, out var st) && st.Scaled)
                {
                    src.volume = st.UnscaledVolume;
                    st.Scaled = false;
                }
            }
        }

        /// <summary>
        /// Scales each AudioSource under the item from its base volume and adds entries for sources
        /// not seen before.
        /// </summary>
        private static void ScaleItemSources(ShipItem item, float mult)
        {
            if (item == null) return;
            foreach (var src in item.GetComponentsInChildren<AudioSource>(true))
            {
                if (src == null) continue;
                if (!_sourceScales.TryGetValue(src, out var st))
                    _sourceScales[src] = st = new SourceScaleState();
                // The base is captured only when the source is not already scaled, so repeated
                // calls do not compound. For example, with a base of 0.8 and mult 0.5, the volume
                // is 0.4 after one call and still 0.4 after a second one.
                if (!st.Scaled) st.UnscaledVolume = src.volume;
                src.volume = st.UnscaledVolume * mult;
                st.Scaled = true;
            }
        }

        // ---------------------------------------------------- local behavior

        /// <summary>Our own playing is never scaled: restore the held item's saved base
        /// volumes before it strikes.</summary>
        private static void StrikePrefix(ShipItem __instance)
        {
            try
            {
                // Only a held instrument striking outside a replay counts as local play.
                if (_applying || __instance == null || __instance.held == null) return;
                // Undoes any crew-volume scaling left from a crewmate's play, so our own note
                // sounds at full base volume.
                RestoreItemSources(__instance);
            }
            catch (Exception e) { PatchGuard.Fail(Report, e); }
        }

        private static void StrikePostfix(ShipItem __instance, int nota)
        {
            try
            {
                if (!CrewMusic.Active || _applying) return;
                // An unheld instrument striking here can only be a replay, so it is not sent
                // again.
                if (__instance == null || __instance.held == null) return;   // remote/own replay
                // Strikes are one-shots and are always sent with Playing set to true.
                CrewMusic.Send(__instance, CrewNoteKind.Strike, nota, true);
            }
            catch (Exception e) { PatchGuard.Fail(Report, e); }
        }

        // ---------------------------------------------------------- flute read

        /// <summary>Restores the base volumes of an instrument held here or voiced by a crewmate
        /// before its key read, and keeps a remote instrument active while the crew instrument
        /// volume is above zero.</summary>
        private static void ReadPrefix(ShipItem __instance, ref bool activo)
        {
            try
            {
                // Volumes go back to base for the read; FluteReadPostfix scales a remote flute
                // again afterwards. A crewmate's strike on an unheld instrument keeps its crew
                // volume, as the hurdy-gurdy has no such postfix.
                if (_sourceScales.Count > 0 && __instance != null
                    && (__instance.held != null || _remote.ContainsKey(__instance)))
                    RestoreItemSources(__instance);

                // Only an unheld instrument with a remote voice has its active flag overridden.
                if (_remote.Count == 0 || __instance == null || __instance.held != null) return;
                if (_remote.ContainsKey(__instance))
                    activo = CrewMusic.InstrumentVolume > 0.001f;
            }
            catch (Exception e) { PatchGuard.Fail(Report, e); }
        }

        /// <summary>Rewrites the flute's Input.GetKeyDown / Input.GetKey calls into KeyDown and
        /// KeyHeld so a remote flute reads back its crewmate's note.</summary>
        private static IEnumerable<CodeInstruction> FluteReadTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Each Input.GetKeyDown(KeyCode) and Input.GetKey(KeyCode) call is replaced by a
            // static call that takes the KeyCode already on the stack plus the flute instance.
            var keyDown = AccessTools.Method(typeof(MusicModCompat), nameof(KeyDown));
            var key = AccessTools.Method(typeof(MusicModCompat), nameof(KeyHeld));
            int swapped = 0;
            foreach (var ci in instructions)
            {
                bool isDown = ci.Calls(InputGetKeyDown);
                if (isDown || ci.Calls(InputGetKey))
                {
                    // Ldarg_0 pushes the instance as the second argument. Moving the original
                    // call's labels and exception blocks onto it keeps branches that targeted the
                    // call landing at the start of the new sequence.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(ci).MoveBlocksFrom(ci);
                    // Moved, not copied, so the replacement call carries no copy of them.
                    yield return new CodeInstruction(OpCodes.Call, isDown ? keyDown : key);
                    swapped++;
                }
                else
                    yield return ci;
            }
            // With no swap, the patched method still runs, but remote flute notes never read as
            // pressed.
            if (swapped == 0)
                Plugin.Logger.LogWarning("[MusicCompat] Found no key reads in the flute's LeerTeclas; " +
                    "held notes from crewmates will be silent.");
        }

        /// <summary>
        /// For an unheld flute with a remote voice, the answer ignores the real keyboard. It is
        /// true only for the voice's key while a note is held. With Note 2 mapped to K, reading K
        /// gives true, and reading any other key gives false.
        /// </summary>
        public static bool KeyDown(KeyCode code, ShipItem self)
        {
            if (_remote.Count != 0 && self != null && self.held == null && _remote.TryGetValue(self, out var vz))
                return vz.Note >= 0 && code == vz.Key && code != KeyCode.None;
            // Local reads return false while co-op keybinds suppress gameplay input.
            if (CoopKeybinds.SuppressGameplayInput) return false;
            return Input.GetKeyDown(code);
        }

        /// <summary>
        /// Gives the same answer as KeyDown for remote voices, so a held remote note reads as both
        /// pressed and held on every read.
        /// </summary>
        public static bool KeyHeld(KeyCode code, ShipItem self)
        {
            if (_remote.Count != 0 && self != null && self.held == null && _remote.TryGetValue(self, out var vz))
                return vz.Note >= 0 && code == vz.Key && code != KeyCode.None;
            if (CoopKeybinds.SuppressGameplayInput) return false;
            return Input.GetKey(code);
        }

        // ---------------------------------------------------------- sharing side

        private static void FluteReadPostfix(ShipItem __instance)
        {
            try { FluteReadPostfixCore(__instance); }
            catch (Exception e) { PatchGuard.Fail(Report, e); }
        }

        private static void FluteReadPostfixCore(ShipItem __instance)
        {
            if (!CrewMusic.Active || __instance == null) return;
            bool held = __instance.held != null;
            // An unheld flute with no sent entry is a crewmate's or an idle instrument. An unheld
            // flute that still has a sent entry falls through, so its release gets published.
            if (!held && !_sent.ContainsKey(__instance))
            {
                // A remote read: a crewmate's flute is kept at the crew instrument volume.
                if (_remote.ContainsKey(__instance))
                {
                    float mult = CrewMusic.InstrumentVolume;
                    // Scaling is skipped when the crew volume is effectively full.
                    if (mult < 0.999f) ScaleItemSources(__instance, mult);
                }
                return;
            }

            // An unheld flute that is still in the ledger publishes Playing false and Note -1,
            // which tells crewmates to release.
            var s = new SentState { Playing = false, Note = -1 };
            if (held)
            {
                s.Playing = (bool)_playing.GetValue(__instance);
                // The current note is read only while playing. Otherwise the state stays -1.
                s.Note = s.Playing ? (int)_note.GetValue(__instance) : -1;
            }
            bool idle = !s.Playing && s.Note < 0;
            // Repeated states are dropped. With no ledger entry, an idle state is dropped. For
            // example, playing note 3 sends once, the same read next frame sends nothing, and the
            // release sends the idle state once.
            if (_sent.TryGetValue(__instance, out var last)
                    ? s.Playing == last.Playing && s.Note == last.Note
                    : idle) return;

            // Advance the ledger only when the send went out.
            if (CrewMusic.Send(__instance, CrewNoteKind.Voice, s.Note, s.Playing))
            {
                // Idle entries are removed, so the ledger holds only flutes with a published note.
                // A failed send leaves the old entry, and the next read retries.
                if (idle) _sent.Remove(__instance);
                else _sent[__instance] = s;
            }

        }

        /// <summary>Replays a crewmate's note on the shared instrument; a volume of 0 is a true mute.</summary>
        public static void OnRemoteNote(CrewNoteMsg packet)
        {
            // Horn notes are forwarded even when instrument sync is disabled.
            if (packet.Kind == CrewNoteKind.Horn)
            {
                VikingHornCompat.OnRemoteHorn(packet);
                return;
            }
            if (!SyncEnabled) return;
            var item = ItemSync.Instance?.FindSharedItem(packet.ItemInstanceId, packet.PrefabIndex);
            if (item == null || !_instrumentType.IsInstanceOfType(item)) return;
            // A local holder takes precedence: any remote voice is dropped and the volume goes
            // back to base.
            if (item.held != null)   // we hold it
            {
                _remote.Remove(item);
                RestoreItemSources(item);
                return;
            }
            if (packet.Kind == CrewNoteKind.Strike)
            {
                float mult = CrewMusic.InstrumentVolume;
                // A strike cannot be faded down after it starts, so near-zero volume skips it
                // entirely.
                if (mult <= 0.001f) return;   // strikes are one-shots: they cannot be faded down
                _applying = true;
                try
                {
                    // Restore before scale, so the new scale starts from the true base.
                    RestoreItemSources(item);
                    ScaleItemSources(item, mult);
                    _strike.Invoke(item, new object[] { packet.Note });
                }
                catch (Exception e) { Plugin.Logger.LogWarning($"[MusicCompat] Could not play a crewmate's note on {item.name}: {e.Message}"); }
                finally { _applying = false; }
                return;
            }
            // Only flutes keep remote voice states. Other instruments ignore voice packets.
            if (!_fluteType.IsInstanceOfType(item)) return;

            if (!packet.Playing)
            {
                // A release from a different actor does not end the current player's voice.
                if (_remote.TryGetValue(item, out var prior) && prior.Actor == packet.Actor)
                    _remote.Remove(item);
                return;
            }

            // A new actor replaces the voice and resets Since, which starts Tick's grace period
            // again.
            if (!_remote.TryGetValue(item, out var v) || v.Actor != packet.Actor)
            {
                v = new RemoteVoice { Actor = packet.Actor, Since = Time.unscaledTime };
                _remote[item] = v;
            }
            v.Note = packet.Note;
            // The note slot is turned into this client's own keybind, which the rewritten key
            // reads compare against.
            v.Key = KeyFor(item, packet.Note);
        }

        /// <summary>A player left the crew: stop answering the reads for her instruments.</summary>
        public static void ClearRemoteActor(uint actor)
        {
            // Actor 0 is ignored.
            if (actor == 0 || _remote.Count == 0) return;
            // Matches are collected first, because _remote cannot change while it is being
            // enumerated.
            _scratch.Clear();
            foreach (var kv in _remote)
                if (kv.Value.Actor == actor) _scratch.Add(kv.Key);
            foreach (var item in _scratch)
            {
                _remote.Remove(item);
                RestoreItemSources(item);
            }
            _scratch.Clear();
        }

        private const float VoiceGrace = 2f;
        private const float TickInterval = 0.5f;
        private static float _nextTick;

        /// <summary>Ends remote voices whose instrument is gone, now held here, or no longer
        /// held by the remote player after a grace period.</summary>
        public static void Tick()
        {
            // Cleanup runs at most every TickInterval seconds of unscaled time.
            if (_remote.Count == 0 || Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + TickInterval;
            _scratch.Clear();
            foreach (var kv in _remote)
            {
                // A destroyed instrument, or one now held here, loses its remote voice at once.
                if (kv.Key == null || kv.Key.held != null)
                    _scratch.Add(kv.Key);
                else if (!(ItemSync.Instance?.HeldByRemotePlayer(kv.Key, kv.Value.Actor) ?? false)
                         && Time.unscaledTime - kv.Value.Since > VoiceGrace)
                    _scratch.Add(kv.Key);
            }
            foreach (var item in _scratch)
            {
                _remote.Remove(item);
                RestoreItemSources(item);
            }
            _scratch.Clear();
        }

        private static void Report(Exception error) =>
            Plugin.Logger.LogWarning($"[MusicCompat] {error.Message}");

        /// <summary>Key that plays the given note slot on this client.</summary>
        private static KeyCode KeyFor(ShipItem item, int note)
        {
            // A negative note gives KeyCode.None, which KeyDown and KeyHeld never match.
            if (note < 0) return KeyCode.None;
            try
            {
                var datos = _data.GetValue(item, null);
                // Teclas is read from the instrument's Datos object as an array of config entries.
                // A slot outside the array or a null entry gives KeyCode.None.
                var teclas = datos != null ? _keys.GetValue(datos) as ConfigEntry<KeyCode>[] : null;
                if (teclas == null || note >= teclas.Length || teclas[note] == null) return KeyCode.None;
                return teclas[note].Value;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"[MusicCompat] Could not read the note keys of {item.name}: {e.Message}");
                return KeyCode.None;
            }
        }

        /// <summary>
        /// Resolved when the type initializes. Init requires both, and the transpiler matches calls
        /// against them.
        /// </summary>
        private static readonly MethodInfo InputGetKeyDown =
            AccessTools.Method(typeof(Input), nameof(Input.GetKeyDown), new[] { typeof(KeyCode) });
        private static readonly MethodInfo InputGetKey =
            AccessTools.Method(typeof(Input), nameof(Input.GetKey), new[] { typeof(KeyCode) });

        /// <summary>AudioSources this patch scaled, with their unscaled volumes.</summary>
        private static readonly Dictionary<AudioSource, SourceScaleState> _sourceScales =
            new Dictionary<AudioSource, SourceScaleState>();

        /// <summary>
        /// UnscaledVolume is the volume before scaling. Scaled says whether the source currently
        /// holds a scaled volume.
        /// </summary>
        private sealed class SourceScaleState
        {
            public float UnscaledVolume;
            public bool Scaled;
        }

        // ------------------------------------------------- remote voices

        private class RemoteVoice
        {
            public uint Actor;
            public float Since;
            public int Note = -1;   // note to read back; -1 while the holder releases
            public KeyCode Key;
        }

        /// <summary>
        /// Unheld flutes voiced by a crewmate, keyed by item. Entries are added only by
        /// OnRemoteNote.
        /// </summary>
        private static readonly Dictionary<ShipItem, RemoteVoice> _remote =
            new Dictionary<ShipItem, RemoteVoice>();

        /// <summary>
        /// Last voice state sent for each instrument. Only instruments with a published note remain
        /// here.
        /// </summary>
        private static readonly Dictionary<ShipItem, SentState> _sent =
            new Dictionary<ShipItem, SentState>();

        /// <summary>
        /// Shared buffer for removals in ClearRemoteActor and Tick. It is cleared before and after
        /// each use.
        /// </summary>
        private static readonly List<ShipItem> _scratch = new List<ShipItem>();

        private struct SentState
        {
            public bool Playing;
            public int Note;
        }
    }
}
