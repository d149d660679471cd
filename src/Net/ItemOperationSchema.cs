/*
 * Encodes each item change as a bit mask of ItemOperationFields followed by only the values whose
 * bits are set. Between diffs two item snapshots into such a change. It copies most fields
 * outright, but sends the soup and tea quantities as after-minus-before deltas. Merge applies a
 * change to a target snapshot: it overwrites absolute fields, adds deltas, and handles the spend
 * and drink effects. Serialize and Deserialize must visit the flags in the same order. Several
 * effects store their payload in slots of Values that other flags also use, so Deserialize rejects
 * flag combinations that would collide. CreatedItemState pairs a local id with a full item state.
 */
using System;
using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    public sealed class ItemOperationChange
    {
        /// <summary>
        /// Covers bits 0 through 29; Deserialize throws on any mask with a higher bit set, so a
        /// flag placed above bit 29 would need this widened.
        /// </summary>
        const uint KnownFields = 0x3FFFFFFFu;
        /// <summary>
        /// Groups the flags whose payloads concern the item's details and the effects tied to them;
        /// no method of this class reads it.
        /// </summary>
        internal const ItemOperationFields DetailsFields =
            ItemOperationFields.Smoked | ItemOperationFields.Salted
            | ItemOperationFields.InWater | ItemOperationFields.CookBinding
            | ItemOperationFields.Water | ItemOperationFields.Energy
            | ItemOperationFields.UncookedEnergy | ItemOperationFields.Vitamins
            | ItemOperationFields.Protein | ItemOperationFields.SoupSalted
            | ItemOperationFields.TeaAmount | ItemOperationFields.CookedTeaAmount
            | ItemOperationFields.TeaType | ItemOperationFields.FuelLit
            | ItemOperationFields.FuelInserted | ItemOperationFields.FuelStove
            | ItemOperationFields.TotemSpent | ItemOperationFields.SoupDrink
            | ItemOperationFields.SoupIngredient | ItemOperationFields.MugHeat;

        /// <summary>
        /// Selects which of the values below are present on the wire and which ones Merge applies
        /// to a target.
        /// </summary>
        public ItemOperationFields Fields;
        /// <summary>
        /// Filled and sent only when LampFuel is set, after the lamp's Health.
        /// </summary>
        public int OilSourceId;
        public int OilSourcePrefab;
        /// <summary>
        /// Filled and sent only when SoupIngredient is set.
        /// </summary>
        public int IngredientId;
        public int IngredientPrefab;
        /// <summary>
        /// Filled and sent only when AmountSpent is set, after the spent amount.
        /// </summary>
        public int SaltTargetId;
        public int SaltTargetPrefab;
        /// <summary>
        /// Holds the item identity plus each flagged value; LampFuel stores its payload in Health,
        /// AmountSpent in Amount and SoupDrink in Details.Water.
        /// </summary>
        public ItemStateMsg Values = new ItemStateMsg();

        /// <summary>
        /// True when any one of the given bits is set, not all of them, so passing a combined mask
        /// asks whether at least one member is present.
        /// </summary>
        internal bool Has(ItemOperationFields fields)
        {
            return (Fields & fields) != 0;
        }

        /// <summary>
        /// Writes instance id, prefab index and the raw mask, then the flagged values in a fixed
        /// order; unflagged values take no space, and ReplaceCandle writes no payload.
        /// </summary>
        internal void Serialize(NetDataWriter writer)
        {
            writer.Put(Values.InstanceId);
            writer.Put(Values.PrefabIndex);
            writer.Put((uint)Fields);
            if (Has(ItemOperationFields.Amount)) writer.Put(Values.Amount);
            if (Has(ItemOperationFields.Health)) writer.Put(Values.Health);
            if (Has(ItemOperationFields.Sold)) writer.Put(Values.Sold);
            if (Has(ItemOperationFields.Nailed)) writer.Put(Values.Nailed);
            if (Has(ItemOperationFields.LightOn)) writer.Put(Values.LightOn);
            if (Has(ItemOperationFields.Crate)) writer.Put(Values.CrateId);
            if (Has(ItemOperationFields.Cargo)) writer.Put(Values.CargoPort);
            if (Has(ItemOperationFields.Smoked)) writer.Put(Values.Details.Smoked);
            if (Has(ItemOperationFields.Salted)) writer.Put(Values.Details.Salted);
            if (Has(ItemOperationFields.InWater)) writer.Put(Values.Details.InWater);
            // Stove id and slot always travel together under the single CookBinding bit.
            if (Has(ItemOperationFields.CookBinding))
            {
                writer.Put(Values.Details.CookStoveId);
                writer.Put(Values.Details.CookSlot);
            }
            if (Has(ItemOperationFields.Water)) writer.Put(Values.Details.Water);
            if (Has(ItemOperationFields.Energy)) writer.Put(Values.Details.Energy);
            if (Has(ItemOperationFields.UncookedEnergy)) writer.Put(Values.Details.UncookedEnergy);
            if (Has(ItemOperationFields.Vitamins)) writer.Put(Values.Details.Vitamins);
            if (Has(ItemOperationFields.Protein)) writer.Put(Values.Details.Protein);
            if (Has(ItemOperationFields.SoupSalted)) writer.Put(Values.Details.SoupSalted);
            if (Has(ItemOperationFields.TeaAmount)) writer.Put(Values.Details.TeaAmount);
            if (Has(ItemOperationFields.CookedTeaAmount)) writer.Put(Values.Details.CookedTeaAmount);
            if (Has(ItemOperationFields.TeaType)) writer.Put(Values.Details.TeaType);
            if (Has(ItemOperationFields.FuelLit)) writer.Put(Values.Details.FuelLit);
            if (Has(ItemOperationFields.FuelInserted)) writer.Put(Values.Details.FuelInserted);
            if (Has(ItemOperationFields.FuelStove)) writer.Put(Values.Details.FuelStoveId);
            if (Has(ItemOperationFields.TotemSpent)) writer.Put(Values.Details.TotemSpent);
            // The drink request is written from Details.Water, the same slot the Water flag uses.
            if (Has(ItemOperationFields.SoupDrink)) writer.Put(Values.Details.Water);
            // The lamp's new health is written from Values.Health, the slot the Health flag uses,
            // followed by the oil source's ids.
            if (Has(ItemOperationFields.LampFuel))
            {
                writer.Put(Values.Health);
                writer.Put(OilSourceId);
                writer.Put(OilSourcePrefab);
            }
            if (Has(ItemOperationFields.SoupIngredient))
            {
                writer.Put(IngredientId);
                writer.Put(IngredientPrefab);
            }
            // The amount to spend is written from Values.Amount, the slot the Amount flag uses,
            // followed by the salt target's ids.
            if (Has(ItemOperationFields.AmountSpent))
            {
                writer.Put(Values.Amount);
                writer.Put(SaltTargetId);
                writer.Put(SaltTargetPrefab);
            }
            if (Has(ItemOperationFields.MugHeat)) writer.Put(Values.Details.MugHeat);
        }

        /// <summary>
        /// Fills this instance in place; when it throws, the identity and any values read before
        /// the throw have already been overwritten.
        /// </summary>
        internal void Deserialize(NetDataReader reader)
        {
            Values.InstanceId = reader.GetInt();
            Values.PrefabIndex = reader.GetInt();
            Fields = (ItemOperationFields)reader.GetUInt();
            // Any bit outside KnownFields makes the message invalid before any payload is read.
            if ((Fields & ~(ItemOperationFields)KnownFields) != 0)
                throw new InvalidDataException("unknown item operation fields");
            // The fluid flags that may not appear together with SoupDrink.
            const ItemOperationFields soupFluids =
                ItemOperationFields.Water | ItemOperationFields.Energy
                | ItemOperationFields.UncookedEnergy | ItemOperationFields.Vitamins
                | ItemOperationFields.Protein;
            // The SoupDrink, LampFuel and AmountSpent pairs would each read two values into one
            // slot of Values, with the later read silently replacing the earlier. ReplaceCandle is
            // refused with Health or LampFuel even though it carries no payload of its own.
            bool conflict =
                (Has(ItemOperationFields.SoupDrink) && Has(soupFluids))
                || (Has(ItemOperationFields.ReplaceCandle)
                    && Has(ItemOperationFields.Health | ItemOperationFields.LampFuel))
                || (Has(ItemOperationFields.LampFuel) && Has(ItemOperationFields.Health))
                || (Has(ItemOperationFields.AmountSpent) && Has(ItemOperationFields.Amount));
            if (conflict) throw new InvalidDataException("conflicting item operation effects");
            if (Has(ItemOperationFields.Amount)) Values.Amount = reader.GetFloat();
            if (Has(ItemOperationFields.Health)) Values.Health = reader.GetFloat();
            if (Has(ItemOperationFields.Sold)) Values.Sold = reader.GetBool();
            if (Has(ItemOperationFields.Nailed)) Values.Nailed = reader.GetBool();
            if (Has(ItemOperationFields.LightOn)) Values.LightOn = reader.GetBool();
            if (Has(ItemOperationFields.Crate)) Values.CrateId = reader.GetInt();
            if (Has(ItemOperationFields.Cargo)) Values.CargoPort = reader.GetInt();
            if (Has(ItemOperationFields.Smoked)) Values.Details.Smoked = reader.GetFloat();
            if (Has(ItemOperationFields.Salted)) Values.Details.Salted = reader.GetFloat();
            if (Has(ItemOperationFields.InWater)) Values.Details.InWater = reader.GetBool();
            if (Has(ItemOperationFields.CookBinding))
            {
                Values.Details.CookStoveId = reader.GetInt();
                Values.Details.CookSlot = reader.GetInt();
            }
            if (Has(ItemOperationFields.Water)) Values.Details.Water = reader.GetFloat();
            if (Has(ItemOperationFields.Energy)) Values.Details.Energy = reader.GetFloat();
            if (Has(ItemOperationFields.UncookedEnergy)) Values.Details.UncookedEnergy = reader.GetFloat();
            if (Has(ItemOperationFields.Vitamins)) Values.Details.Vitamins = reader.GetFloat();
            if (Has(ItemOperationFields.Protein)) Values.Details.Protein = reader.GetFloat();
            if (Has(ItemOperationFields.SoupSalted)) Values.Details.SoupSalted = reader.GetFloat();
            if (Has(ItemOperationFields.TeaAmount)) Values.Details.TeaAmount = reader.GetFloat();
            if (Has(ItemOperationFields.CookedTeaAmount)) Values.Details.CookedTeaAmount = reader.GetFloat();
            if (Has(ItemOperationFields.TeaType)) Values.Details.TeaType = reader.GetInt();
            if (Has(ItemOperationFields.FuelLit)) Values.Details.FuelLit = reader.GetBool();
            if (Has(ItemOperationFields.FuelInserted)) Values.Details.FuelInserted = reader.GetBool();
            if (Has(ItemOperationFields.FuelStove)) Values.Details.FuelStoveId = reader.GetInt();
            if (Has(ItemOperationFields.TotemSpent)) Values.Details.TotemSpent = reader.GetBool();
            if (Has(ItemOperationFields.SoupDrink)) Values.Details.Water = reader.GetFloat();
            if (Has(ItemOperationFields.LampFuel))
            {
                Values.Health = reader.GetFloat();
                OilSourceId = reader.GetInt();
                OilSourcePrefab = reader.GetInt();
            }
            if (Has(ItemOperationFields.SoupIngredient))
            {
                IngredientId = reader.GetInt();
                IngredientPrefab = reader.GetInt();
            }
            if (Has(ItemOperationFields.AmountSpent))
            {
                Values.Amount = reader.GetFloat();
                SaltTargetId = reader.GetInt();
                SaltTargetPrefab = reader.GetInt();
            }
            // Mug heat is the only value range-checked here: a NaN or infinite value throws and
            // never reaches Details.
            if (Has(ItemOperationFields.MugHeat))
            {
                float heat = reader.GetFloat();
                if (float.IsNaN(heat) || float.IsInfinity(heat))
                    throw new InvalidDataException("Invalid mug heat.");
                Values.Details.MugHeat = heat;
            }
        }

        /// <summary>
        /// Builds a change that turns before into after, taking the identity from after.
        /// Comparisons use float.Equals, which treats NaN as equal to NaN, so a field that stays
        /// NaN is not reported. No branch here sets SoupDrink, LampFuel, SoupIngredient,
        /// AmountSpent or ReplaceCandle; those come only from the wire or from callers.
        /// </summary>
        internal static ItemOperationChange Between(ItemStateMsg before, ItemStateMsg after)
        {
            var operation = new ItemOperationChange();
            ItemStateMsg values = operation.Values;
            values.InstanceId = after.InstanceId;
            values.PrefabIndex = after.PrefabIndex;
            if (!before.Amount.Equals(after.Amount))
            {
                operation.Fields |= ItemOperationFields.Amount;
                values.Amount = after.Amount;
            }
            if (!before.Health.Equals(after.Health))
            {
                operation.Fields |= ItemOperationFields.Health;
                values.Health = after.Health;
            }
            if (!before.Sold.Equals(after.Sold))
            {
                operation.Fields |= ItemOperationFields.Sold;
                values.Sold = after.Sold;
            }
            if (!before.Nailed.Equals(after.Nailed))
            {
                operation.Fields |= ItemOperationFields.Nailed;
                values.Nailed = after.Nailed;
            }
            if (!before.LightOn.Equals(after.LightOn))
            {
                operation.Fields |= ItemOperationFields.LightOn;
                values.LightOn = after.LightOn;
            }
            if (!before.CrateId.Equals(after.CrateId))
            {
                operation.Fields |= ItemOperationFields.Crate;
                values.CrateId = after.CrateId;
            }
            if (!before.CargoPort.Equals(after.CargoPort))
            {
                operation.Fields |= ItemOperationFields.Cargo;
                values.CargoPort = after.CargoPort;
            }
            if (!before.Details.Smoked.Equals(after.Details.Smoked))
            {
                operation.Fields |= ItemOperationFields.Smoked;
                values.Details.Smoked = after.Details.Smoked;
            }
            if (!before.Details.Salted.Equals(after.Details.Salted))
            {
                operation.Fields |= ItemOperationFields.Salted;
                values.Details.Salted = after.Details.Salted;
            }
            if (!before.Details.InWater.Equals(after.Details.InWater))
            {
                operation.Fields |= ItemOperationFields.InWater;
                values.Details.InWater = after.Details.InWater;
            }
            // A change to either stove id or slot sends both, since the single CookBinding bit
            // covers the pair.
            if (!before.Details.CookStoveId.Equals(after.Details.CookStoveId)
                || !before.Details.CookSlot.Equals(after.Details.CookSlot))
            {
                operation.Fields |= ItemOperationFields.CookBinding;
                values.Details.CookStoveId = after.Details.CookStoveId;
                values.Details.CookSlot = after.Details.CookSlot;
            }
            // Water is sent as a delta, not a value: going from 3 to 5 stores +2, and Merge adds
            // that 2 to the target, so a target holding 4 ends at 6.
            if (!before.Details.Water.Equals(after.Details.Water))
            {
                operation.Fields |= ItemOperationFields.Water;
                values.Details.Water = after.Details.Water - before.Details.Water;
            }
            if (!before.Details.Energy.Equals(after.Details.Energy))
            {
                operation.Fields |= ItemOperationFields.Energy;
                values.Details.Energy = after.Details.Energy - before.Details.Energy;
            }
            if (!before.Details.UncookedEnergy.Equals(after.Details.UncookedEnergy))
            {
                operation.Fields |= ItemOperationFields.UncookedEnergy;
                values.Details.UncookedEnergy = after.Details.UncookedEnergy - before.Details.UncookedEnergy;
            }
            if (!before.Details.Vitamins.Equals(after.Details.Vitamins))
            {
                operation.Fields |= ItemOperationFields.Vitamins;
                values.Details.Vitamins = after.Details.Vitamins - before.Details.Vitamins;
            }
            if (!before.Details.Protein.Equals(after.Details.Protein))
            {
                operation.Fields |= ItemOperationFields.Protein;
                values.Details.Protein = after.Details.Protein - before.Details.Protein;
            }
            if (!before.Details.SoupSalted.Equals(after.Details.SoupSalted))
            {
                operation.Fields |= ItemOperationFields.SoupSalted;
                values.Details.SoupSalted = after.Details.SoupSalted - before.Details.SoupSalted;
            }
            if (!before.Details.TeaAmount.Equals(after.Details.TeaAmount))
            {
                operation.Fields |= ItemOperationFields.TeaAmount;
                values.Details.TeaAmount = after.Details.TeaAmount - before.Details.TeaAmount;
            }
            if (!before.Details.CookedTeaAmount.Equals(after.Details.CookedTeaAmount))
            {
                operation.Fields |= ItemOperationFields.CookedTeaAmount;
                values.Details.CookedTeaAmount = after.Details.CookedTeaAmount - before.Details.CookedTeaAmount;
            }
            // Tea type is a label, so it is copied outright rather than differenced like the tea
            // amounts above it.
            if (!before.Details.TeaType.Equals(after.Details.TeaType))
            {
                operation.Fields |= ItemOperationFields.TeaType;
                values.Details.TeaType = after.Details.TeaType;
            }
            if (!before.Details.FuelLit.Equals(after.Details.FuelLit))
            {
                operation.Fields |= ItemOperationFields.FuelLit;
                values.Details.FuelLit = after.Details.FuelLit;
            }
            // Inserted state and stove id are flagged and copied as a pair whenever either one
            // differs, so the receiver never gets one without the other.
            if (before.Details.FuelInserted != after.Details.FuelInserted
                || before.Details.FuelStoveId != after.Details.FuelStoveId)
            {
                operation.Fields |= ItemOperationFields.FuelInserted | ItemOperationFields.FuelStove;
                values.Details.FuelInserted = after.Details.FuelInserted;
                values.Details.FuelStoveId = after.Details.FuelStoveId;
            }
            if (!before.Details.TotemSpent.Equals(after.Details.TotemSpent))
            {
                operation.Fields |= ItemOperationFields.TotemSpent;
                values.Details.TotemSpent = after.Details.TotemSpent;
            }
            // Mug heat is copied outright; only Deserialize checks it for NaN or infinity.
            if (!before.Details.MugHeat.Equals(after.Details.MugHeat))
            {
                operation.Fields |= ItemOperationFields.MugHeat;
                values.Details.MugHeat = after.Details.MugHeat;
            }
            return operation;
        }

        /// <summary>
        /// Applies this change to target in a fixed order: spend first, then overwrites, then added
        /// deltas, then the drink last, so the drink draws on water that already includes any Water
        /// delta.
        /// </summary>
        internal void Merge(ItemStateMsg target)
        {
            // Spending never goes below zero and ignores negative requests. A target of 3 asked
            // for 5 loses 3 and ends at 0. A target at -1 counts as 0, so nothing is taken and it
            // stays at -1.
            if (Has(ItemOperationFields.AmountSpent))
            {
                float current = Math.Max(0f, target.Amount);
                float requested = Math.Max(0f, Values.Amount);
                target.Amount -= Math.Min(current, requested);
            }
            // Runs after the spend, so if a locally built change carried both AmountSpent and
            // Amount, this overwrite would win; Deserialize rejects that pair.
            if (Has(ItemOperationFields.Amount)) target.Amount = Values.Amount;
            if (Has(ItemOperationFields.Health)) target.Health = Values.Health;
            if (Has(ItemOperationFields.Sold)) target.Sold = Values.Sold;
            if (Has(ItemOperationFields.Nailed)) target.Nailed = Values.Nailed;
            if (Has(ItemOperationFields.LightOn)) target.LightOn = Values.LightOn;
            if (Has(ItemOperationFields.Crate)) target.CrateId = Values.CrateId;
            if (Has(ItemOperationFields.Cargo)) target.CargoPort = Values.CargoPort;
            if (Has(ItemOperationFields.Smoked)) target.Details.Smoked = Values.Details.Smoked;
            if (Has(ItemOperationFields.Salted)) target.Details.Salted = Values.Details.Salted;
            if (Has(ItemOperationFields.InWater)) target.Details.InWater = Values.Details.InWater;
            if (Has(ItemOperationFields.CookBinding))
            {
                target.Details.CookStoveId = Values.Details.CookStoveId;
                target.Details.CookSlot = Values.Details.CookSlot;
            }
            // Fluid and tea fields add the deltas that Between produced instead of overwriting, so
            // changes the target made on its own are kept.
            if (Has(ItemOperationFields.Water)) target.Details.Water += Values.Details.Water;
            if (Has(ItemOperationFields.Energy)) target.Details.Energy += Values.Details.Energy;
            if (Has(ItemOperationFields.UncookedEnergy)) target.Details.UncookedEnergy += Values.Details.UncookedEnergy;
            if (Has(ItemOperationFields.Vitamins)) target.Details.Vitamins += Values.Details.Vitamins;
            if (Has(ItemOperationFields.Protein)) target.Details.Protein += Values.Details.Protein;
            if (Has(ItemOperationFields.SoupSalted)) target.Details.SoupSalted += Values.Details.SoupSalted;
            if (Has(ItemOperationFields.TeaAmount)) target.Details.TeaAmount += Values.Details.TeaAmount;
            if (Has(ItemOperationFields.CookedTeaAmount)) target.Details.CookedTeaAmount += Values.Details.CookedTeaAmount;
            if (Has(ItemOperationFields.TeaType)) target.Details.TeaType = Values.Details.TeaType;
            if (Has(ItemOperationFields.FuelLit)) target.Details.FuelLit = Values.Details.FuelLit;
            if (Has(ItemOperationFields.FuelInserted)) target.Details.FuelInserted = Values.Details.FuelInserted;
            if (Has(ItemOperationFields.FuelStove)) target.Details.FuelStoveId = Values.Details.FuelStoveId;
            if (Has(ItemOperationFields.TotemSpent)) target.Details.TotemSpent = Values.Details.TotemSpent;
            if (Has(ItemOperationFields.MugHeat)) target.Details.MugHeat = Values.Details.MugHeat;
            // Skipped when the target holds no water, which also keeps the division below from
            // using a zero denominator.
            if (Has(ItemOperationFields.SoupDrink) && target.Details.Water > 0f)
            {
                ItemDetails details = target.Details;
                // The request is capped at the water present, and every nutrient loses the same
                // share. With water 4, energy 8 and a request of 1, the fraction is 0.25, leaving
                // water 3 and energy 6. A request of 10 takes the whole 4 and a fraction of 1.
                float requestedWater = Math.Min(details.Water, Values.Details.Water);
                float fraction = requestedWater / details.Water;
                float energyRemoved = details.Energy * fraction;
                float uncookedRemoved = details.UncookedEnergy * fraction;
                details.Water -= requestedWater;
                details.Energy -= energyRemoved;
                details.UncookedEnergy -= uncookedRemoved;
                details.Vitamins -= details.Vitamins * fraction;
                details.Protein -= details.Protein * fraction;
                // SoupSpoiled is scaled by the same fraction, although no flag in this class
                // writes it directly.
                details.SoupSpoiled -= details.SoupSpoiled * fraction;
            }
        }
    }

    /// <summary>
    /// A newly created item: LocalId is written before its full state so the receiver can tell the
    /// created items in one message apart.
    /// </summary>
    public sealed class CreatedItemState
    {
        public int LocalId;
        public ItemStateMsg State = new ItemStateMsg();
    }
}
