using System.Collections.Generic;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The fish crates of the Better Fishing add-on (BetterFishingCompat), sealed through the host.
    /// A seal packs the fish in the crate away: the crate then holds that many goods of the fish's
    /// crate kind, and a nail is spent. The host seals at once and sends the crate and the nails to
    /// everyone; a guest's seal shows at once on its copy and goes to the host as an item operation
    /// (the crate's change, with the kind in its Crate field; the fish as consumed ids; the nails in
    /// the seal-nails trailer), which the host seals in its world alike.
    /// </summary>
    internal sealed partial class ItemSync
    {
        /// <summary>The WorldEffects bit of an operation that carries the seal-nails trailer.</summary>
        private const byte SealNailsEffect = 4;
        /// <summary>The nails one seal takes.</summary>
        private const float NailsPerSeal = 1f;

        /// <summary>
        /// Another player holds the rod, so its line and fish move as that player's poses say, not
        /// by this world's simulation.
        /// </summary>
        internal bool SuppressInstrumentSimulation(ShipItemFishingRod rod) => HeldByRemotePlayer(rod);

        /// <summary>
        /// Seals the fish packed in the crate with the nails, the crate then holding goods of the
        /// prefab <paramref name="crateIndex"/>: on the host at once, on a ready guest here and as a
        /// request to the host. False when the seal cannot be made (no such kind, too few nails, an
        /// item nobody else knows) or no shared world is played.
        /// </summary>
        internal bool RequestSealFishCrate(ShipItemCrate crate, List<ShipItem> contents, ShipItem nails, int crateIndex)
        {
            if (Prefab(crateIndex) == null || nails.amount < NailsPerSeal) return false;
            if (IsHostSession)
            {
                using (ItemOperationCapture.Begin("Seal of " + crate.name, false, true, crate, nails, true))
                    SealFishCrate(crate, contents, nails, crateIndex);
                return true;
            }
            int crateId = IdOf(crate), nailsId = IdOf(nails);
            if (!IsReadyClientSession || crateId == 0 || nailsId == 0) return false;
            var consumed = new int[contents.Count];
            for (int i = 0; i < consumed.Length; i++)
                if (contents[i] == null || (consumed[i] = IdOf(contents[i])) == 0) return false;
            var before = new ItemStateMsg();
            Capture(crate, crateId, before);
            SealFishCrate(crate, contents, nails, crateIndex);
            var after = new ItemStateMsg();
            Capture(crate, crateId, after);
            ItemOperationChange change = ItemOperationChange.Between(before, after);
            change.Fields |= ItemOperationFields.Crate;
            change.Values.CrateId = crateIndex;
            RequestOperation(new ItemOperationRequestMsg
            {
                Changes = new[] { change },
                Consumed = consumed,
                WorldEffects = SealNailsEffect,
                SealNailsId = nailsId,
                SealNailsPrefab = PrefabOf(nails),
                SealNailsDelta = -NailsPerSeal,
            });
            _pendingConversionTargets.Add(crate);
            return true;
        }

        /// <summary>
        /// Host: the rest of a guest's seal, once its crate's change is on: the fish it packed go, the
        /// crate holds their kind, and the nails are spent. The operation's capture sends the nails too.
        /// </summary>
        private void ReceiveSealFishCrate(ItemOperationRequestMsg msg, ItemOperationCapture capture)
        {
            if ((msg.WorldEffects & SealNailsEffect) == 0 || msg.Changes.Length != 1 || !msg.Changes[0].Has(ItemOperationFields.Crate)) return;
            ItemStateMsg sealedCrate = msg.Changes[0].Values;
            ShipItemCrate crate = FindSharedItem(sealedCrate.InstanceId, sealedCrate.PrefabIndex) as ShipItemCrate;
            ShipItem nails = FindSharedItem(msg.SealNailsId, msg.SealNailsPrefab);
            GameObject kind = Prefab(sealedCrate.CrateId);
            if (crate == null || nails == null || kind == null || !capture.Include(nails)) return;
            foreach (int id in msg.Consumed)
            {
                ShipItem fish = FindByInstanceId(id);
                if (fish != null) fish.DestroyItem();
            }
            ItemComponents.Set(crate, "containedPrefab", kind);
            nails.amount = Mathf.Max(0f, nails.amount + msg.SealNailsDelta);
        }

        /// <summary>The seal itself: the packed fish go into the crate, which holds that many of the kind, and a nail is spent.</summary>
        private static void SealFishCrate(ShipItemCrate crate, List<ShipItem> contents, ShipItem nails, int crateIndex)
        {
            foreach (ShipItem fish in contents)
                if (fish != null) fish.DestroyItem();
            crate.amount += contents.Count;
            ItemComponents.Set(crate, "containedPrefab", Prefab(crateIndex));
            contents.Clear();
            nails.amount -= NailsPerSeal;
        }
    }
}
