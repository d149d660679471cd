/*
 * Defines the item-operation messages built on the shared ItemOperationBody. The request writes
 * the header, then a count and the elements for each of its four arrays, then the seal-nail
 * values, and reads them back in the same order. Created items carry their local id before their
 * state. The seal-nail values travel only when the 4 bit of WorldEffects is set. The result
 * message adds nothing and differs only in the type it reports.
 */
using System;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class ItemOperationRequestMsg : ItemOperationBody
    {
        public override MsgType Type { get { return MsgType.ItemOperationRequest; } }
        public ItemOperationChange[] Changes = Array.Empty<ItemOperationChange>();
        public int SealNailsId;
        public int SealNailsPrefab;
        public float SealNailsDelta;

        /// <summary>
        /// Nothing on the wire is tagged, so the order here must match Deserialize step for step;
        /// each array is preceded by its count so the reader can size it before reading elements.
        /// </summary>
        public override void Serialize(NetDataWriter w)
        {
            w.Put(OperationId);
            w.Put(WorldEffects);
            w.Put(TotemAttraction);
            PutCount(w, Changes.Length);
            foreach (ItemOperationChange c in Changes) c.Serialize(w);
            PutCount(w, Created.Length);
            foreach (CreatedItemState created in Created)
            {
                w.Put(created.LocalId);
                created.State.Serialize(w);
            }
            PutCount(w, Consumed.Length);
            foreach (int localId in Consumed) w.Put(localId);
            PutCount(w, Damage.Length);
            foreach (DamageRequestMsg request in Damage) request.Serialize(w);
            // The reader tests the same bit of the WorldEffects value it has just read, so both
            // sides agree on whether these three values follow.
            if ((WorldEffects & 4) != 0)
            {
                w.Put(SealNailsId);
                w.Put(SealNailsPrefab);
                w.Put(SealNailsDelta);
            }
        }

        public override void Deserialize(NetDataReader r)
        {
            OperationId = r.GetUInt();
            WorldEffects = r.GetByte();
            TotemAttraction = r.GetFloat();
            Changes = new ItemOperationChange[Count(r, 12)];
            for (int i = 0; i < Changes.Length; i++)
            {
                Changes[i] = new ItemOperationChange();
                Changes[i].Deserialize(r);
            }
            Created = new CreatedItemState[Count(r, 104)];
            for (int i = 0; i < Created.Length; i++)
            {
                // LocalId is read before the state, matching the order Serialize uses.
                Created[i] = new CreatedItemState { LocalId = r.GetInt() };
                Created[i].State.Deserialize(r);
            }
            Consumed = new int[Count(r, 4)];
            for (int i = 0; i < Consumed.Length; i++) Consumed[i] = r.GetInt();
            Damage = new DamageRequestMsg[Count(r, 11)];
            for (int i = 0; i < Damage.Length; i++)
            {
                Damage[i] = new DamageRequestMsg();
                Damage[i].Deserialize(r);
            }
            if ((WorldEffects & 4) != 0)
            {
                SealNailsId = r.GetInt();
                SealNailsPrefab = r.GetInt();
                SealNailsDelta = r.GetFloat();
            }
        }
    }

    /// <summary>
    /// Declares no fields of its own beyond the shared body, only its own message type.
    /// </summary>
    public sealed class ItemOperationResultMsg : ItemOperationBody
    {
        public override MsgType Type { get { return MsgType.ItemOperationResult; } }
    }
}
