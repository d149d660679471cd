// Stand-in for the Economy Overhaul mod (a BepInEx plug-in): the plug-in and its hooks on the game.
// A trade at an island market adds the coins it moved to the exchange's cargo flow of the market's
// currency, checks the market's demand events and prices the market again; a good taken from a shop
// adds its price to the shop flow. Each new day closes the one before: the exchange rates move with
// the day's flows and a new demand event may open. Financed cargo (Loans) cannot be picked up until
// its loan is repaid at the trade office (the "trade office" object), which lends the price of a good
// bought on credit.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    [BepInPlugin("DogEggz.EconomyOverhaul", "Economy Overhaul", "1.0.0")]
    public class EconomyOverhaulPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("DogEggz.EconomyOverhaul");
            harmony.Patch(AccessTools.Method(typeof(GoPointer), nameof(GoPointer.PickUpItem)),
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.KeepFinanced)));
            foreach (string trade in new[] { nameof(IslandMarket.PurchaseGood), nameof(IslandMarket.SellGood) })
                harmony.Patch(AccessTools.Method(typeof(IslandMarket), trade),
                    prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.BeforeTrade)),
                    postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.AfterTrade)));
            harmony.Patch(AccessTools.Method(typeof(Shopkeeper), nameof(Shopkeeper.ItemTaken)),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.ShopSale)));
            var office = new GameObject("trade office");
            DontDestroyOnLoad(office);
            office.AddComponent<TradeOffice>();
        }

        private void Update()
        {
            if (!GameState.playing || GameState.currentlyLoading || GameState.day == Exchange.day) return;
            // The first day seen is taken as it is; each later one closes the day before.
            if (Exchange.day != 0)
            {
                Exchange.Close();
                Demand.NewDay(GameState.day);
                TradeBook.Refresh();
            }
            Exchange.day = GameState.day;
        }
    }

    internal static class Patches
    {
        /// <summary>Financed cargo stays where it is until its loan is repaid.</summary>
        internal static bool KeepFinanced(PickupableItem item)
        {
            SaveablePrefab saveable = item != null ? item.GetComponent<SaveablePrefab>() : null;
            if (saveable == null || !Loans.IsFinanced(saveable.instanceId)) return true;
            NotificationUi.instance?.ShowNotification("This cargo is financed: repay its loan at the trade office first");
            return false;
        }

        internal static void BeforeTrade(IslandMarket __instance, out int __state) => __state = PlayerGold.currency[__instance.currency];

        /// <summary>The coins the trade took from the purse (negative for a sale) flow into the market's currency.</summary>
        internal static void AfterTrade(IslandMarket __instance, int goodIndex, int __state)
        {
            Exchange.cargoFlow[__instance.currency] += __state - PlayerGold.currency[__instance.currency];
            Demand.Check(__instance.GetPortIndex(), goodIndex);
            Markets.Reprice(__instance);
            TradeBook.Refresh();
        }

        internal static void ShopSale(Shopkeeper __instance, ShipItem item)
        {
            if (item != null && item.sold) Exchange.shopFlow[__instance.currency] += __instance.price;
        }
    }

    /// <summary>The trade office: it lends the price of a good bought on credit and takes the loans back.</summary>
    public class TradeOffice : MonoBehaviour
    {
        /// <summary>What a loan costs on top of the price it lent.</summary>
        private const double Interest = 0.1;

        /// <summary>
        /// The player buys one of the good at the market with the office's money: the office lends the
        /// price, the market sells the good, and the goods bought are financed cargo of the new loan.
        /// A market that sells nothing takes no loan.
        /// </summary>
        public void BuyOnLoan(IslandMarket market, int good)
        {
            int price = market.GetPrice(good);
            var before = new HashSet<int>(FindObjectsOfType<SaveablePrefab>().Select(s => s.instanceId));
            PlayerGold.currency[market.currency] += price;
            market.PurchaseGood(good);
            int[] bought = FindObjectsOfType<SaveablePrefab>().Select(s => s.instanceId).Where(id => !before.Contains(id)).ToArray();
            if (bought.Length == 0)
            {
                PlayerGold.currency[market.currency] -= price;
                return;
            }
            int owed = price + (int)System.Math.Ceiling(price * Interest);
            Loan loan = Loans.Open(market.currency, owed, bought);
            Office.orders.Add("loan " + loan.id + ": cargo " + string.Join(",", bought) + ", owes " + owed);
            Debug.Log("[Economy Overhaul] loan " + loan.id + " finances cargo " + string.Join(",", bought) + ", owes " + owed);
        }

        /// <summary>The oldest loan is paid back from the purse, when it holds what is owed; its cargo is free.</summary>
        public void Repay()
        {
            List<Loan> book = Loans.Book();
            if (book.Count == 0) return;
            Loan loan = book[0];
            if (PlayerGold.currency[loan.currency] < loan.owed)
            {
                NotificationUi.instance?.ShowNotification("Not enough money to repay the loan");
                return;
            }
            PlayerGold.currency[loan.currency] -= loan.owed;
            Office.balance += loan.owed;
            Office.orders.Add("loan " + loan.id + " repaid");
            Loans.Close(loan.id);
            Debug.Log("[Economy Overhaul] loan " + loan.id + " repaid");
        }
    }
}
