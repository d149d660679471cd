/*
 * Keeps another plugin's clotheslines consistent between host and guests through reflection. On a
 * guest, each outgoing native message is caught after Send and forwarded to the host as a request.
 * The host replays it through the plugin's Remote methods under a RemoteApply context, then
 * re-captures the whole line table. Host Tick captures at most every quarter second and broadcasts
 * only when the serialized bytes differ from the last broadcast. Guests rebuild the table and hand
 * it to ReplaceAll. Player ties and hangs on a guest are blocked until the items involved are
 * shared with the host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    // Guests request Clothesline's own native operations;
    // the host applies those operations locally and broadcasts its complete line table.
    internal static class ClotheslineCompat
    {
        internal const string Guid = "com.dizzy.sailwind.clothesline";
        /// <summary>
        /// Cleared at the start of Install and set only after every lookup and patch succeeds; any
        /// missing member throws and leaves it false.
        /// </summary>
        internal static bool Ready { get; private set; }
        private static CoopNet Net { get { return CoopBehaviour.Instance?.Net; } }
        private static bool Active { get { return Ready && CoopBehaviour.Instance?.PlayingCoop == true; } }
        private static bool Host { get { return Net?.Role == Role.Host; } }
        private static bool Guest { get { return Net?.Role == Role.Client && Net.State == LinkState.Connected; } }

        private static Type _lineType, _hungType, _lineListType;
        private static FieldInfo _all, _hookA, _hookB, _items, _item, _along, _side;
        private static FieldInfo _sendKind, _sendA, _sendB, _sendItem, _sendAlong, _sendSide;
        private static MethodInfo _findLine, _tie, _untie, _hang, _unhang, _spread, _replaceAll;
        /// <summary>
        /// Serialized bytes of the last broadcast state, used to skip unchanged broadcasts.
        /// </summary>
        private static byte[] _lastState;
        /// <summary>
        /// unscaledTime before which Tick will not capture; setting it to 0 makes the next host
        /// Tick capture immediately.
        /// </summary>
        private static float _nextCapture;
        /// <summary>
        /// Throttles repeated error reports; Reset replaces it with a fresh one.
        /// </summary>
        private static CoopLog.Repeat _faults;

        internal static void Install(Harmony harmony)
        {
            Ready = false;
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out info) || info?.Instance == null) return;
            Assembly asm = info.Instance.GetType().Assembly;
            Type lines = asm.GetType("Dizzy.Clothesline.Lines", true);
            Type store = asm.GetType("Dizzy.Clothesline.LineStore", true);
            Type link = asm.GetType("Dizzy.Clothesline.CoopLink", true);
            Type message = asm.GetType("Dizzy.Clothesline.CoopLink+Message", true);
            _lineType = asm.GetType("Dizzy.Clothesline.LineRecord", true);
            _hungType = asm.GetType("Dizzy.Clothesline.HungRecord", true);
            // The concrete List of LineRecord type is needed both to find ReplaceAll by its exact
            // parameter type and to build a matching list in OnState.
            _lineListType = typeof(List<>).MakeGenericType(_lineType);
            _all = Field(store, "All");
            _hookA = Field(_lineType, "HookA"); _hookB = Field(_lineType, "HookB"); _items = Field(_lineType, "Items");
            _item = Field(_hungType, "ItemId"); _along = Field(_hungType, "S"); _side = Field(_hungType, "Side");
            _sendKind = Field(message, "Kind"); _sendA = Field(message, "HookA"); _sendB = Field(message, "HookB");
            _sendItem = Field(message, "Item"); _sendAlong = Field(message, "S"); _sendSide = Field(message, "Side");
            _findLine = Method(store, "Find", typeof(int), typeof(int));
            _tie = Method(lines, "RemoteTie", typeof(int), typeof(int));
            _untie = Method(lines, "RemoteUntie", typeof(int), typeof(int));
            _spread = Method(lines, "RemoteSpread", typeof(int), typeof(int));
            _hang = Method(lines, "RemoteHang", typeof(int), typeof(int), typeof(int), typeof(float), typeof(int));
            _unhang = Method(lines, "RemoteUnhang", typeof(int));
            _replaceAll = Method(lines, "ReplaceAll", _lineListType);
            MethodInfo send = Method(link, "Send", message);
            MethodInfo tieMethod = Method(lines, "FinishLine", typeof(ShipItem), typeof(ShipItem));
            MethodInfo hangMethod = Method(lines, "HangByPlayer",
                asm.GetType("Dizzy.Clothesline.ClotheslineLine", true), typeof(PickupableItem), typeof(Vector3));
            MethodInfo applying = AccessTools.PropertyGetter(link, "Applying") ??
                throw new MissingMethodException(link.FullName, "get_Applying");
            harmony.Patch(tieMethod, prefix: Callback("BeforeTieByPlayer"));
            harmony.Patch(hangMethod, prefix: Callback("BeforeHangByPlayer"));
            harmony.Patch(send, postfix: Callback("AfterNativeSend"));
            harmony.Patch(applying, postfix: Callback("AfterApplying"));
            Ready = true;
        }

        private static HarmonyMethod Callback(string name)
        {
            return new HarmonyMethod(typeof(ClotheslineCompat), name);
        }

        private static FieldInfo Field(Type type, string name)
        {
            // AccessTools.Field also finds non-public and static fields, so the plugin's members
            // need not be public.
            return AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);
        }

        private static MethodInfo Method(Type type, string name, params Type[] args)
        {
            // Only static methods whose parameter types match exactly are found; a signature
            // change throws during Install.
            return type.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, args, null) ??
                throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// On a connected guest, every read of the plugin's Applying property reports true.
        /// </summary>
        private static void AfterApplying(ref bool __result) { if (Ready && Guest) __result = true; }

        private static bool BeforeTieByPlayer(ShipItem __0, ShipItem __1)
        {
            if (!Ready || !Guest) return true;
            // Both tied items must already be remote-simulation items; otherwise the native tie is
            // skipped and the player sees a notice.
            return PatchGuard.Prefix(() => RequireShared(__0) && RequireShared(__1), Warn);
        }

        private static bool BeforeHangByPlayer(PickupableItem __1)
        {
            if (!Ready || !Guest) return true;
            // The hung object is argument index 1. A pickup that is not a ShipItem becomes null
            // here.
            return PatchGuard.Prefix(() => RequireShared(__1 as ShipItem), Warn);
        }

        private static bool RequireShared(ShipItem item)
        {
            if (ItemSync.Instance?.IsRemoteSimulationItem(item) == true) return true;
            CoopBehaviour.Notice("Wait until the clothesline items are shared with the host.");
            return false;
        }

        private static void AfterNativeSend(object __0)
        {
            // Native sends made while interactions are suppressed are not forwarded.
            if (!Active || InteractionContext.Suppressed) return;
            try
            {
                // On the host, a native send is not forwarded; it only makes the next Tick capture
                // and compare right away.
                if (Host) { _nextCapture = 0; return; }
                if (!Guest || (Net.HostModFeatures & ModFeatures.Clothesline) == 0) return;
                ClotheslineRequestMsg request = new ClotheslineRequestMsg
                {
                    Action = (ClotheslineAction)Convert.ToByte(_sendKind.GetValue(__0)),
                    HookA = (int)_sendA.GetValue(__0),
                    HookB = (int)_sendB.GetValue(__0),
                    Item = (int)_sendItem.GetValue(__0),
                    Along = (float)_sendAlong.GetValue(__0),
                    Side = (int)_sendSide.GetValue(__0)
                };
                // For a hang, the item is prepared on the guest before the request leaves.
                if (request.Action == ClotheslineAction.Hang)
                    ItemSync.Instance?.PrepareGuestClotheslineHang(request.Item);
                Net.SendMod(request, ModFeatures.Clothesline, DeliveryMethod.ReliableOrdered);
            }
            catch (Exception ex) { Warn(ex); }
        }

        internal static void OnRequest(ClotheslineRequestMsg request, NetPeer peer)
        {
            // The host ignores the request unless the sending peer advertised the Clothesline
            // feature.
            if (!Active || !Host || (Net.FeaturesOf(peer) & ModFeatures.Clothesline) == 0) return;
            uint guest = Net.PlayerNetIdForPeer(peer);
            // A player id of 0 means the peer has no player yet, so the request is dropped.
            if (guest == 0) return;
            try
            {
                ItemSync items = ItemSync.Instance;
                // All replays run inside a RemoteApply context, which is disposed even if an
                // invocation throws.
                using (InteractionContext.Begin(InteractionSource.RemoteApply))
                {
                    object[] args = { request.HookA, request.HookB };
                    switch (request.Action)
                    {
                        case ClotheslineAction.Tie:
                            // A tie is skipped when either hook id is tombstoned.
                            if (items?.IsTombstoned(request.HookA) != true && items?.IsTombstoned(request.HookB) != true)
                                _tie.Invoke(null, args);
                            break;
                        case ClotheslineAction.Untie: _untie.Invoke(null, args); break;
                        case ClotheslineAction.Spread: _spread.Invoke(null, args); break;
                        case ClotheslineAction.Unhang: _unhang.Invoke(null, new object[] { request.Item }); break;
                        case ClotheslineAction.Hang:
                            // A hang needs an existing line between HookA and HookB and an item
                            // that is not tombstoned.
                            if (_findLine.Invoke(null, args) != null && items?.IsTombstoned(request.Item) != true)
                            {
                                _hang.Invoke(null, new object[] { request.HookA, request.HookB, request.Item, request.Along, request.Side });
                                items?.CompleteHostClotheslineHang(request.Item);
                            }
                            else
                            {
                                // The line or item was destroyed before this packet arrived.
                                items?.RejectHostClotheslineHang(request.Item, guest);
                                // On rejection, only the requesting peer receives the full table
                                // immediately, separate from the throttled broadcast.
                                peer.Send(Capture(), DeliveryMethod.ReliableOrdered);
                            }
                            break;
                    }
                }
                // Makes the next Tick capture at once, so the replayed change is broadcast without
                // waiting for the quarter-second throttle.
                _nextCapture = 0;
            }
            catch (Exception ex) { Warn(ex); }
        }

        internal static void Tick()
        {
            if (!Active || !Host || Time.unscaledTime < _nextCapture) return;
            // A 0.25 s interval allows at most four captures per second; unscaledTime keeps this
            // running when the game's time scale changes.
            _nextCapture = Time.unscaledTime + .25f;
            try
            {
                ClotheslineStateMsg state = Capture();
                byte[] data = Protocol.Write(state).CopyData();
                // Identical bytes mean no change, so nothing is sent. ResyncTo and rejection
                // replies send without touching _lastState.
                if (_lastState != null && ModCatalog.Equal(_lastState, data)) return;
                _lastState = data;
                Net.SendMod(state, ModFeatures.Clothesline, DeliveryMethod.ReliableOrdered);
            }
            catch (Exception ex) { Warn(ex); }
        }

        internal static void ResyncTo(NetPeer peer)
        {
            if (!Active || !Host || (Net.FeaturesOf(peer) & ModFeatures.Clothesline) == 0) return;
            // Sends the full current table to one peer without comparing it with _lastState.
            try { peer.Send(Capture(), DeliveryMethod.ReliableOrdered); }
            catch (Exception ex) { Warn(ex); }
        }

        internal static void Reset()
        {
            // Clearing _lastState makes the next capture broadcast even if it matches the previous
            // session's table.
            _lastState = null;
            _nextCapture = 0;
            _faults = new CoopLog.Repeat();
        }

        private static ClotheslineStateMsg Capture()
        {
            // The direct casts throw if the store or an Items list is null; every caller catches
            // and reports through Warn.
            IList all = (IList)_all.GetValue(null);
            ClotheslineStateMsg state = new ClotheslineStateMsg { Lines = new ClotheslineStateMsg.Line[all.Count] };
            for (int i = 0; i < all.Count; i++)
            {
                object line = all[i];
                IList hung = (IList)_items.GetValue(line);
                ClotheslineStateMsg.Line entry = new ClotheslineStateMsg.Line
                {
                    HookA = (int)_hookA.GetValue(line),
                    HookB = (int)_hookB.GetValue(line),
                    Items = new ClotheslineStateMsg.Hung[hung.Count]
                };
                for (int j = 0; j < hung.Count; j++)
                {
                    object item = hung[j];
                    entry.Items[j] = new ClotheslineStateMsg.Hung
                    {
                        Item = (int)_item.GetValue(item),
                        Along = (float)_along.GetValue(item),
                        Side = (int)_side.GetValue(item)
                    };
                }
                state.Lines[i] = entry;
            }
            return state;
        }

        internal static void OnState(ClotheslineStateMsg state)
        {
            if (!Ready || !Guest || (Net.HostModFeatures & ModFeatures.Clothesline) == 0) return;
            try
            {
                // A detached list is filled first and then handed whole to ReplaceAll, so a
                // failure while building leaves the plugin's table untouched.
                IList lines = (IList)Activator.CreateInstance(_lineListType);
                foreach (ClotheslineStateMsg.Line entry in state.Lines)
                {
                    object line = Activator.CreateInstance(_lineType, true);
                    _hookA.SetValue(line, entry.HookA);
                    _hookB.SetValue(line, entry.HookB);
                    // Items is read from the new record rather than assigned, so the record's
                    // constructor must already create the list.
                    IList hung = (IList)_items.GetValue(line);
                    foreach (ClotheslineStateMsg.Hung item in entry.Items)
                    {
                        object record = Activator.CreateInstance(_hungType, true);
                        _item.SetValue(record, item.Item);
                        _along.SetValue(record, item.Along);
                        _side.SetValue(record, item.Side);
                        hung.Add(record);
                    }
                    lines.Add(line);
                }
                // ReplaceAll runs inside a RemoteApply context.
                using (InteractionContext.Begin(InteractionSource.RemoteApply)) _replaceAll.Invoke(null, new object[] { lines });
            }
            catch (Exception ex) { Warn(ex); }
        }

        private static void Warn(Exception error)
        {
            // Reflective Invoke wraps errors in TargetInvocationException, so the inner exception
            // is reported when present.
            Plugin.Logger.ReportError("[Dizzy.Clothesline] Sync failed", error.InnerException ?? error, ref _faults);
        }
    }
}
