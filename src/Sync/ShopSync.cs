using System;
using HarmonyLib;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The shops' stock: a good taken from a shopkeeper's bin on one machine leaves the same bin
    /// on every other, so it is not for sale twice. The take goes out as the good's prefab and
    /// real position, which name the bin in every game of the session; the host relays a guest's.
    /// </summary>
    internal sealed class ShopSync
    {
        /// <summary>How far from the sent position a bin's good may lie and still be the one taken, in metres.</summary>
        private const float SameBin = 0.25f;

        internal static ShopSync Instance { get; private set; }

        private static CoopLog.Repeat _faults;

        private readonly CoopNet _net;

        internal ShopSync(CoopNet net)
        {
            _net = net;
            Instance = this;
        }

        private bool Active => GameState.playing && !GameState.currentlyLoading && _net.State == LinkState.Connected
            && (_net.Role == Role.Host || _net.Role == Role.Client);

        /// <summary>Installs the hook that sees a good leave its bin.</summary>
        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            hooks.Install(typeof(Shopkeeper), nameof(Shopkeeper.ItemTaken), new[] { typeof(ShipItem) },
                target => harmony.Patch(target, prefix: new HarmonyMethod(typeof(ShopSync), nameof(BeforeItemTaken))));
            PatchHealth.Report("Shops", hooks);
        }

        /// <summary>Before the bin lets go of the good, while the good still lies in it.</summary>
        private static void BeforeItemTaken(Shopkeeper __instance, ShipItem item) =>
            PatchGuard.Run(() => Instance?.LocalTaken(__instance, item), Report);

        private static void Report(Exception error) =>
            Plugin.Logger.ReportError("[Shop] A shop's stock was not carried", error, ref _faults);

        private void LocalTaken(Shopkeeper keeper, ShipItem item)
        {
            // A take applied from the network is not sent back.
            if (!Active || InteractionContext.Suppressed || keeper == null || item == null) return;
            if (Array.IndexOf(keeper.bins, item) < 0) return;
            SaveablePrefab saveable = item.GetComponent<SaveablePrefab>();
            if (saveable == null) return;
            _net.Broadcast(new ShopTakenMsg { PrefabIndex = saveable.prefabIndex, Pos = CoordSpace.LocalToReal(item.transform.position) },
                DeliveryMethod.ReliableOrdered);
        }

        /// <summary>A good was taken elsewhere: its bin here is emptied too.</summary>
        internal void OnShopTaken(ShopTakenMsg msg, NetPeer peer)
        {
            if (!Active) return;
            // The host relays before applying, so the other guests hear of it even if this world
            // has no such good.
            if (_net.Role == Role.Host) _net.RelayExcept(msg, peer, DeliveryMethod.ReliableOrdered);
            Vector3 at = CoordSpace.RealToLocal(msg.Pos);
            Shopkeeper shop = null;
            ShipItem taken = null;
            float nearest = SameBin;
            foreach (Shopkeeper keeper in ShopLocator.FindKeepers())
                foreach (ShipItem good in keeper.bins)
                {
                    if (good == null) continue;
                    SaveablePrefab saveable = good.GetComponent<SaveablePrefab>();
                    if (saveable == null || saveable.prefabIndex != msg.PrefabIndex) continue;
                    float distance = Vector3.Distance(good.transform.position, at);
                    if (distance > nearest) continue;
                    nearest = distance;
                    shop = keeper;
                    taken = good;
                }
            if (taken == null) return;
            using (InteractionContext.Begin(InteractionSource.RemoteApply))
                shop.ItemTaken(taken);
        }
    }
}
