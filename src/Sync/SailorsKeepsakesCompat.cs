/*
 * Hooks a separately loaded BepInEx plugin's rack, lantern-holder, ornament, incense and Mjolnir
 * items into co-op networking, reaching their private members through reflection and patching them
 * with Harmony. Init must run first: it finds the plugin's assembly and caches every type, field
 * and method it can resolve. ApplyPatches then hooks whichever methods resolved, and those patches
 * turn local attaches, detaches, incense toggles, esTesoro changes and storm calls into
 * KeepsakeStateMsg sends. OnRemote applies incoming messages with _applying set, so the send paths
 * stay quiet, and the host passes them on through SendMod; ResyncTo pushes the host's current
 * state to a newly joined peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using SailwindCoop.Net;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    public static class SailorsKeepsakesCompat
    {
        /// <summary>
        /// Key looked up in Chainloader.PluginInfos. AssemblyName is the fallback used to find the
        /// assembly among loaded ones when the plugin entry has no instance.
        /// </summary>
        public const string Guid = "com.example.adornosmod";
        private const string AssemblyName = "AdornosMod";

        /// <summary>
        /// Reflection handles filled by Init. Each stays null when its type or member is not found,
        /// and the code that uses it checks for null first, so a missing member turns off only its
        /// own feature.
        /// </summary>
        private static Type? _espaderoType;
        private static Type? _soporteType;
        private static Type? _soporteLamparaType;
        private static Type? _adornoType;
        private static Type? _incensoType;
        private static Type? _mjolnirType;
        private static Type? _pluginType;
        private static FieldInfo? _fPuestas;
        private static FieldInfo? _fDesdeEsp;
        private static FieldInfo? _fTodos;
        /// <summary>
        /// Compiled reader for esTesoro that avoids a reflection call every frame; it stays null if
        /// compiling fails, and ReadEsTesoro then falls back to _fEsTesoro.GetValue.
        /// </summary>
        private static Func<ShipItem, bool>? _getEsTesoro;
        private static FieldInfo? _fPuesto;
        private static FieldInfo? _fDesdeSop;
        private static FieldInfo? _fSoportes;
        private static FieldInfo? _fLampara;
        private static FieldInfo? _fAsa;
        private static FieldInfo? _fDesdeLam;
        private static FieldInfo? _fEsPoste;
        private static MethodInfo? _mEspSujetar;
        private static MethodInfo? _mSopFijar;
        private static MethodInfo? _mLamSujetar;
        private static MethodInfo? _mAsa;
        private static MethodInfo? _mEspLateUpdate;
        private static MethodInfo? _mSopLateUpdate;
        private static MethodInfo? _mLamLateUpdate;
        private static MethodInfo? _mAplicarAlto;
        private static FieldInfo? _fEsTesoro;
        private static MethodInfo? _mEspClick;
        private static MethodInfo? _mSopClick;
        private static MethodInfo? _mLamClick;
        private static MethodInfo? _mAdornoLateUpdate;
        private static MethodInfo? _mIncensoAlternar;
        private static MethodInfo? _mLlamarTormenta;
        private static MethodInfo? _mTrueno;
        private static MethodInfo? _mRayo;
        private static FieldInfo? _fMjDistancia;
        private static FieldInfo? _fMjEspera;
        private static FieldInfo? _fMjProximoUso;
        private static FieldInfo? _fAlCoger;
        private static PropertyInfo? _pIncensoEncendido;

        /// <summary>
        /// True only while OnRemote is applying a received message. The postfixes and send paths
        /// check it, so state written from the network does not go straight back out as a new
        /// message.
        /// </summary>
        private static bool _applying;

        // Pool of ShipItem[] buffers reused by PreEspaderoLateUpdate /
        // PostEspaderoLateUpdate to snapshot the live `puestas` array without
        // a heap allocation per espadero per frame.
        private static readonly Stack<ShipItem[]> _espBufferPool = new Stack<ShipItem[]>();

        // Reused two-element args array for Sujetar(item, false). Allocated
        // once instead of on every detach observed in PreEspaderoLateUpdate.
        private static readonly object?[] _espSujetarArgs = new object?[2];
        /// <summary>
        /// Boxed once, so each Sujetar call in PreEspaderoLateUpdate reuses the same boxed false
        /// instead of allocating a new box.
        /// </summary>
        private static readonly object BoxFalse = false;

        private static CoopNet? Net => CoopBehaviour.Instance?.Net;
        private static bool Host => Net?.Role == Role.Host;
        private static bool Client => Net?.Role == Role.Client;
        /// <summary>
        /// Sync runs only in a co-op session with SyncEnabled set, and then only on the host or on
        /// a client whose host advertised the SailorsKeepsakes feature; a client whose host lacks
        /// the plugin sends nothing.
        /// </summary>
        private static bool Active => SyncEnabled && (CoopBehaviour.Instance?.PlayingCoop ?? false) && (Host || (Net!.HostModFeatures & ModFeatures.SailorsKeepsakes) != 0);

        /// <summary>
        /// Set once the plugin is found, even if none of its members resolve; SyncEnabled is the
        /// flag that gates behaviour.
        /// </summary>
        public static bool IsInstalled { get; private set; }
        public static bool SyncEnabled { get; private set; }
        /// <summary>
        /// Clears both flags first, so a repeated call reflects only what it finds this time.
        /// </summary>
        public static void Init()
        {
            IsInstalled = false;
            SyncEnabled = false;
            try
            {
                // Returns with both flags false when the plugin is not loaded.
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info == null) return;
                IsInstalled = true;
                // Prefers the assembly of the running plugin instance and falls back to scanning
                // loaded assemblies by simple name.
                var asm = (info.Instance != null ? info.Instance.GetType().Assembly : null)
                    ?? AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == AssemblyName);
                if (asm == null) return;

                // Assembly.GetType returns null for a missing name, so each block below is skipped
                // for item types this build of the plugin does not define.
                _espaderoType = asm.GetType("AdornosMod.EspaderoItem");
                _soporteType = asm.GetType("AdornosMod.SoporteItem");
                _soporteLamparaType = asm.GetType("AdornosMod.SoporteLamparaItem");
                _adornoType = asm.GetType("AdornosMod.AdornoItem");
                _incensoType = asm.GetType("AdornosMod.IncensoItem");
                _mjolnirType = asm.GetType("AdornosMod.MjolnirItem");
                _pluginType = asm.GetType("AdornosMod.Plugin");

                if (_espaderoType != null)
                {
                    // The parameter list selects the OnItemClick overload that takes a
                    // PickupableItem, which is the one the click postfixes expect as __0.
                    _mEspClick = AccessTools.Method(_espaderoType, "OnItemClick", new[] { typeof(PickupableItem) });
                    _mEspLateUpdate = AccessTools.Method(_espaderoType, "ExtraLateUpdate");
                    _mEspSujetar = AccessTools.Method(_espaderoType, "Sujetar", new[] { typeof(ShipItem), typeof(bool) });
                    _fPuestas = AccessTools.Field(_espaderoType, "puestas");
                    _fDesdeEsp = AccessTools.Field(_espaderoType, "desde");
                    _fTodos = AccessTools.Field(_espaderoType, "todos");
                }
                if (_soporteType != null)
                {
                    _mSopClick = AccessTools.Method(_soporteType, "OnItemClick", new[] { typeof(PickupableItem) });
                    _mSopLateUpdate = AccessTools.Method(_soporteType, "ExtraLateUpdate");
                    _mSopFijar = AccessTools.Method(_soporteType, "Fijar", new[] { typeof(ShipItem), typeof(bool) });
                    _fPuesto = AccessTools.Field(_soporteType, "puesto");
                    _fDesdeSop = AccessTools.Field(_soporteType, "desdeS");
                    _fSoportes = AccessTools.Field(_soporteType, "soportes");
                }
                if (_soporteLamparaType != null)
                {
                    _mLamClick = AccessTools.Method(_soporteLamparaType, "OnItemClick", new[] { typeof(PickupableItem) });
                    _mLamLateUpdate = AccessTools.Method(_soporteLamparaType, "ExtraLateUpdate");
                    _mLamSujetar = AccessTools.Method(_soporteLamparaType, "Sujetar", new[] { typeof(ShipItem), typeof(bool) });
                    _fLampara = AccessTools.Field(_soporteLamparaType, "lampara");
                    _fAsa = AccessTools.Field(_soporteLamparaType, "asa");
                    _fDesdeLam = AccessTools.Field(_soporteLamparaType, "desde");
                    _mAsa = AccessTools.Method(_soporteLamparaType, "Asa", new[] { typeof(ShipItem) });
                    _fEsPoste = AccessTools.Field(_soporteLamparaType, "esPoste");
                    // Kept only when it is a bool, because IsLanternPost, OnScalarStateApplied and
                    // PreLamparaLateUpdate unbox its value straight to bool.
                    if (_fEsPoste?.FieldType != typeof(bool)) _fEsPoste = null;
                    _mAplicarAlto = AccessTools.Method(_soporteLamparaType, "AplicarAlto", Type.EmptyTypes);
                }
                if (_adornoType != null)
                {
                    _fEsTesoro = AccessTools.Field(_adornoType, "esTesoro");
                    if (_fEsTesoro != null)
                    {
                        try
                        {
                            // Builds x => ((adorno type)x).esTesoro. The cast inside throws for
                            // any other item type; the delegate is only called from the
                            // ExtraLateUpdate patches on the adorno type's own instances.
                            var param = Expression.Parameter(typeof(ShipItem), "x");
                            _getEsTesoro = Expression.Lambda<Func<ShipItem, bool>>(
                                Expression.Field(Expression.Convert(param, _adornoType), _fEsTesoro), param).Compile();
                        }
                        catch { _getEsTesoro = null; }
                    }
                    _fAlCoger = AccessTools.Field(_adornoType, "alCoger");
                    _mAdornoLateUpdate = AccessTools.Method(_adornoType, "ExtraLateUpdate");
                }
                if (_incensoType != null)
                {
                    _mIncensoAlternar = AccessTools.Method(_incensoType, "Alternar");
                    _pIncensoEncendido = AccessTools.Property(_incensoType, "Encendido");
                }
                if (_mjolnirType != null)
                {
                    _mLlamarTormenta = AccessTools.Method(_mjolnirType, "LlamarTormenta");
                    _mTrueno = AccessTools.Method(_mjolnirType, "Trueno");
                    _mRayo = AccessTools.Method(_mjolnirType, "Rayo", new[] { typeof(WanderingStorm), typeof(Vector3) });
                    _fMjDistancia = AccessTools.Field(_mjolnirType, "distancia");
                    _fMjEspera = AccessTools.Field(_mjolnirType, "espera");
                    _fMjProximoUso = AccessTools.Field(_mjolnirType, "proximoUso");
                }

                // Only the click, Alternar and LlamarTormenta entry points count here. A build
                // that exposes only ExtraLateUpdate methods leaves sync disabled and gets no
                // patches.
                SyncEnabled = _mEspClick != null || _mSopClick != null || _mLamClick != null
                    || _mIncensoAlternar != null || _mLlamarTormenta != null;
                if (SyncEnabled)
                    Plugin.Logger.LogInfo("[SailorsKeepsakesCompat] Sailor's Keepsakes detected; racks, treasures, incense & Mjolnir sync enabled.");
                else
                    Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] Sailor's Keepsakes detected, but target members did not resolve.");
            }
            catch (Exception e)
            {
                // Any reflection failure disables sync, while IsInstalled keeps whatever value it
                // already had.
                SyncEnabled = false;
                Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] Detection threw: " + e.Message);
            }
        }

        /// <summary>
        /// Each hook is installed independently, depending on which members Init resolved. If one
        /// Patch call throws, the ones already installed stay in place, but SyncEnabled becomes
        /// false, which makes Active false for every hook that checks it.
        /// </summary>
        public static void ApplyPatches(Harmony harmony)
        {
            if (!SyncEnabled) return;
            try
            {
                if (_mEspClick != null)
                    harmony.Patch(_mEspClick, postfix: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PostEspaderoClick)));
                // A finalizer, unlike a postfix, also runs when ExtraLateUpdate throws, so the
                // buffer rented in the prefix always goes back to the pool; the finalizer receives
                // __exception and sends nothing in that case.
                if (_mEspLateUpdate != null)
                    harmony.Patch(_mEspLateUpdate,
                        prefix: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PreEspaderoLateUpdate)),
                        finalizer: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PostEspaderoLateUpdate)));
                if (_mSopClick != null)
                    harmony.Patch(_mSopClick, postfix: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PostSoporteClick)));
                if (_mSopLateUpdate != null)
                    harmony.Patch(_mSopLateUpdate,
                        prefix: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PreSoporteLateUpdate)),
                        postfix: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PostSoporteLateUpdate)));
                if (_mLamClick != null)
                    harmony.Patch(_mLamClick, postfix: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PostLamparaClick)));
                if (_mLamLateUpdate != null)
                    harmony.Patch(_mLamLateUpdate,
                        prefix: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PreLamparaLateUpdate)),
                        postfix: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PostLamparaLateUpdate)));
                // Both ornament hooks read esTesoro, so they are installed only when that field
                // resolved.
                if (_mAdornoLateUpdate != null && _fEsTesoro != null)
                    harmony.Patch(_mAdornoLateUpdate,
                        prefix: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PreAdornoLateUpdate)),
                        postfix: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PostAdornoLateUpdate)));
                if (_mIncensoAlternar != null)
                    harmony.Patch(_mIncensoAlternar, postfix: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PostIncensoAlternar)));
                if (_mLlamarTormenta != null)
                    harmony.Patch(_mLlamarTormenta,
                        prefix: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PreLlamarTormenta)),
                        postfix: new HarmonyMethod(typeof(SailorsKeepsakesCompat), nameof(PostLlamarTormenta)));
            }
            catch (Exception e)
            {
                SyncEnabled = false;
                Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] Patching threw: " + e.Message);
            }
        }

        /// <summary>
        /// Clears per-session state: the echo guard, grace timestamps, pooled buffers and the
        /// lantern height throttle. _lastSentHeight starts as NaN, so any real height counts as
        /// different from the last one sent.
        /// </summary>
        public static void Reset()
        {
            _applying = false;
            _netAttached.Clear();
            _espBufferPool.Clear();
            _espSujetarArgs[0] = null;
            _espSujetarArgs[1] = null;
            _lastHeightPost = null;
            _pendingHeightPost = null;
            _lastSentHeight = float.NaN;
            _nextHeightSendAt = 0f;
        }

        /// <summary>
        /// True only for lantern-holder items whose esPoste field reads true. Reflection failures
        /// return false.
        /// </summary>
        public static bool IsLanternPost(ShipItem? item)
        {
            if (!SyncEnabled || item == null || _soporteLamparaType == null || _fEsPoste == null) return false;
            try { return _soporteLamparaType.IsInstanceOfType(item) && (bool)_fEsPoste.GetValue(item)!; }
            catch { return false; }
        }

        /// <summary>
        /// Re-runs AplicarAlto on lantern posts once other code has written their scalar state.
        /// PostLamparaLateUpdate calls the same method after restoring amount.
        /// </summary>
        public static void OnScalarStateApplied(ShipItem? item)
        {
            if (!SyncEnabled || item == null || _soporteLamparaType == null || _fEsPoste == null || _mAplicarAlto == null) return;
            try
            {
                if (_soporteLamparaType.IsInstanceOfType(item) && (bool)_fEsPoste.GetValue(item)!)
                    _mAplicarAlto.Invoke(item, null);
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] OnScalarStateApplied: " + e.Message); }
        }

        /// <summary>
        /// Returns the SaveablePrefab instanceId, or 0 for a null component or one without a
        /// SaveablePrefab. Callers treat 0 as unknown and skip sending.
        /// </summary>
        private static int IdOf(Component? c)
        {
            var sp = c != null ? c.GetComponent<SaveablePrefab>() : null;
            return sp != null ? sp.instanceId : 0;
        }

        /// <summary>
        /// Postfix on the rack's OnItemClick. __0 is the clicked item and __result is the
        /// original's return value. It sends only after a successful click that left the item in a
        /// puestas slot, using that slot's index; for example, an item found at index 2 goes out as
        /// Slot = 2.
        /// </summary>
        private static void PostEspaderoClick(ShipItem __instance, PickupableItem __0, bool __result)
        {
            try
            {
                if (_applying || !Active || __instance == null || !__result) return;
                if (__0 is not ShipItem item) return;
                var slots = _fPuestas?.GetValue(__instance) as ShipItem[];
                int slot = slots != null ? Array.IndexOf(slots, item) : -1;
                if (slot < 0) return;
                int holderId = IdOf(__instance), itemId = IdOf(item);
                if (holderId == 0 || itemId == 0) return;
                Net!.SendMod(new KeepsakeStateMsg
                {
                    Kind = KeepsakeKind.RackAttach,
                    HolderInstanceId = holderId,
                    ItemInstanceId = itemId,
                    Slot = (sbyte)slot
                }, ModFeatures.SailorsKeepsakes, LiteNetLib.DeliveryMethod.ReliableOrdered);
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] PostEspaderoClick: " + e.Message); }
        }

        // Borrow a scratch array for the slot snapshot instead of allocating a
        // fresh one per espadero every rendered frame.
        private static ShipItem[] RentEspBuffer(int length)
        {
            // Pops until it finds an array that is long enough, and drops the shorter ones it
            // pops. Example: with a length-4 array on top and a length-6 array below, a request
            // for 5 discards the 4 and returns the 6.
            while (_espBufferPool.Count > 0)
            {
                var buf = _espBufferPool.Pop();
                if (buf.Length >= length) return buf;
            }
            // Used when the pool is empty or nothing in it is long enough.
            return new ShipItem[length];
        }

        /// <summary>
        /// Clears the used entries so pooled arrays keep no ShipItem references alive. The pool
        /// holds at most 8 arrays; extra ones are left to the garbage collector.
        /// </summary>
        private static void ReturnEspBuffer(ShipItem[]? buf, int count)
        {
            if (buf == null) return;
            if (count > 0) System.Array.Clear(buf, 0, Math.Min(count, buf.Length));
            if (_espBufferPool.Count < 8) _espBufferPool.Push(buf);
        }

        /// <summary>
        /// Prefix on the rack's ExtraLateUpdate. It first empties any slot whose item another
        /// player is holding past the grace period, so the original method sees that slot as empty.
        /// It then snapshots the remaining slots for the finalizer. Because the snapshot is taken
        /// after this clearing, slots emptied here are never reported as detaches; only detaches
        /// the original makes are reported.
        /// </summary>
        private static void PreEspaderoLateUpdate(ShipItem __instance, out EspSnapshot __state)
        {
            __state = default;
            try
            {
                if (!Active || __instance == null || _fPuestas == null) return;
                var slots = _fPuestas.GetValue(__instance) as ShipItem[];
                if (slots == null) return;
                var items = ItemSync.Instance;
                bool anyAttached = false;
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i] == null) continue;
                    if (ShouldDetachRemoteHeld(items, slots[i]))
                    {
                        try
                        {
                            if (_mEspSujetar != null)
                            {
                                // Sujetar is invoked with a null target, so it is called as a
                                // static method with (item, false).
                                _espSujetarArgs[0] = slots[i];
                                _espSujetarArgs[1] = BoxFalse;
                                // The finally block clears the shared argument slot even when
                                // Invoke throws, so the static array never holds the item.
                                try { _mEspSujetar.Invoke(null, _espSujetarArgs); }
                                finally { _espSujetarArgs[0] = null; }
                            }
                        }
                        catch { }
                        // The slot is emptied even when Sujetar is missing or threw.
                        slots[i] = null;
                    }
                    else anyAttached = true;
                }
                // With no items left there is nothing to compare, so no buffer is rented and the
                // finalizer returns at once because Buffer is null.
                if (!anyAttached) return;
                var buf = RentEspBuffer(slots.Length);
                System.Array.Copy(slots, buf, slots.Length);
                __state.Buffer = buf;
                __state.Count = slots.Length;
            }
            catch { __state = default; }
        }

        /// <summary>
        /// Compares the snapshot with the live slots after ExtraLateUpdate and sends RackDetach for
        /// each index that was filled before and is empty now. The finally block returns the buffer
        /// on every path, including the early returns.
        /// </summary>
        private static void PostEspaderoLateUpdate(ShipItem __instance, EspSnapshot __state, Exception? __exception)
        {
            try
            {
                if (__exception != null || _applying || !Active || __instance == null) return;
                if (__state.Buffer == null || _fPuestas == null) return;
                if (_fPuestas.GetValue(__instance) is not ShipItem[] slots) return;
                int holderId = IdOf(__instance);
                if (holderId == 0) return;
                // Bounds the loop by both lengths in case the puestas array was replaced with a
                // different size during the update.
                int n = Math.Min(__state.Count, slots.Length);
                for (int i = 0; i < n; i++)
                {
                    var before = __state.Buffer[i];
                    if (before == null || slots[i] != null) continue;
                    SendDetach(holderId, IdOf(before), (sbyte)i);
                }
            }
            catch { }
            finally { ReturnEspBuffer(__state.Buffer, __state.Count); }
        }

        /// <summary>
        /// Single-slot holder: sends RackAttach with Slot 0 whenever the click returned true and
        /// both ids are known.
        /// </summary>
        private static void PostSoporteClick(ShipItem __instance, PickupableItem __0, bool __result)
        {
            try
            {
                if (_applying || !Active || __instance == null || !__result) return;
                if (__0 is not ShipItem item) return;
                int holderId = IdOf(__instance), itemId = IdOf(item);
                if (holderId == 0 || itemId == 0) return;
                Net!.SendMod(new KeepsakeStateMsg
                {
                    Kind = KeepsakeKind.RackAttach,
                    HolderInstanceId = holderId,
                    ItemInstanceId = itemId,
                    Slot = 0
                }, ModFeatures.SailorsKeepsakes, LiteNetLib.DeliveryMethod.ReliableOrdered);
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] PostSoporteClick: " + e.Message); }
        }

        /// <summary>
        /// Same pattern as the rack prefix for a holder with one piece. __state carries the piece
        /// that stayed attached, or null when the holder was empty or the piece was removed here.
        /// </summary>
        private static void PreSoporteLateUpdate(ShipItem __instance, out ShipItem? __state)
        {
            __state = null;
            try
            {
                if (!Active || __instance == null || _fPuesto == null) return;
                if (_fPuesto.GetValue(__instance) is not ShipItem piece) { __state = null; return; }
                if (ShouldDetachRemoteHeld(ItemSync.Instance, piece))
                {
                    try { _mSopFijar?.Invoke(null, new object[] { piece, false }); } catch { }
                    // The field is cleared even when Fijar is missing or threw.
                    _fPuesto.SetValue(__instance, null);
                }
                else __state = piece;
            }
            catch { __state = null; }
        }

        /// <summary>
        /// Sends a detach only when a piece was attached before the update and puesto is empty
        /// afterwards.
        /// </summary>
        private static void PostSoporteLateUpdate(ShipItem __instance, ShipItem? __state)
        {
            try
            {
                if (_applying || !Active || __instance == null || __state == null || _fPuesto == null) return;
                if (_fPuesto.GetValue(__instance) == null) SendDetach(IdOf(__instance), IdOf(__state), 0);
            }
            catch { }
        }

        /// <summary>
        /// Lantern-holder click: sends RackAttach with Slot 0 on every successful click with known
        /// ids.
        /// </summary>
        private static void PostLamparaClick(ShipItem __instance, PickupableItem __0, bool __result)
        {
            try
            {
                if (_applying || !Active || __instance == null || !__result) return;
                if (__0 is not ShipItem item) return;
                int holderId = IdOf(__instance), itemId = IdOf(item);
                if (holderId == 0 || itemId == 0) return;
                Net!.SendMod(new KeepsakeStateMsg
                {
                    Kind = KeepsakeKind.RackAttach,
                    HolderInstanceId = holderId,
                    ItemInstanceId = itemId,
                    Slot = 0
                }, ModFeatures.SailorsKeepsakes, LiteNetLib.DeliveryMethod.ReliableOrdered);
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] PostLamparaClick: " + e.Message); }
        }

        /// <summary>
        /// Prefix with two jobs. For a lantern post that is held and has sold set, it records
        /// amount before the original runs, and notes whether another player is the holder, in
        /// which case the height is tracked even if the local player is not holding it. Like the
        /// other prefixes, it also removes a lamp that another player is holding past the grace
        /// period.
        /// </summary>
        private static void PreLamparaLateUpdate(ShipItem __instance, out LamparaUpdate __state)
        {
            __state = default;
            try
            {
                if (!Active || __instance == null) return;
                var items = ItemSync.Instance;
                if (!_applying && __instance.held != null && __instance.sold && items != null
                    && _fEsPoste != null && (bool)_fEsPoste.GetValue(__instance)!)
                {
                    __state.RemoteHolder = items.IsRemoteHeld(__instance);
                    __state.TrackHeight = __state.RemoteHolder || items.LocalHeldItem == __instance;
                    __state.PreviousHeight = __instance.amount;
                }
                if (_fLampara == null) return;
                // An empty holder leaves AttachedLamp null, so the postfix sends no detach.
                if (_fLampara.GetValue(__instance) is not ShipItem lamp) { __state.AttachedLamp = null; return; }
                if (ShouldDetachRemoteHeld(items, lamp))
                {
                    try { _mLamSujetar?.Invoke(null, new object[] { lamp, false }); } catch { }
                    _fLampara.SetValue(__instance, null);
                }
                else __state.AttachedLamp = lamp;
            }
            catch { }
        }

        /// <summary>
        /// Post whose height was sent most recently, used to throttle repeated sends for the same
        /// post.
        /// </summary>
        private static ShipItem? _lastHeightPost;
        // The window end (one amount changed in the last 0.1 s,
        // no further change already sent) holds the pending
        // instance until the next send fires.
        private static ShipItem? _pendingHeightPost;
        /// <summary>
        /// Height value from that last send; a pending post is sent only when its amount differs
        /// from this.
        /// </summary>
        private static float _lastSentHeight;
        /// <summary>
        /// Time.unscaledTime after which the same post may be sent again.
        /// </summary>
        private static float _nextHeightSendAt;
        private const float HeightSendInterval = 0.1f;
        /// <summary>
        /// For a post held by another player, a height change made locally is undone: amount goes
        /// back to PreviousHeight and AplicarAlto runs. Otherwise sends are throttled per post.
        /// Example: a change at t=10.00 is sent and the next send is allowed at 10.10. A change at
        /// 10.05 only marks the post pending. If the next frame at 10.06 brings no change and
        /// amount still differs from the value sent, it is sent right away, so the final height
        /// goes out on the first frame without movement.
        /// </summary>
        private static void PostLamparaLateUpdate(ShipItem __instance, LamparaUpdate __state)
        {
            try
            {
                if (_applying || !Active || __instance == null) return;
                if (__state.TrackHeight)
                {
                    if (!__state.PreviousHeight.Equals(__instance.amount))
                    {
                        if (__state.RemoteHolder)
                        {
                            __instance.amount = __state.PreviousHeight;
                            _mAplicarAlto?.Invoke(__instance, null);
                        }
                        else if (!ReferenceEquals(_lastHeightPost, __instance)
                            || Time.unscaledTime >= _nextHeightSendAt)
                        {
                            ItemSync.Instance?.NotifyItemStateChanged(__instance, "lantern post height");
                            _lastHeightPost = __instance;
                            _lastSentHeight = __instance.amount;
                            _nextHeightSendAt = Time.unscaledTime + HeightSendInterval;
                            _pendingHeightPost = null;
                        }
                        else
                        {
                            _pendingHeightPost = __instance;
                        }
                    }
                    else if (!__state.RemoteHolder && ReferenceEquals(_pendingHeightPost, __instance)
                        && !__instance.amount.Equals(_lastSentHeight))
                    {
                        ItemSync.Instance?.NotifyItemStateChanged(__instance, "lantern post height");
                        _lastHeightPost = __instance;
                        _lastSentHeight = __instance.amount;
                        _nextHeightSendAt = Time.unscaledTime + HeightSendInterval;
                        _pendingHeightPost = null;
                    }
                }
                else if (ReferenceEquals(_pendingHeightPost, __instance))
                {
                    _pendingHeightPost = null;
                }
                // Detach is reported only when a lamp was attached before the update and the field
                // is empty afterwards.
                if (__state.AttachedLamp != null && _fLampara?.GetValue(__instance) == null)
                    SendDetach(IdOf(__instance), IdOf(__state.AttachedLamp), 0);
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] PostLamparaLateUpdate: " + e.Message); }
        }

        /// <summary>
        /// Skips an unknown holder. An item id of 0 still goes out, and ApplyDetach treats 0 as
        /// whatever currently sits in the slot.
        /// </summary>
        private static void SendDetach(int holderId, int itemId, sbyte slot)
        {
            if (holderId == 0) return;
            Net!.SendMod(new KeepsakeStateMsg
            {
                Kind = KeepsakeKind.RackDetach,
                HolderInstanceId = holderId,
                ItemInstanceId = itemId,
                Slot = slot
            }, ModFeatures.SailorsKeepsakes, LiteNetLib.DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Uses the compiled delegate when it exists, otherwise a reflection read.
        /// </summary>
        private static bool ReadEsTesoro(ShipItem item)
        {
            if (_getEsTesoro == null) return (bool)_fEsTesoro!.GetValue(item)!;
            return _getEsTesoro(item);
        }

        /// <summary>
        /// Records esTesoro before the update in every co-op session, not just when Active, so the
        /// postfix can spot a true-to-false transition.
        /// </summary>
        private static void PreAdornoLateUpdate(ShipItem __instance, out bool __state)
        {
            __state = false;
            try
            {
                if (!(CoopBehaviour.Instance?.PlayingCoop ?? false) || __instance == null) return;
                __state = ReadEsTesoro(__instance);
            }
            catch { __state = false; }
        }

        /// <summary>
        /// Acts only when esTesoro was true before the update and is false after it. A client
        /// always reports the item to ItemSync as client-authored; the TreasureTaken message is
        /// sent only when Active.
        /// </summary>
        private static void PostAdornoLateUpdate(ShipItem __instance, bool __state)
        {
            try
            {
                if (!__state || __instance == null || _applying) return;
                if (ReadEsTesoro(__instance)) return;
                if (Client) ItemSync.Instance?.NotifyClientAuthored(__instance);
                if (Active) SendTreasureTaken(__instance);
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] PostAdornoLateUpdate: " + e.Message); }
        }

        /// <summary>
        /// True when another player holds the item and no network attach was noted for it within
        /// RemoteHeldGrace seconds. Example: after an attach message at Time.time 20, the item
        /// stays on its holder at 21 and is removed at 21.6. An entry is removed once it expires or
        /// once the item is no longer remotely held.
        /// </summary>
        private static bool ShouldDetachRemoteHeld(ItemSync? items, ShipItem? item)
        {
            if (items == null || item == null) return false;
            if (!items.IsRemoteHeld(item)) { _netAttached.Remove(item); return false; }
            if (_netAttached.TryGetValue(item, out float t))
            {
                if (Time.time - t <= RemoteHeldGrace) return false;
                _netAttached.Remove(item);
            }
            return true;
        }
        /// <summary>
        /// Time.time of the last attach received from the network, per item.
        /// </summary>
        private static readonly Dictionary<ShipItem, float> _netAttached = new Dictionary<ShipItem, float>();
        private const float RemoteHeldGrace = 1.5f;

        /// <summary>
        /// Stamps the item with the current time. When more than 64 entries exist, it first prunes
        /// destroyed items, using Unity's null comparison, and entries older than the grace period.
        /// </summary>
        private static void NoteNetAttach(ShipItem? item)
        {
            if (item == null) return;
            if (_netAttached.Count > 64)
            {
                var stale = new List<ShipItem>();
                foreach (var kv in _netAttached)
                    if (kv.Key == null || Time.time - kv.Value > RemoteHeldGrace) stale.Add(kv.Key!);
                foreach (var s in stale) _netAttached.Remove(s);
            }
            _netAttached[item] = Time.time;
        }

        /// <summary>
        /// Identifies the ornament by prefabIndex, carried in ItemInstanceId, together with its
        /// real-space position, because receivers match treasures by kind and place rather than by
        /// instance id.
        /// </summary>
        private static void SendTreasureTaken(ShipItem item)
        {
            var sp = item.GetComponent<SaveablePrefab>();
            if (sp == null || !CoordSpace.Ready) return;
            Vector3 p = CoordSpace.LocalToReal(item.transform.position);
            Net!.SendMod(new KeepsakeStateMsg
            {
                Kind = KeepsakeKind.TreasureTaken,
                ItemInstanceId = sp.prefabIndex,
                X = p.x, Y = p.y, Z = p.z
            }, ModFeatures.SailorsKeepsakes, LiteNetLib.DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Match radius in world units around the position sent by TreasureTaken.
        /// </summary>
        private const float TreasureRadius = 8f;

        /// <summary>
        /// Scans every loaded object of the ornament type and removes each one that still has
        /// esTesoro set, has the same prefabIndex and lies within TreasureRadius of the sent
        /// position; every match is removed, not just the first. esTesoro is cleared before the
        /// static alCoger delegate runs and the object is destroyed.
        /// </summary>
        private static void ApplyTreasureTaken(KeepsakeStateMsg msg)
        {
            if (_adornoType == null || _fEsTesoro == null || !CoordSpace.Ready) return;
            Vector3 target = new Vector3(msg.X, msg.Y, msg.Z);
            foreach (var o in UnityEngine.Object.FindObjectsOfType(_adornoType))
            {
                if (o is not ShipItem it) continue;
                if (!(bool)_fEsTesoro.GetValue(it)!) continue;
                var sp = it.GetComponent<SaveablePrefab>();
                if (sp == null || sp.prefabIndex != msg.ItemInstanceId) continue;
                if (Vector3.Distance(CoordSpace.LocalToReal(it.transform.position), target) > TreasureRadius) continue;
                _fEsTesoro.SetValue(it, false);
                // alCoger is read as a static field. DynamicInvoke wraps thrown exceptions, which
                // is why the log prefers InnerException.
                try { (_fAlCoger?.GetValue(null) as Delegate)?.DynamicInvoke(it); }
                catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] Treasure found mark: " + (e.InnerException ?? e).Message); }
                UnityEngine.Object.Destroy(it.gameObject);
            }
        }

        /// <summary>
        /// Sends the Encendido value after the toggle rather than a bare toggle, so
        /// ApplyHolderState toggles the receiver only when its state differs.
        /// </summary>
        private static void PostIncensoAlternar(ShipItem __instance)
        {
            try
            {
                if (_applying || !Active || __instance == null || _pIncensoEncendido == null) return;
                int id = IdOf(__instance);
                if (id == 0) return;
                bool encendido = (bool)_pIncensoEncendido.GetValue(__instance, null)!;
                Net!.SendMod(new KeepsakeStateMsg
                {
                    Kind = KeepsakeKind.IncenseToggle,
                    HolderInstanceId = id,
                    Flag = encendido
                }, ModFeatures.SailorsKeepsakes, LiteNetLib.DeliveryMethod.ReliableOrdered);
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] PostIncensoAlternar: " + e.Message); }
        }

        /// <summary>
        /// Client-side replacement for LlamarTormenta. It sends the camera's real-space position to
        /// the host, reports false as the result and skips the original. The host and the
        /// non-Active cases run the original; the client's outcome arrives later through OnRemote.
        /// </summary>
        private static bool PreLlamarTormenta(ref bool __result)
        {
            try
            {
                if (_applying || !Active || !Client) return true;
                var cam = Camera.main;
                if (cam == null || !CoordSpace.Ready) return true;
                Vector3 real = CoordSpace.LocalToReal(cam.transform.position);
                Net!.SendMod(new KeepsakeStateMsg
                {
                    Kind = KeepsakeKind.MjolnirStorm,
                    X = real.x, Y = real.y, Z = real.z
                }, ModFeatures.SailorsKeepsakes, LiteNetLib.DeliveryMethod.ReliableOrdered);
                __result = false;
                return false;
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] PreLlamarTormenta: " + e.Message); return true; }
        }

        /// <summary>
        /// Reads a static ConfigEntry&lt;float&gt; field, and returns fallback when the field is
        /// missing, holds another type or the read throws.
        /// </summary>
        private static float ConfigFloat(FieldInfo? field, float fallback)
        {
            try { if (field?.GetValue(null) is ConfigEntry<float> c) return c.Value; }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Host-side storm placement. After rejecting NaN or infinite input, it picks the
        /// WanderingStorm nearest the target by horizontal distance, places it on the side opposite
        /// the wind vector and activates it. Example: wind (0,0,5) gives dir (0,0,1); with radius
        /// 300 and distancia 50 the storm lands 350 units along -z from the target, at its own
        /// height.
        /// </summary>
        private static bool SummonStormAt(Vector3 realPos)
        {
            if (!CoordSpace.Ready) return false;
            if (float.IsNaN(realPos.x) || float.IsNaN(realPos.y) || float.IsNaN(realPos.z)
                || float.IsInfinity(realPos.x) || float.IsInfinity(realPos.y) || float.IsInfinity(realPos.z)) return false;
            Vector3 local = CoordSpace.RealToLocal(realPos);
            WanderingStorm? best = null;
            float bestDist = float.MaxValue;
            foreach (var ws in UnityEngine.Object.FindObjectsOfType<WanderingStorm>())
            {
                if (ws == null) continue;
                Vector3 d = ws.transform.position - local;
                d.y = 0f;
                if (d.magnitude < bestDist) { bestDist = d.magnitude; best = ws; }
            }
            if (best == null) return false;
            Vector3 wind = Wind.currentWind;
            wind.y = 0f;
            // When the horizontal wind speed is 0.1 or less, Vector3.forward is used, so placement
            // never depends on a near-zero vector.
            Vector3 dir = wind.sqrMagnitude > 0.01f ? wind.normalized : Vector3.forward;
            Vector3 pos = local - dir * (best.GetRadius() + Mathf.Max(0f, ConfigFloat(_fMjDistancia, 0f)));
            pos.y = best.transform.position.y;
            best.transform.position = pos;
            best.active = true;
            return true;
        }

        /// <summary>
        /// On success, sets the static proximoUso to Time.time plus espera times 60. For example,
        /// espera 5 gives now + 300.
        /// </summary>
        private static void OnMjolnirResult(bool success)
        {
            if (!success) return;
            try
            {
                if (_fMjProximoUso != null)
                    _fMjProximoUso.SetValue(null, Time.time + ConfigFloat(_fMjEspera, 0f) * 60f);
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] OnMjolnirResult: " + e.Message); }
        }

        /// <summary>
        /// Entry point for received KeepsakeStateMsg. All apply work runs inside try/finally with
        /// _applying set, so the patched methods it triggers do not send again. Mjolnir messages
        /// return before the generic relay at the end, as do holder messages whose holder is not
        /// found, and a thrown exception skips the relay too.
        /// </summary>
        public static void OnRemote(KeepsakeStateMsg msg, LiteNetLib.NetPeer? fromPeer)
        {
            if (!Active || msg == null) return;
            try
            {
                var items = ItemSync.Instance;
                _applying = true;
                try
                {
                    if (msg.Kind == KeepsakeKind.MjolnirStorm)
                    {
                        // The host places the storm, then replies to the requester with Flag = ok
                        // and HolderInstanceId = 1, which clients read as the answer to their own
                        // request. On success it also sends Flag = true through SendMod with the
                        // requester passed as the last argument, and plays the effect locally.
                        if (Host)
                        {
                            bool ok = false;
                            var target = new Vector3(msg.X, msg.Y, msg.Z);
                            try { ok = SummonStormAt(target); }
                            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] Mjolnir storm: " + e.Message); }
                            fromPeer?.Send(new KeepsakeStateMsg
                            {
                                Kind = KeepsakeKind.MjolnirStorm,
                                Flag = ok,
                                HolderInstanceId = 1,
                                X = msg.X, Y = msg.Y, Z = msg.Z
                            }, LiteNetLib.DeliveryMethod.ReliableOrdered);
                            if (ok)
                            {
                                Net!.SendMod(new KeepsakeStateMsg
                                {
                                    Kind = KeepsakeKind.MjolnirStorm,
                                    Flag = true,
                                    X = msg.X, Y = msg.Y, Z = msg.Z
                                }, ModFeatures.SailorsKeepsakes, LiteNetLib.DeliveryMethod.ReliableOrdered, fromPeer);
                                PlayStormFx(target);
                            }
                        }
                        else
                        {
                            // Only the reply to this client's own request starts the cooldown; any
                            // message with Flag set plays the effect.
                            if (msg.HolderInstanceId == 1) OnMjolnirResult(msg.Flag);
                            if (msg.Flag) PlayStormFx(new Vector3(msg.X, msg.Y, msg.Z));
                        }
                        return;
                    }
                    if (msg.Kind == KeepsakeKind.TreasureTaken) { ApplyTreasureTaken(msg); }
                    else
                    {
                        var holder = items?.FindByInstanceId(msg.HolderInstanceId);
                        // Unknown holder: returns before the host relay as well.
                        if (holder == null) return;
                        ApplyHolderState(msg, holder, items!);
                    }
                }
                finally { _applying = false; }
                if (Host) Net!.SendMod(msg, ModFeatures.SailorsKeepsakes, LiteNetLib.DeliveryMethod.ReliableOrdered, fromPeer);
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] OnRemote: " + e.Message); }
        }

        /// <summary>
        /// Incense is toggled only when its current state differs from msg.Flag, so duplicate
        /// messages have no effect. For attaches, the item is stamped before it is attached, so for
        /// RemoteHeldGrace seconds ShouldDetachRemoteHeld leaves it on the holder even if ItemSync
        /// still reports it held elsewhere.
        /// </summary>
        private static void ApplyHolderState(KeepsakeStateMsg msg, ShipItem holder, ItemSync items)
        {
            if (msg.Kind == KeepsakeKind.IncenseToggle)
            {
                if (_incensoType != null && _incensoType.IsInstanceOfType(holder) && _pIncensoEncendido != null && _mIncensoAlternar != null
                    && (bool)_pIncensoEncendido.GetValue(holder, null)! != msg.Flag)
                {
                    _mIncensoAlternar.Invoke(holder, null);
                    return;
                }
            }
            if (msg.Kind == KeepsakeKind.RackAttach)
            {
                var item = items.FindByInstanceId(msg.ItemInstanceId);
                if (item != null) { NoteNetAttach(item); ApplyAttach(holder, item, msg.Slot); }
                return;
            }
            if (msg.Kind == KeepsakeKind.RackDetach)
            {
                ApplyDetach(holder, msg.ItemInstanceId, msg.Slot);
                return;
            }
        }

        /// <summary>
        /// Maximum distance from the camera, in world units, at which received storm effects are
        /// played.
        /// </summary>
        private const float StormFxRange = 1500f;

        /// <summary>
        /// Plays nothing when the camera is farther than StormFxRange from the position. Otherwise
        /// it calls Rayo on the storm nearest in full 3D distance (unlike the horizontal distance
        /// used in SummonStormAt), or Trueno with a null argument when there is no storm or Rayo
        /// did not resolve.
        /// </summary>
        private static void PlayStormFx(Vector3 realPos)
        {
            try
            {
                if (!CoordSpace.Ready) return;
                Vector3 local = CoordSpace.RealToLocal(realPos);
                var cam = Camera.main;
                if (cam == null || Vector3.Distance(cam.transform.position, local) > StormFxRange) return;
                WanderingStorm? best = null;
                float bestDist = float.MaxValue;
                foreach (var ws in UnityEngine.Object.FindObjectsOfType<WanderingStorm>())
                {
                    if (ws == null) continue;
                    float dist = Vector3.Distance(ws.transform.position, local);
                    if (dist < bestDist) { bestDist = dist; best = ws; }
                }
                if (best != null && _mRayo != null) _mRayo.Invoke(null, new object[] { best, local });
                else _mTrueno?.Invoke(null, new object?[] { null });
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] Storm effect: " + (e.InnerException ?? e).Message); }
        }

        /// <summary>
        /// After a successful local call on the host, sends Flag = true at the camera position so
        /// clients play the effect. HolderInstanceId is not set to 1, so clients apply no cooldown.
        /// </summary>
        private static void PostLlamarTormenta(bool __result)
        {
            try
            {
                if (_applying || !__result || !Host || !Active || !CoordSpace.Ready) return;
                var cam = Camera.main;
                if (cam == null) return;
                Vector3 real = CoordSpace.LocalToReal(cam.transform.position);
                Net!.SendMod(new KeepsakeStateMsg
                {
                    Kind = KeepsakeKind.MjolnirStorm,
                    Flag = true,
                    X = real.x, Y = real.y, Z = real.z
                }, ModFeatures.SailorsKeepsakes, LiteNetLib.DeliveryMethod.ReliableOrdered);
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] PostLlamarTormenta: " + e.Message); }
        }

        /// <summary>
        /// Writes the holder's fields directly instead of calling its attach methods, and stamps
        /// desde or desdeS with Time.time. A rack slot outside the puestas array is ignored; for a
        /// lantern holder, asa comes from the static Asa(item).
        /// </summary>
        private static void ApplyAttach(ShipItem holder, ShipItem item, sbyte slot)
        {
            if (_espaderoType != null && _espaderoType.IsInstanceOfType(holder))
            {
                var slots = _fPuestas?.GetValue(holder) as ShipItem[];
                var tiempos = _fDesdeEsp?.GetValue(holder) as float[];
                if (slots != null && slot >= 0 && slot < slots.Length)
                {
                    slots[slot] = item;
                    if (tiempos != null && slot < tiempos.Length) tiempos[slot] = Time.time;
                }
            }
            else if (_soporteType != null && _soporteType.IsInstanceOfType(holder))
            {
                _fPuesto?.SetValue(holder, item);
                _fDesdeSop?.SetValue(holder, Time.time);
            }
            else if (_soporteLamparaType != null && _soporteLamparaType.IsInstanceOfType(holder))
            {
                _fLampara?.SetValue(holder, item);
                if (_fAsa != null && _mAsa != null) _fAsa.SetValue(holder, _mAsa.Invoke(null, new object[] { item }));
                _fDesdeLam?.SetValue(holder, Time.time);
            }
        }

        /// <summary>
        /// Detaches only when the slot still holds the named item, or when itemId is 0, so a late
        /// detach for an item that has since been replaced is ignored. Sujetar or Fijar runs with
        /// false before the field is cleared, and the field is cleared even if that call throws.
        /// </summary>
        private static void ApplyDetach(ShipItem holder, int itemId, sbyte slot)
        {
            if (_espaderoType != null && _espaderoType.IsInstanceOfType(holder))
            {
                var slots = _fPuestas?.GetValue(holder) as ShipItem[];
                if (slots != null && slot >= 0 && slot < slots.Length && slots[slot] != null
                    && (itemId == 0 || IdOf(slots[slot]) == itemId))
                {
                    try { _mEspSujetar?.Invoke(null, new object[] { slots[slot], false }); } catch { }
                    slots[slot] = null;
                }
            }
            else if (_soporteType != null && _soporteType.IsInstanceOfType(holder))
            {
                var item = _fPuesto?.GetValue(holder) as ShipItem;
                if (item != null && (itemId == 0 || IdOf(item) == itemId))
                {
                    try { _mSopFijar?.Invoke(null, new object[] { item, false }); } catch { }
                    _fPuesto?.SetValue(holder, null);
                }
            }
            else if (_soporteLamparaType != null && _soporteLamparaType.IsInstanceOfType(holder))
            {
                var lamp = _fLampara?.GetValue(holder) as ShipItem;
                if (lamp != null && (itemId == 0 || IdOf(lamp) == itemId))
                {
                    try { _mLamSujetar?.Invoke(null, new object[] { lamp, false }); } catch { }
                    _fLampara?.SetValue(holder, null);
                }
            }
        }

        public static void ResyncTo(LiteNetLib.NetPeer peer)
        {
            if (!Host || !SyncEnabled || peer == null) return;
            if ((Net!.FeaturesOf(peer) & ModFeatures.SailorsKeepsakes) == 0) return;
            try
            {
                if (_fTodos != null && _fPuestas != null && _fTodos.GetValue(null) is System.Collections.IEnumerable espaderos)
                    foreach (var o in espaderos)
                    {
                        if (o is not ShipItem h) continue;
                        int hid = IdOf(h); if (hid == 0) continue;
                        if (_fPuestas.GetValue(h) is not ShipItem[] slots) continue;
                        for (int i = 0; i < slots.Length; i++)
                        {
                            // IdOf(null) is 0, so empty slots are skipped.
                            int iid = IdOf(slots[i]); if (iid == 0) continue;
                            peer.Send(new KeepsakeStateMsg
                            {
                                Kind = KeepsakeKind.RackAttach,
                                HolderInstanceId = hid, ItemInstanceId = iid, Slot = (sbyte)i
                            }, LiteNetLib.DeliveryMethod.ReliableOrdered);
                        }
                    }

                if (_fSoportes != null && _fPuesto != null && _fSoportes.GetValue(null) is System.Collections.IEnumerable soportes)
                    foreach (var o in soportes)
                    {
                        if (o is not ShipItem h) continue;
                        int hid = IdOf(h); int iid = IdOf(_fPuesto.GetValue(h) as ShipItem);
                        if (hid == 0 || iid == 0) continue;
                        peer.Send(new KeepsakeStateMsg
                        {
                            Kind = KeepsakeKind.RackAttach,
                            HolderInstanceId = hid, ItemInstanceId = iid, Slot = 0
                        }, LiteNetLib.DeliveryMethod.ReliableOrdered);
                    }

                if (_soporteLamparaType != null && _fLampara != null)
                    foreach (var o in UnityEngine.Object.FindObjectsOfType(_soporteLamparaType))
                    {
                        if (o is not ShipItem h) continue;
                        int hid = IdOf(h); int iid = IdOf(_fLampara.GetValue(h) as ShipItem);
                        if (hid == 0 || iid == 0) continue;
                        peer.Send(new KeepsakeStateMsg
                        {
                            Kind = KeepsakeKind.RackAttach,
                            HolderInstanceId = hid, ItemInstanceId = iid, Slot = 0
                        }, LiteNetLib.DeliveryMethod.ReliableOrdered);
                    }

                if (_incensoType != null && _pIncensoEncendido != null)
                    foreach (var o in UnityEngine.Object.FindObjectsOfType(_incensoType))
                    {
                        if (o is not ShipItem h) continue;
                        int hid = IdOf(h); if (hid == 0) continue;
                        // Only lit incense is sent; unlit incense produces no message.
                        if ((bool)_pIncensoEncendido.GetValue(h, null)!)
                            peer.Send(new KeepsakeStateMsg
                            {
                                Kind = KeepsakeKind.IncenseToggle,
                                HolderInstanceId = hid, Flag = true
                            }, LiteNetLib.DeliveryMethod.ReliableOrdered);
                    }
            }
            catch (Exception e) { Plugin.Logger.LogWarning("[SailorsKeepsakesCompat] ResyncTo: " + e.Message); }
        }

        /// <summary>
        /// Passed by Harmony from the rack prefix to its finalizer. Count is the slots length at
        /// snapshot time and also bounds how much of Buffer gets cleared on return.
        /// </summary>
        private struct EspSnapshot
        {
            public ShipItem[]? Buffer;
            public int Count;
        }

        /// <summary>
        /// Passed from the lantern prefix to its postfix: the lamp attached before the update, the
        /// pre-update height, and whether the height is tracked and held by another player.
        /// </summary>
        private struct LamparaUpdate
        {
            public ShipItem? AttachedLamp;
            public float PreviousHeight;
            public bool TrackHeight;
            public bool RemoteHolder;
        }
    }
}
