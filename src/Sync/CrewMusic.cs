/*
 * Connects two instrument compatibility layers, VikingHornCompat and MusicModCompat, to the coop
 * network. Apply initialises and patches both layers, and Tick, Clear and ClearRemoteActor fan out
 * to each of them. Send broadcasts a note only during coop play for an item with a shared
 * identity. On the host, Receive relays incoming notes to the other peers, and any note from
 * another actor is played through MusicModCompat.
 */
using UnityEngine;

namespace SailwindCoop.Sync;

/// Exact, opt-in instruments from the bundled crew compatibility patches.
internal static class CrewMusic
{
    /// <summary>
    /// Sync is on when either layer has it enabled.
    /// </summary>
    internal static bool SyncEnabled => VikingHornCompat.SyncEnabled
                                        || MusicModCompat.SyncEnabled;
    internal static SailwindCoop.Net.CoopNet Net =>
        SailwindCoop.Runtime.CoopBehaviour.Instance?.Net;
    internal static bool Active =>
        SailwindCoop.Runtime.CoopBehaviour.Instance?.PlayingCoop == true;
    /// <summary>
    /// With no config loaded the volume is full; otherwise it is clamped to 0..1.
    /// </summary>
    internal static float InstrumentVolume =>
        Plugin.Cfg == null
            ? 1f
            : Mathf.Clamp01(Plugin.Cfg.CrewMusicVolume.Value);

    internal static void Apply(HarmonyLib.Harmony harmony)
    {
        // Each layer is initialised before its patches are applied.
        VikingHornCompat.Init();
        VikingHornCompat.ApplyPatches(harmony);
        MusicModCompat.Init();
        MusicModCompat.ApplyPatches(harmony);
    }

    internal static bool Send(ShipItem item, SailwindCoop.Net.CrewNoteKind kind,
                              int note, bool playing)
    {
        // A false return means nothing was sent, either because coop is inactive or because the
        // item has no shared id.
        if (!Active || ItemSync.Instance == null
            || !ItemSync.Instance.TrySharedIdentity(item, out var id,
                out var prefab))
            return false;
        Net.Broadcast(new SailwindCoop.Net.CrewNoteMsg
        {
            Kind = kind,
            Actor = Net.MyNetId,
            ItemInstanceId = id,
            PrefabIndex = prefab,
            Note = note,
            Playing = playing
        }, LiteNetLib.DeliveryMethod.ReliableOrdered);
        return true;
    }

    internal static void Receive(SailwindCoop.Net.CrewNoteMsg packet,
                                 LiteNetLib.NetPeer from)
    {
        if (!Active)
            return;
        if (Net.Role == SailwindCoop.Net.Role.Host)
        {
            // The host takes the actor from the peer that delivered the packet, not from the
            // packet's own field.
            packet.Actor = Net.PlayerNetIdForPeer(from);
            Net.RelayExcept(packet, from, LiteNetLib.DeliveryMethod.ReliableOrdered);
        }
        // This skips notes that originated locally.
        if (packet.Actor != Net.MyNetId)
            MusicModCompat.OnRemoteNote(packet);
    }

    internal static void Tick()
    {
        VikingHornCompat.Tick();
        MusicModCompat.Tick();
    }

    internal static void ClearRemoteActor(uint actor)
    {
        // An actor of 0 is ignored.
        if (actor == 0)
            return;
        // Each cleanup is caught separately, so a failure in one layer still lets the other run.
        try { MusicModCompat.ClearRemoteActor(actor); }
        catch { }
        try { VikingHornCompat.ClearRemoteActor(actor); }
        catch { }
    }

    internal static void Clear()
    {
        VikingHornCompat.Reset();
        MusicModCompat.Reset();
    }
}
