// Stand-in for the Better Trade Book mod (a BepInEx plug-in): bulk trades on the game's trade
// screen. While the screen (EconomyUI) is open at a market, the mod's panel beside it has a button a
// good, "Buy N NAME" and "Sell N NAME", N being its "Bulk amount" setting; a button trades N of the
// good at once through the market (BulkTrade.Execute), one after another as the game's own buy and
// sell do, and the page is drawn again with the new prices.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BetterTradeBook
{
    [BepInPlugin("DogEggz.BetterTradeBook", "Better Trade Book", "1.0.0")]
    public class BetterTradeBookPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            BulkTrade.amount = Config.Bind("Trade", "Bulk amount", 3, "How many of a good a bulk button trades");
        }

        private void OnGUI()
        {
            EconomyUI screen = EconomyUI.instance;
            if (screen == null || !screen.uiActive || screen.market == null) return;
            int amount = BulkTrade.amount.Value;
            GUILayout.Label("Bulk trade");
            for (int good = 0; good < screen.market.currentSupply.Length; good++)
            {
                string name = GoodName(good);
                if (GUILayout.Button("Buy " + amount + " " + name)) BulkTrade.Execute(screen, TradeAction.Buy, good);
                if (GUILayout.Button("Sell " + amount + " " + name)) BulkTrade.Execute(screen, TradeAction.Sell, good);
            }
        }

        /// <summary>The name of the good's item in the prefab directory.</summary>
        private static string GoodName(int goodIndex)
        {
            foreach (GameObject prefab in PrefabsDirectory.instance.directory)
            {
                Good good = prefab.GetComponent<Good>();
                if (good != null && good.goodIndex == goodIndex) return prefab.name;
            }
            return "good " + goodIndex;
        }
    }

    public enum TradeAction
    {
        Buy,
        Sell,
    }

    public static class BulkTrade
    {
        /// <summary>How many of a good one bulk trade moves.</summary>
        public static ConfigEntry<int> amount;

        /// <summary>
        /// Trades the bulk amount of the good at the screen's market: each one bought or sold as the
        /// market's own button does, so a trade the market cannot make (no stock to spare, a short
        /// purse, no crate on its ground) moves nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Execute(EconomyUI economyUI, TradeAction action, int goodIndex)
        {
            IslandMarket market = economyUI.market;
            for (int i = 0; i < amount.Value; i++)
            {
                if (action == TradeAction.Buy) market.PurchaseGood(goodIndex);
                else market.SellGood(goodIndex);
            }
            economyUI.RefreshPage();
        }
    }
}
