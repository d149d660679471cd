/*
 * Integrates with the Virtual Crew plugin, when it is loaded, through three independently
 * installed patch groups: bailing strokes, supercargo sales, and crew profile persistence. A bail
 * tick's prefix captures a completed scoop and its postfix forwards it to BoatDamageSync only if
 * the water actually dropped. A sale's prefix opens a CargoTradeCapture and its finalizer closes
 * it with the outcome. For profiles, LoadProfile fills the cache, Tick swaps the world's stored
 * crew into the live manager once per session, the salary hooks substitute the profile wallet and
 * record the paid day, SaveProfile writes the live state back, and Reset restores what Tick
 * displaced. All state is static and shared across these calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    // Bounded Virtual Crew integration. Virtual Crew owns hiring, wages, and ship functions; the co-op only
    // replaces two complete actions: one hull-bailing stroke, and one supercargo sale decision. Hull damage is
    // a separate BoatDamageSync action. This keeps economic and boat authority in one place instead of
    // committing to cargo locally and turning the result into a delayed correction.
    internal static class VirtualCrewCompat
    {
        internal const string PluginGuid = "com.rensanex.virtualcrew";

        /// <summary>
        /// Each flag is set only at the end of a successful installer and gates its hooks, so a
        /// half-bound group never acts.
        /// </summary>
        private static bool _bailReady, _salesReady;
        private static FieldInfo _bailBoat, _phaseStart, _phaseDuration, _pickingUp;
        private static PropertyInfo _status, _units;

        internal static bool IsInstalled => _bailReady || _salesReady || _profileReady;

        internal static void Install(Harmony harmony)
        {
            // When the plugin is absent or has no instance every ready flag stays false and
            // IsInstalled reports false.
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo plugin) || plugin.Instance == null) return;
            Assembly assembly = plugin.Instance.GetType().Assembly;
            // Each group runs under its own guard, so a failure in one leaves the others patched;
            // the health report counts how many of the three succeeded.
            PatchGuard.Run(() => InstallBail(harmony, assembly), Report);
            PatchGuard.Run(() => InstallSales(harmony, assembly), Report);
            PatchGuard.Run(() => InstallProfile(harmony, assembly), Report);
            int ready = (_bailReady ? 1 : 0) + (_salesReady ? 1 : 0) + (_profileReady ? 1 : 0);
            PatchHealth.Report("Virtual Crew", ready, 3, $"bail={_bailReady}, sales={_salesReady}, profile={_profileReady}");
            Plugin.Logger.LogInfo($"[Virtual Crew] bailing={_bailReady}, sales={_salesReady}, profile={_profileReady}");
        }

        /// <summary>
        /// Resolves a private static method of this class by name as a Harmony hook.
        /// </summary>
        private static HarmonyMethod Hook(string name) => new(typeof(VirtualCrewCompat), name);
        private static void Report(Exception error) => Plugin.Logger.LogWarning("[Virtual Crew] " + error.Message);


        private static void InstallBail(Harmony harmony, Assembly assembly)
        {
            // Passing true makes a missing type throw, which the guard in Install reports.
            Type request = assembly.GetType("SailwindVirtualCrew.BailRequest", true);
            MethodInfo tick = AccessTools.DeclaredMethod(request, "Tick", Type.EmptyTypes);
            _bailBoat = AccessTools.Field(request, "boatDamage");
            _phaseStart = AccessTools.Field(request, "phaseStart");
            _phaseDuration = AccessTools.Field(request, "phaseDuration");
            _pickingUp = AccessTools.Field(request, "inPickupPhase");
            _status = AccessTools.Property(request, "Status");
            _units = AccessTools.Property(request, "UnitsPerScoop");
            // A null Tick yields a null return type, which is not void, so a missing method also
            // throws here.
            if (tick?.ReturnType != typeof(void) || _bailBoat == null || _phaseStart == null || _phaseDuration == null || _pickingUp == null || _status == null || _units == null)
                throw new MissingMemberException("BailRequest bindings");
            harmony.Patch(tick, Hook("BeforeBail"), Hook("AfterBail"));
            _bailReady = true;
        }

        /// <summary>
        /// Builds a stroke only in client sessions, and only on the tick where the pickup phase has
        /// reached its end time while the request is still InProgress. Requested is a fraction of
        /// capacity: 2 units per scoop on a 40-unit hull gives 0.05.
        /// </summary>
        private static void BeforeBail(object __instance, out BailStroke __state)
        {
            __state = default;
            if (!_bailReady || InteractionContext.Suppressed || ItemSync.Instance?.IsClientSession != true) return;
            try
            {
                if (!(bool)_pickingUp.GetValue(__instance)) return;
                float completion = (float)_phaseStart.GetValue(__instance) + (float)_phaseDuration.GetValue(__instance);
                if (Time.time < completion) return;
                string status = _status.GetValue(__instance)?.ToString();
                if (!string.Equals(status, "InProgress", StringComparison.Ordinal)) return;
                BoatDamage boat = _bailBoat.GetValue(__instance) as BoatDamage;
                // A zero or negative capacity would make the fraction divide by zero, so such
                // boats are skipped.
                if (boat == null || boat.waterUnitsCapacity <= 0f) return;
                __state = new BailStroke
                {
                    Boat = boat,
                    Previous = boat.waterLevel,
                    Requested = (float)_units.GetValue(__instance) / boat.waterUnitsCapacity,
                };
            }
            catch (Exception error) { PatchGuard.Fail(Report, error); }
        }

        /// <summary>
        /// The default state has a null Boat, so ticks the prefix ignored return at once; a water
        /// level that did not fall means no stroke happened.
        /// </summary>
        private static void AfterBail(BailStroke __state)
        {
            if (__state.Boat == null || __state.Boat.waterLevel >= __state.Previous) return;
            // The compatibility projection may already be applied; this only sends the local sailor's exact boatDamage action.
            PatchGuard.Run(() => BoatDamageSync.Instance?.NotifyLocalDamageAction(DamageAction.BailWater, __state.Requested, __state.Boat), Report);
        }

        private static void InstallSales(Harmony harmony, Assembly assembly)
        {
            // Binds only the exact ShipItem, IslandMarket, int overload that returns bool.
            MethodInfo trySell = AccessTools.DeclaredMethod(assembly.GetType("SailwindVirtualCrew.SupercargoTradeService", true), "TrySellCargoAtPort", new[] { typeof(ShipItem), typeof(IslandMarket), typeof(int) });
            if (trySell?.ReturnType != typeof(bool)) throw new MissingMethodException("SupercargoTradeService.TrySellCargoAtPort");
            // The sale hooks rely on CargoTradeCapture's own patches, so those are installed in
            // the same step.
            CargoTradeCapture.Install(harmony);
            // The fourth argument is a finalizer, so AfterSale runs and sees the exception even
            // when the sale throws.
            harmony.Patch(trySell, Hook("BeforeSale"), null, null, Hook("AfterSale"));
            _salesReady = true;
        }

        /// <summary>
        /// Decision order: suppressed contexts or an already active capture run natively; a
        /// connected host captures only when Markets is off; clients outside a session or mid-trade
        /// run natively; a client that cannot queue yet is refused; otherwise the sale runs inside
        /// a capture.
        /// </summary>
        private static bool BeforeSale(ref bool __result, out CargoTradeCapture __state)
        {
            __state = null;
            try
            {
                ItemSync items = ItemSync.Instance;
                // Checking Active keeps a sale triggered from inside another capture from opening
                // a nested one.
                if (!_salesReady || InteractionContext.Suppressed || CargoTradeCapture.Active) return true;
                CoopNet net = CoopBehaviour.Instance?.Net;
                if (net?.Role == Role.Host && net.State == LinkState.Connected)
                {
                    // Hosted Markets already participates in this decision. Without it, Vanilla's normal economy
                    // and the shop state that clients just mirrored remain authoritative.
                    if (!EconomyOverhaulCompat.MarketsOn) __state = CargoTradeCapture.Begin(false, false, false, true);
                    return true;
                }
                if (items?.IsClientSession != true) return true;
                if (MarketSync.Instance?.TradeInProgress == true) return true;
                if (!items.CanQueueCargoTrade)
                {
                    NotificationUi.instance?.ShowNotification("Waiting for the trading session to sync.");
                    // Returning false skips the original, and the false result tells Virtual Crew
                    // nothing was sold.
                    __result = false;
                    return false;
                }
                // Markets can change the posted quote. Vanilla value does not, so its operation remains host-owned.
                __state = CargoTradeCapture.Begin(buy: false, betterTradeBook: false, economyOverhaul: EconomyOverhaulCompat.MarketsOn && MarketSync.Instance?.Mirrors == true);
            }
            catch (Exception error) { PatchGuard.Fail(Report, error); }
            // If anything above threw, the sale still runs natively, with whatever capture was
            // opened before the error.
            return true;
        }

        private static void AfterSale(CargoTradeCapture __state, Exception __exception)
        {
            // Finish receives true when the original threw, so the capture can treat the trade as
            // failed.
            if (__state != null) PatchGuard.Run(() => __state.Finish(__exception != null), Report);
        }

        /// <summary>
        /// Keys are this prefix plus the world GUID in "N" form, 32 hex digits without hyphens.
        /// </summary>
        private const string ProfilePrefix = "SailwindCoop.VirtualCrew.";
        /// <summary>
        /// Serialized CrewProfile JSON per world key, filled by LoadProfile and written out by
        /// SaveProfile.
        /// </summary>
        private static readonly Dictionary<string, string> Profiles = new();
        /// <summary>
        /// Manager state from before Tick swapped a world profile in, kept so Reset can put it
        /// back.
        /// </summary>
        private static CrewProfile _previous;
        private static object _previousManager;
        /// <summary>
        /// Empty until Tick applies a profile; Tick applies one only while this is empty.
        /// </summary>
        private static Guid _world;
        /// <summary>
        /// Last salary day settled for this world, the host's reported day, and the day a catch-up
        /// payment is running for (-1 outside that call).
        /// </summary>
        private static int _paidDay = -1;
        private static int _hostDay = -1;
        private static int _runningSalaryDay = -1;
        private static bool _profileReady, _replacedLoad;
        private static PropertyInfo _manager, _crew, _salary, _share, _cargoPay;
        private static MethodInfo _saveCrewman, _restoreCrew, _restorePay, _nativeLoad, _pay;
        private static Type _crewmanData, _cargoData;
        private static FieldInfo _cargoId;

        private static void InstallProfile(Harmony harmony, Assembly assembly)
        {
            Type manager = assembly.GetType("SailwindVirtualCrew.VirtualCrewManager", true);
            Type saveLoad = assembly.GetType("SailwindVirtualCrew.SaveLoadPatches", true);
            Type crewman = assembly.GetType("SailwindVirtualCrew.Crewman", true);
            _crewmanData = assembly.GetType("SailwindVirtualCrew.CrewmanSaveData", true);
            _cargoData = assembly.GetType("SailwindVirtualCrew.CargoPaySaveData", true);
            _cargoId = AccessTools.Field(_cargoData, "instanceId");
            _manager = AccessTools.Property(manager, "Instance");
            _crew = AccessTools.Property(manager, "Crew");
            _salary = AccessTools.Property(manager, "TotalSalaryPay");
            _share = AccessTools.Property(manager, "TotalSharePayByCurrency");
            _cargoPay = AccessTools.Property(manager, "CargoPayRecords");
            _saveCrewman = AccessTools.DeclaredMethod(crewman, "ToSaveData", Type.EmptyTypes);
            // The generic parameter types exist only in the plugin assembly, so they are closed at
            // runtime.
            _restoreCrew = AccessTools.DeclaredMethod(manager, "RestoreShipCrew", new[] { typeof(List<>).MakeGenericType(_crewmanData) });
            _restorePay = AccessTools.DeclaredMethod(manager, "RestorePayData", new[] { typeof(int), typeof(int[]), typeof(Dictionary<,>).MakeGenericType(typeof(int), _cargoData) });
            _pay = AccessTools.DeclaredMethod(manager, "PayDailySalaries", Type.EmptyTypes);
            MethodInfo load = AccessTools.DeclaredMethod(saveLoad, "DoLoad", Type.EmptyTypes);
            MethodInfo save = AccessTools.DeclaredMethod(saveLoad, "DoSave", Type.EmptyTypes);
            if (_manager == null || _crew == null || _salary == null || _share == null || _cargoPay == null || _cargoId == null ||
                _saveCrewman == null || _restoreCrew == null || _restorePay == null || _pay == null || load == null || save == null)
                throw new MissingMemberException("Virtual Crew profile bindings");
            // The transpiler sets _replacedLoad; the check afterwards fails the group unless
            // exactly one Load call was rerouted.
            harmony.Patch(load, transpiler: Hook("IsolateNativeLoad"));
            if (!_replacedLoad) throw new MissingMethodException("Virtual Crew ModSave.Load call");
            // Returning false from this prefix skips Virtual Crew's own save in client sessions.
            harmony.Patch(save, Hook("BeforeNativeSave"));
            // Prefix plus finalizer, so AfterPay always runs to restore a swapped wallet.
            harmony.Patch(_pay, Hook("BeforePay"), null, null, Hook("AfterPay"));
            _profileReady = true;
        }

        // Virtual Crew binds its profile store to the ModSave wrapper type. Calling the helper from DeclaringType
        // still resolves that wrapper copy before ModSavesExpanded's bridge, so remote state would disappear.
        // Rebinding the existing Load call keeps the original generic type and declared-output signature while
        // guaranteeing LoadProfile and SaveProfile see the active key/data bridge. Client reads cannot be serialized;
        // skipping only identifies the disk value, because Virtual Crew then runs its native empty-state path.
        private static IEnumerable<CodeInstruction> IsolateNativeLoad(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> all = instructions.ToList();
            // Matches a call to the generic ModSave.Load that returns bool and takes a PluginInfo
            // and an out parameter.
            List<CodeInstruction> loaders = all.Where(instruction => instruction.opcode == OpCodes.Call && instruction.operand is MethodInfo { IsGenericMethod: true } method &&
                method.DeclaringType?.FullName == "ModSaveBackups.ModSave" && method.Name == "Load" && method.ReturnType == typeof(bool) &&
                method.GetParameters().Length == 2 && method.GetParameters()[0].ParameterType == typeof(PluginInfo) && method.GetParameters()[1].IsOut).ToList();
            // Zero or several matches leave every instruction unchanged and mark the rewrite as
            // not done.
            _replacedLoad = loaders.Count == 1;
            if (_replacedLoad)
            {
                _nativeLoad = (MethodInfo)loaders[0].operand;
                // ReadNative is closed over the same type arguments, so the call keeps its stack
                // shape and out type.
                loaders[0].operand = AccessTools.DeclaredMethod(typeof(VirtualCrewCompat), nameof(ReadNative)).MakeGenericMethod(_nativeLoad.GetGenericArguments());
            }
            return all;
        }

        /// <summary>
        /// While the host world is loading, reports nothing found with default data; otherwise
        /// calls the original Load and copies its out value, using default when the value is not a
        /// T.
        /// </summary>
        private static bool ReadNative<T>(PluginInfo info, out T data)
        {
            if (_profileReady && CoopBehaviour.Instance?.Transfer?.LoadingHostWorld == true)
            {
                data = default;
                return false;
            }
            object[] arguments = new object[] { info, null };
            try
            {
                bool found = (bool)_nativeLoad.Invoke(null, arguments);
                data = arguments[1] is T value ? value : default;
                return found;
            }
            catch (TargetInvocationException error) when (error.InnerException != null)
            {
                // Rethrows the inner exception with its stack trace intact; the following throw is
                // unreachable and only satisfies the compiler.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// True lets the native save run; in client sessions with profiles active it returns false.
        /// </summary>
        private static bool BeforeNativeSave() => !_profileReady || ItemSync.Instance?.IsClientSession != true;

        /// <summary>
        /// Ignored until the profile hooks are installed.
        /// </summary>
        internal static void ObserveHostDay(int day) { if (_profileReady) _hostDay = day; }

        internal static void Tick()
        {
            // Waits until play is active, no load is running and cargo trades can be queued.
            if (!_profileReady || !GameState.playing || GameState.currentlyLoading) return;
            ItemSync items = ItemSync.Instance;
            if (items?.CanQueueCargoTrade != true) return;
            if (_world != Guid.Empty)
            {
                // Unlike OnNewDay, the noon MarketSync packet can follow the 06:00 local roll. Catch up the one host day between local rolls.
                if (_hostDay > _paidDay) PatchGuard.Run(() => { _runningSalaryDay = _paidDay + 1; try { _pay.Invoke(_previousManager, null); } finally { _runningSalaryDay = -1; } }, Report);
                return;
            }
            PatchGuard.Run(() =>
            {
                object manager = _manager.GetValue(null);
                if (manager == null) return;
                Guid world = items.CargoTradeWorld;
                string key = ProfilePrefix + world.ToString("N");
                // A world with no stored entry starts from an empty profile.
                CrewProfile profile = Profiles.TryGetValue(key, out string data) ? JsonUtility.FromJson<CrewProfile>(data) : new CrewProfile();
                _previous = Capture(manager);
                _previousManager = manager;
                Restore(manager, profile);
                // Salary already covered by the current day is never charged again: a saved
                // PaidDay of 5 with host day 8 gives 8, so nothing is paid until the host reports
                // day 9.
                _paidDay = Math.Max(profile.PaidDay, _hostDay >= 0 ? _hostDay : GameState.day);
                _world = world;
            }, Report);
        }

        /// <summary>
        /// In client sessions, native salary calls run only for a Tick catch-up of a newer day;
        /// every other call, including the local day roll, is skipped. Hosts and solo play always
        /// run natively.
        /// </summary>
        private static bool BeforePay(out PayAttempt __state)
        {
            __state = default;
            try
            {
                if (!_profileReady || ItemSync.Instance?.IsClientSession != true) return true;
                if (_world == Guid.Empty || _runningSalaryDay <= _paidDay) return false;
                int[] paying = WalletSync.WalletForProfile;
                // Without a profile wallet the payment runs against the current PlayerGold wallet.
                if (paying == null) return true;
                __state.OriginalWallet = PlayerGold.currency;
                __state.PayingWallet = paying;
                // The copy lets AfterPay tell whether the payment changed the wallet.
                __state.Before = (int[])paying.Clone();
                __state.ReplacedWallet = true;
                PlayerGold.currency = paying;
                return true;
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Report, error);
                // Undoes the wallet swap if the error came after it.
                if (__state.ReplacedWallet) PlayerGold.currency = __state.OriginalWallet;
                __state = default;
                return true;
            }
        }

        private static void AfterPay(PayAttempt __state, bool __runOriginal, Exception __exception)
        {
            try
            {
                // Records progress only for client catch-up runs that actually executed.
                if (!_profileReady || !__runOriginal || _world == Guid.Empty || ItemSync.Instance?.IsClientSession != true || _runningSalaryDay <= _paidDay) return;
                // A throw that left the wallet unchanged is not recorded, so the day is retried; a
                // throw after money moved still counts, so it is not charged twice.
                if (__exception != null && (__state.Before == null || __state.PayingWallet == null ||
                    __state.Before.SequenceEqual(__state.PayingWallet))) return;
                _paidDay = _runningSalaryDay;
                // Saves right after recording the day, so a new session does not pay it again.
                PatchGuard.Run(CoopProfile.SaveFromGame, Report);
            }
            catch (Exception error) { PatchGuard.Fail(Report, error); }
            finally { if (__state.ReplacedWallet) PlayerGold.currency = __state.OriginalWallet; }
        }

        /// <summary>
        /// Serializes each crewman's save data and every cargo-pay record to JSON, and clones the
        /// shares array so later payments cannot change the snapshot.
        /// </summary>
        private static CrewProfile Capture(object manager)
        {
            IEnumerable<object> crew = ((IEnumerable)_crew.GetValue(manager)).Cast<object>();
            IDictionary cargo = (IDictionary)_cargoPay.GetValue(manager);
            return new CrewProfile
            {
                Crew = crew.Select(member => JsonUtility.ToJson(_saveCrewman.Invoke(member, null))).ToArray(),
                Cargo = cargo == null ? Array.Empty<string>() : cargo.Values.Cast<object>().Select(JsonUtility.ToJson).ToArray(),
                Salary = (int)_salary.GetValue(manager),
                Shares = (int[])((int[])_share.GetValue(manager)).Clone(),
                PaidDay = _paidDay,
            };
        }

        /// <summary>
        /// Rebuilds the plugin's own typed List and Dictionary from JSON; cargo records are keyed
        /// by instanceId, so a repeated id keeps the last record.
        /// </summary>
        private static void Restore(object manager, CrewProfile profile)
        {
            IList crew = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(_crewmanData));
            foreach (string data in profile.Crew) crew.Add(JsonUtility.FromJson(data, _crewmanData));
            IDictionary cargo = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(int), _cargoData));
            foreach (string data in profile.Cargo) { object record = JsonUtility.FromJson(data, _cargoData); cargo[_cargoId.GetValue(record)] = record; }
            _restoreCrew.Invoke(manager, new object[] { crew });
            _restorePay.Invoke(manager, new object[] { profile.Salary, profile.Shares, cargo });
        }

        /// <summary>
        /// Replaces the cache, keeping only keys with this class's prefix; null input leaves it
        /// empty.
        /// </summary>
        internal static void LoadProfile(Dictionary<string, string> data)
        {
            Profiles.Clear();
            if (data == null) return;
            foreach (var entry in data) if (entry.Key.StartsWith(ProfilePrefix, StringComparison.Ordinal)) Profiles.Add(entry.Key, entry.Value);
        }

        internal static void SaveProfile(Dictionary<string, string> data)
        {
            // The active world's entry is refreshed from the live manager before every cached
            // entry is copied out, overwriting equal keys in data.
            if (_world != Guid.Empty && _previousManager != null) PatchGuard.Run(() => Profiles[ProfilePrefix + _world.ToString("N")] = JsonUtility.ToJson(Capture(_previousManager)), Report);
            foreach (var entry in Profiles) data[entry.Key] = entry.Value;
        }

        /// <summary>
        /// Puts back the state captured before the swap and clears the world and day markers, so
        /// the next Tick applies a profile again.
        /// </summary>
        internal static void Reset()
        {
            if (_previousManager != null && _previous != null) PatchGuard.Run(() => Restore(_previousManager, _previous), Report);
            _previousManager = null; _previous = null; _world = Guid.Empty; _paidDay = _hostDay = _runningSalaryDay = -1;
        }

        /// <summary>
        /// Kept as JSON through JsonUtility, which reads public fields; PaidDay -1 means no salary
        /// day recorded.
        /// </summary>
        [Serializable]
        private sealed class CrewProfile
        {
            public string[] Crew = Array.Empty<string>();
            public string[] Cargo = Array.Empty<string>();
            public int Salary;
            public int[] Shares = Array.Empty<int>();
            public int PaidDay = -1;
        }

        /// <summary>
        /// Requested is the scoop size as a fraction of the hull's water capacity, the unit the
        /// bail action uses.
        /// </summary>
        private struct BailStroke
        {
            public BoatDamage Boat;
            public float Previous;
            public float Requested;
        }

        /// <summary>
        /// Holds the swapped-out wallet, the wallet paid from, and its contents before payment.
        /// </summary>
        private struct PayAttempt
        {
            public int[] OriginalWallet, PayingWallet, Before;
            public bool ReplacedWallet;
        }
    }
}
