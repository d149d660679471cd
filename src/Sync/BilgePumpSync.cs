/*
 * Keeps bilge pump handles turning in step across players. Record turns local cranking into
 * pending outgoing rotation, plus effort on clients. Tick sends those totals every SendInterval
 * seconds, applies received rotation to each handle, lowers hull water by received effort, and
 * plays a looping sound for motion that is not in the local hand. Receive accepts strokes only
 * from a known player on the host or from the host on a client; the host buffers them and relays
 * them to the other peers with effort zeroed. ResolveHull maps boat indexes to pump lists, and
 * Invalidate and Clear drop bindings and destroy their audio objects.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync;

// Continuous hand-crank rotation. The host owns the final handle value
// and drain effect; each sender contributes only its true per-frame delta.
internal sealed class BilgePumpSync
{
    /// <summary>
    /// Out fields gather local motion until the next send, In fields gather received motion until
    /// the host's Tick applies it, and GuestMotion plays host-relayed rotation on clients.
    /// </summary>
    sealed class Pump
    {
        public BilgePump Handle;
        public ushort BoatIndex, Index;
        public float OutRotation, OutEffort;
        public float InRotation, InEffort;
        public PumpVisualMotion GuestMotion;

        // Receiver-local audio only.
        public AudioSource RemoteAudio;
        /// <summary>
        /// A fade level from 0 to 1 that scales the remote sound's volume.
        /// </summary>
        public float RemoteAudioLevel;
    }

    sealed class Hull
    {
        public Transform Boat;
        public Pump[] Pumps;
    }

    /// <summary>
    /// Seconds between sends, also used as the time constant for host-side smoothing.
    /// </summary>
    const float SendInterval = 0.05f;
    static readonly FieldInfo PumpAudioField =
        AccessTools.Field(typeof(BilgePump), "audio");

    readonly CoopNet _net;
    float _sendTimer;
    readonly Dictionary<ushort, Hull> _hulls = new();
    /// <summary>
    /// Lets Record and Tick reach a handle's binding directly without scanning hull arrays.
    /// </summary>
    readonly Dictionary<BilgePump, Pump> _bindings = new();

    internal BilgePumpSync(CoopNet net) { _net = net; }

    internal void Record(BilgePump handle, float input)
    {
        if (input <= 0 || Time.deltaTime <= 0 || !Ready
            || InteractionContext.Suppressed) return;
        if (!_bindings.TryGetValue(handle, out var pump))
        {
            // Walks up to the first ancestor BoatLocator maps to an index; a handle with no such
            // ancestor stays unbound and its input is ignored.
            for (var t = handle.transform; t != null; t = t.parent)
            {
                var id = BoatLocator.IndexOf(t);
                if (id == ushort.MaxValue) continue;
                ResolveHull(id, t);
                break;
            }
            if (!_bindings.TryGetValue(handle, out pump)) return;
        }
        if (ShipyardSync.Suspended(pump.BoatIndex)) return;

        var delta = input * Time.deltaTime;
        // Rotation is input × deltaTime × 1.4 × rotationSpeed, times 0.75 with water aboard or
        // 2.25 when dry; for example, input 1 over 0.02 s with rotationSpeed 100 and water gives
        // 2.1 degrees.
        var drainProof = handle.damage.waterLevel > 0
            ? 0.75f : 2.25f;
        pump.OutRotation += delta * 1.4f
            * handle.rotationSpeed * drainProof;
        // Clients report total human effort.
        if (_net.Role == Role.Client) pump.OutEffort += delta;
    }

    internal void Receive(PumpStrokeMsg msg, LiteNetLib.NetPeer peer)
    {
        if (!Ready) return;
        var host = _net.Role == Role.Host;
        // The host needs a nonzero player id for the peer; a client takes strokes only from the
        // host peer.
        if (host ? _net.PlayerNetIdForPeer(peer) == 0u
            : !_net.IsHostPeer(peer))
            return;
        var root = BoatLocator.FindByIndex(msg.BoatIndex);
        if (root == null) return;
        var hull = ResolveHull(msg.BoatIndex, root);
        if (msg.PumpIndex >= hull.Pumps.Length) return;
        var pump = hull.Pumps[msg.PumpIndex];
        if (pump.Handle == null) return;
        // Clients only animate relayed rotation and never drain; draining happens on the host
        // alone.
        if (!host) { pump.GuestMotion.Add(msg.Rotation); return; }

        pump.InRotation += msg.Rotation;
        // Effort counts only for a boat that FindBoats returns, while rotation is kept either way.
        if (BoatLocator.FindBoats().Contains(root))
            pump.InEffort += msg.Effort;
        // Relayed strokes carry rotation only, so effort is applied once, on the host.
        msg.Effort = 0;
        _net.RelayExcept(msg, peer, DeliveryMethod.ReliableOrdered);
    }

    internal void Tick(float dt)
    {
        // While the link is down or the world is paused, buffered rotation and effort are kept and
        // only the sound stops.
        if (!Ready || dt <= 0
            || (CoopBehaviour.Instance?.WorldGameplayPaused ?? false))
        { SilenceAllPumpAudio(); return; }
        _sendTimer += dt;
        var push = _sendTimer >= SendInterval;
        // The modulo keeps leftover time; for example, a timer at 0.07 sends and carries 0.02
        // toward the next send.
        if (push) _sendTimer %= SendInterval;
        // Bleed incoming rotation over the next frames instead of
        // striking the handle as one full visual interval.
        var interpolate = _net.Role == Role.Client;
        // On the host each frame applies 1 − e^(−dt/0.05) of the buffer, about 18% at dt 0.01;
        // clients leave smoothing to GuestMotion.
        var blendFraction = interpolate
            ? 0f : 1f - Mathf.Exp(-dt / SendInterval);
        foreach (var pump in _bindings.Values)
        {
            var handle = pump.Handle;
            if (handle == null || ShipyardSync.Suspended(pump.BoatIndex))
            { DestroyPumpAudio(pump); continue; }
            float step;
            if (interpolate)
            {
                step = pump.GuestMotion.Advance(dt);
            }
            else
            {
                // Remainders under 0.05 degrees are applied whole, so the buffer reaches zero
                // instead of shrinking forever.
                step = Mathf.Abs(pump.InRotation) < SendInterval
                    ? pump.InRotation : pump.InRotation * blendFraction;
                pump.InRotation -= step;
            }
            if (step != 0)
                handle.transform.Rotate(Vector3.forward, step, Space.Self);
            UpdatePumpAudio(pump, handle, step, dt);
            if (pump.InEffort != 0)
            {
                var dmg = handle.damage;
                // Water drops by effort × drainRate, clamped at zero, with sunk hulls skipped;
                // effort is cleared either way.
                if (dmg != null && !dmg.sunk)
                    dmg.waterLevel = Mathf.Max(0,
                        dmg.waterLevel - pump.InEffort * handle.drainRate);
                pump.InEffort = 0;
            }
            // Sends only on a push frame and only when something has accumulated, then resets both
            // outgoing totals.
            if (push && (pump.OutRotation != 0 || pump.OutEffort != 0))
            {
                _net.Broadcast(new PumpStrokeMsg
                {
                    BoatIndex = pump.BoatIndex,
                    Generation = BoatGenerationBook.Session.Get(pump.BoatIndex),
                    PumpIndex = pump.Index,
                    Rotation = pump.OutRotation,
                    Effort = pump.OutEffort
                }, DeliveryMethod.ReliableOrdered);
                pump.OutRotation = pump.OutEffort = 0;
            }
        }
    }

    bool Ready => _net.State == LinkState.Connected && GameState.playing
        && !GameState.currentlyLoading;

    Hull ResolveHull(ushort id, Transform boat)
    {
        // A cached hull is reused only while the same transform still sits at that index;
        // otherwise the old bindings and audio are dropped before rebuilding.
        if (_hulls.TryGetValue(id, out var existing) && existing.Boat == boat)
            return existing;
        Invalidate(id);
        // Inactive pumps are included, and each pump's message index is its position in this child
        // order.
        var live = boat.GetComponentsInChildren<BilgePump>(true);
        var hull = new Hull { Boat = boat, Pumps = new Pump[live.Length] };
        for (var i = 0; i < live.Length; i++)
        {
            var bind = new Pump { Handle = live[i], BoatIndex = id,
                Index = (ushort)i };
            hull.Pumps[i] = bind;
            _bindings.Add(bind.Handle, bind);
        }
        _hulls.Add(id, hull);
        return hull;
    }

    internal void Invalidate(ushort id)
    {
        if (!_hulls.TryGetValue(id, out var hull)) return;
        foreach (var pump in hull.Pumps) { DestroyPumpAudio(pump); _bindings.Remove(pump.Handle); }
        _hulls.Remove(id);
    }

    internal void Clear()
    {
        foreach (var pump in _bindings.Values) DestroyPumpAudio(pump);
        _hulls.Clear(); _bindings.Clear(); _sendTimer = 0;
    }

    void SilenceAllPumpAudio()
    {
        foreach (var pump in _bindings.Values)
        {
            pump.RemoteAudioLevel = 0f;
            if (pump.RemoteAudio != null && pump.RemoteAudio.isPlaying)
                pump.RemoteAudio.Stop();
        }
    }

    static bool IsLocallyHeld(BilgePump handle) => handle != null
        && (handle.IsStickyClicked() || handle.IsCliked());

    static void DestroyPumpAudio(Pump pump)
    {
        if (pump == null) return;
        pump.RemoteAudioLevel = 0f;
        var source = pump.RemoteAudio;
        pump.RemoteAudio = null;
        if (source == null) return;
        if (source.isPlaying) source.Stop();
        // Destroys the whole child object created for the sound, not just the component.
        UnityEngine.Object.Destroy(source.gameObject);
    }

    static void UpdatePumpAudio(
        Pump pump, BilgePump handle, float step, float dt)
    {
        var handBusy = IsLocallyHeld(handle);
        // Sound plays only when the handle is not in the local hand and turns faster than 0.5
        // degrees per second. The level rises to full in 0.2 s and falls away in about 0.33 s.
        var rotating = !handBusy && dt > 0 && Mathf.Abs(step) > 0.5f * dt;
        pump.RemoteAudioLevel = rotating
            ? Mathf.Min(1f, pump.RemoteAudioLevel + dt * 5f)
            : Mathf.Max(0f, pump.RemoteAudioLevel - dt * 3f);
        var volume = PlayerActionAudioCatalog.CrewVolume;
        var paused = CoopBehaviour.Instance?.WorldGameplayPaused ?? false;
        if (pump.RemoteAudioLevel <= 0.001f || volume <= 0.001f || paused)
        {
            if (pump.RemoteAudio != null && pump.RemoteAudio.isPlaying)
                pump.RemoteAudio.Stop();
            return;
        }
        // Borrows the game pump's own clip, range and mixer group when its audio field resolves,
        // falling back to a UI sound and fixed ranges.
        var localAudio = PumpAudioField?.GetValue(handle) as AudioSource;
        var flooded = handle.damage != null
            && !handle.damage.sunk && handle.damage.waterLevel > 0;
        var clip = localAudio != null && localAudio.clip != null
            ? localAudio.clip
            : PlayerActionAudioCatalog.UiClip(UISounds.bilgePumpWork);
        if (clip == null) return;

        if (pump.RemoteAudio == null)
        {
            var go = new GameObject("CoopRemotePumpAudio");
            go.transform.SetParent(handle.transform, false);
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = localAudio != null
                ? Mathf.Max(1f, localAudio.minDistance) : 1.5f;
            source.maxDistance = localAudio != null
                ? Mathf.Max(12f, localAudio.maxDistance) : 16f;
            if (localAudio != null && localAudio.outputAudioMixerGroup != null)
                source.outputAudioMixerGroup =
                    localAudio.outputAudioMixerGroup;
            else if (StepSounds.StepTemplate != null)
                source.outputAudioMixerGroup =
                    StepSounds.StepTemplate.outputAudioMixerGroup;
            pump.RemoteAudio = source;
        }
        var audioSource = pump.RemoteAudio;
        if (audioSource.clip != clip) audioSource.clip = clip;
        // A flooded hull sounds lower and louder, at 0.72 against 0.36 of the level.
        audioSource.pitch = flooded ? 0.94f : 1.18f;
        audioSource.volume = pump.RemoteAudioLevel
            * (flooded ? 0.72f : 0.36f) * volume;
        // The isActiveAndEnabled check avoids calling Play on a source whose handle object is
        // inactive.
        if (!audioSource.isPlaying && audioSource.isActiveAndEnabled)
            audioSource.Play();
    }
}
