using System;
using System.IO;
using LiteNetLib.Utils;
using SailwindCoop.Sync;

namespace SailwindCoop.Net
{
    /// <summary>
    /// Shared body of the refit request and state: a boat's customization after a refit at the
    /// shipyard, and Shipyard Expansion's rig of its sails (empty without the mod).
    /// </summary>
    public abstract class RefitBody : INetMessage
    {
        /// <summary>The boat (BoatLocator index).</summary>
        public ushort Boat;
        /// <summary>The option of each of the boat's changeable parts, in the customization's order.</summary>
        public int[] Options = Array.Empty<int>();
        /// <summary>Shipyard Expansion's record of the boat's sails, at most ShipyardExpansionRig.MaxChars long.</summary>
        public string Rig = "";

        public abstract MsgType Type { get; }

        public void Serialize(NetDataWriter w)
        {
            if (Options.Length > byte.MaxValue || Rig.Length > ShipyardExpansionRig.MaxChars)
                throw new InvalidDataException("Refit does not fit");
            w.Put(Boat);
            w.Put((byte)Options.Length);
            foreach (int option in Options) w.Put(option);
            w.Put(Rig, ShipyardExpansionRig.MaxChars);
        }

        public void Deserialize(NetDataReader r)
        {
            Boat = r.GetUShort();
            int count = r.GetByte();
            if (count * 4 > r.AvailableBytes) throw new InvalidDataException("Truncated refit");
            Options = new int[count];
            for (int i = 0; i < count; i++) Options[i] = r.GetInt();
            Rig = r.GetString(ShipyardExpansionRig.MaxChars) ?? "";
        }
    }
}
