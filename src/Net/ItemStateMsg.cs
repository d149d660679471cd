using System;
using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>
    /// The full state of one shared item: who holds it, its scalars and its details. It travels on
    /// its own and inside item operations (created items, changes), where the readers count on it
    /// taking at least 100 bytes; the fixed fields and the details alone are 130.
    /// </summary>
    public sealed class ItemStateMsg : INetMessage
    {
        /// <summary>Entries and characters per entry, on write and read alike.</summary>
        const int MaxExtras = 16;
        const int MaxExtraChars = 512;

        public int InstanceId, PrefabIndex;
        /// <summary>The player holding the item; 0 when nobody does.</summary>
        public uint HolderNetId;
        public int InventorySlot;
        public float Amount, Health;
        public bool Sold, Nailed, LightOn, Attached;
        public int CrateId, CargoPort;
        /// <summary>
        /// Per-item state owned by other mods (a stove door, a hung hammock), one string each, in
        /// an order both sides build the same way.
        /// </summary>
        public string[] Extras = Array.Empty<string>();
        /// <summary>
        /// Made by the constructor, because ItemOperationChange and Merge write through it without
        /// a check. The journal still allows null for states built elsewhere.
        /// </summary>
        public ItemDetails Details;

        public ItemStateMsg()
        {
            Details = new ItemDetails();
        }

        public MsgType Type { get { return MsgType.ItemState; } }

        public void Serialize(NetDataWriter w)
        {
            if (Extras.Length > MaxExtras) throw new InvalidDataException("too many item extras");
            w.Put(InstanceId); w.Put(PrefabIndex); w.Put(HolderNetId); w.Put(InventorySlot);
            w.Put(Amount); w.Put(Health);
            w.Put(Sold); w.Put(Nailed); w.Put(LightOn); w.Put(Attached);
            w.Put(CrateId); w.Put(CargoPort);
            w.Put((byte)Extras.Length);
            // Put(string, max) cuts at the same limit GetString(max) accepts; longer would read
            // back as "".
            foreach (string extra in Extras) w.Put(extra ?? "", MaxExtraChars);
            // The wire has no "no details" marker, so a Details set to null goes out as a fresh,
            // all-zero record.
            (Details ?? new ItemDetails()).Serialize(w);
        }

        public void Deserialize(NetDataReader r)
        {
            InstanceId = r.GetInt(); PrefabIndex = r.GetInt(); HolderNetId = r.GetUInt(); InventorySlot = r.GetInt();
            Amount = r.GetFloat(); Health = r.GetFloat();
            Sold = r.GetBool(); Nailed = r.GetBool(); LightOn = r.GetBool(); Attached = r.GetBool();
            CrateId = r.GetInt(); CargoPort = r.GetInt();
            int extras = r.GetByte();
            // Each string takes at least its 2-byte length prefix.
            if (extras > MaxExtras || extras > r.AvailableBytes / 2)
                throw new InvalidDataException("invalid item extras count");
            Extras = extras == 0 ? Array.Empty<string>() : new string[extras];
            for (int i = 0; i < extras; i++) Extras[i] = r.GetString(MaxExtraChars);
            if (Details == null) Details = new ItemDetails();
            Details.Deserialize(r);
        }
    }

    /// <summary>
    /// The kind-specific part of an item state: food, soup, tea, stove and fuel values. Has* say
    /// which parts the item has. A class, so that Merge and the journal can change it in place
    /// through a local.
    /// </summary>
    public sealed class ItemDetails
    {
        public bool HasFood, HasCookable, HasStove, HasMug, HasFuel;
        public float Smoked, Salted, Dried, Spoiled;
        public bool InWater;
        /// <summary>The stove and slot the item cooks in; they always change together.</summary>
        public int CookStoveId, CookSlot;
        public float CookHeat, StoveHeat, MugHeat;
        /// <summary>The recipe of a pot's contents; 1 is soup.</summary>
        public int RecipeKind;
        public float Water, Energy, UncookedEnergy, Vitamins, Protein, SoupSalted, SoupSpoiled;
        public float TeaAmount, CookedTeaAmount;
        public int TeaType;
        public bool FuelLit, FuelInserted;
        public int FuelStoveId;
        public bool TotemSpent;

        /// <summary>
        /// Field by field; floats by Equals, so NaN matches NaN. Without ageing, the values that
        /// drift as time passes (heats, dried, spoiled, soup spoiled) are left out, because the
        /// journal compares those with its own tolerances.
        /// </summary>
        public bool Equals(ItemDetails other, bool ageing)
        {
            if (other == null) return false;
            if (HasFood != other.HasFood || HasCookable != other.HasCookable || HasStove != other.HasStove
                || HasMug != other.HasMug || HasFuel != other.HasFuel
                || !Smoked.Equals(other.Smoked) || !Salted.Equals(other.Salted) || InWater != other.InWater
                || CookStoveId != other.CookStoveId || CookSlot != other.CookSlot || RecipeKind != other.RecipeKind
                || !Water.Equals(other.Water) || !Energy.Equals(other.Energy)
                || !UncookedEnergy.Equals(other.UncookedEnergy) || !Vitamins.Equals(other.Vitamins)
                || !Protein.Equals(other.Protein) || !SoupSalted.Equals(other.SoupSalted)
                || !TeaAmount.Equals(other.TeaAmount) || !CookedTeaAmount.Equals(other.CookedTeaAmount)
                || TeaType != other.TeaType || FuelLit != other.FuelLit || FuelInserted != other.FuelInserted
                || FuelStoveId != other.FuelStoveId || TotemSpent != other.TotemSpent)
                return false;
            return !ageing || CookHeat.Equals(other.CookHeat) && StoveHeat.Equals(other.StoveHeat)
                && MugHeat.Equals(other.MugHeat) && Dried.Equals(other.Dried)
                && Spoiled.Equals(other.Spoiled) && SoupSpoiled.Equals(other.SoupSpoiled);
        }

        /// <summary>
        /// A fixed 93 bytes: nine bools, five ints and sixteen floats. Deserialize reads the same
        /// order.
        /// </summary>
        internal void Serialize(NetDataWriter w)
        {
            w.Put(HasFood); w.Put(HasCookable); w.Put(HasStove); w.Put(HasMug); w.Put(HasFuel);
            w.Put(Smoked); w.Put(Salted); w.Put(Dried); w.Put(Spoiled); w.Put(InWater);
            w.Put(CookStoveId); w.Put(CookSlot); w.Put(CookHeat); w.Put(StoveHeat); w.Put(MugHeat);
            w.Put(RecipeKind);
            w.Put(Water); w.Put(Energy); w.Put(UncookedEnergy); w.Put(Vitamins); w.Put(Protein);
            w.Put(SoupSalted); w.Put(SoupSpoiled);
            w.Put(TeaAmount); w.Put(CookedTeaAmount); w.Put(TeaType);
            w.Put(FuelLit); w.Put(FuelInserted); w.Put(FuelStoveId); w.Put(TotemSpent);
        }

        internal void Deserialize(NetDataReader r)
        {
            HasFood = r.GetBool(); HasCookable = r.GetBool(); HasStove = r.GetBool(); HasMug = r.GetBool(); HasFuel = r.GetBool();
            Smoked = r.GetFloat(); Salted = r.GetFloat(); Dried = r.GetFloat(); Spoiled = r.GetFloat(); InWater = r.GetBool();
            CookStoveId = r.GetInt(); CookSlot = r.GetInt(); CookHeat = r.GetFloat(); StoveHeat = r.GetFloat(); MugHeat = r.GetFloat();
            RecipeKind = r.GetInt();
            Water = r.GetFloat(); Energy = r.GetFloat(); UncookedEnergy = r.GetFloat(); Vitamins = r.GetFloat(); Protein = r.GetFloat();
            SoupSalted = r.GetFloat(); SoupSpoiled = r.GetFloat();
            TeaAmount = r.GetFloat(); CookedTeaAmount = r.GetFloat(); TeaType = r.GetInt();
            FuelLit = r.GetBool(); FuelInserted = r.GetBool(); FuelStoveId = r.GetInt(); TotemSpent = r.GetBool();
        }
    }
}
