/*
 * Hooks BetterTradeBook's bulk trade and the game's market economy cycle so that cargo trades and
 * market updates follow the coop session. Install resolves BulkTrade.Execute by exact signature
 * and IslandMarket.EconCycle, and throws if either is unusable. Only after that does it install
 * CargoTradeCapture's patches, add a prefix and finalizer to Execute and a prefix to EconCycle,
 * and set Ready. On a client, the Execute prefix starts a CargoTradeCapture and hands it to the
 * finalizer as Harmony state, and the finalizer finishes it.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync;

internal static class BetterTradeBookCompat
{
    internal const string Guid = "DogEggz.BetterTradeBook";
    internal static bool Ready { get; private set; }

    internal static void Install(Harmony harmony)
    {
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info)
            || info.Instance == null)
            return;
        var asm = info.Instance.GetType().Assembly;
        var trade = asm.GetType("BetterTradeBook.TradeAction", true);
        var bulk = asm.GetType("BetterTradeBook.BulkTrade", true);
        var run = AccessTools.DeclaredMethod(
            bulk, "Execute",
            new[] { typeof(EconomyUI), trade, typeof(int) });
        var cycle = AccessTools.DeclaredMethod(
            typeof(IslandMarket), nameof(IslandMarket.EconCycle),
            Type.EmptyTypes);
        // Through the null-conditional, a missing Execute compares as a null type, so this one
        // check throws when Execute is absent, when it returns a value, or when EconCycle is
        // absent.
        if (run?.ReturnType != typeof(void) || cycle == null)
            throw new MissingMethodException("BetterTradeBook trade hooks");
        CargoTradeCapture.Install(harmony);
        harmony.Patch(run,
            prefix: Hook(nameof(Begin)), finalizer: Hook(nameof(End)));
        harmony.Patch(cycle, prefix: Hook(nameof(BeforeMarketCycle)));
        Ready = true;
        Plugin.Logger.LogInfo(
            "[Better Trade Book] cargo and market sync enabled");
    }

    static HarmonyMethod Hook(string name)
        => new HarmonyMethod(typeof(BetterTradeBookCompat), name);

    static bool BeforeMarketCycle()
    {
        try
        {
            // Returning false skips the game's own cycle, which happens only when Ready is set and
            // a MarketSync instance reports MirrorsVanilla; on error the cycle still runs.
            return !Ready || MarketSync.Instance is not { MirrorsVanilla: true };
        }
        catch (Exception e)
        {
            PatchGuard.Fail(CargoTradeCapture.Report, e);
            return true;
        }
    }

    static bool Begin(
        object[] __args, out CargoTradeCapture __state)
    {
        __state = null;
        try
        {
            // Host, offline and suppressed calls let the trade run untouched, with no capture.
            if (!Ready || ItemSync.Instance?.IsClientSession != true
                || InteractionContext.Suppressed)
                return true;
            if (!ItemSync.Instance.CanQueueCargoTrade)
            {
                NotificationUi.instance?.ShowNotification(
                    "Waiting for the trading session to sync.");
                // Returning false cancels the whole bulk trade while the client cannot yet queue
                // cargo trades.
                return false;
            }
            // The trade counts as a buy when the second argument, the trade action, prints exactly
            // as Buy.
            __state = CargoTradeCapture.Begin(
                string.Equals(__args[1]?.ToString(), "Buy",
                    StringComparison.Ordinal),
                betterTradeBook: true);
        }
        catch (Exception e)
        {
            PatchGuard.Fail(CargoTradeCapture.Report, e);
        }
        return true;
    }

    static void End(CargoTradeCapture __state, Exception __exception)
    {
        // A null state means Begin captured nothing. Harmony passes any exception Execute threw,
        // so a failed trade is finished as a reverted sale.
        if (__state != null)
            PatchGuard.Run(() => __state.Finish(revertedSale: __exception != null),
                CargoTradeCapture.Report);
    }
}
