using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LiteNetLib;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The missions. The host owns the boards and the mission journal: a guest's board shows the
    /// host's offers for its port (PostalBoardRequest, PostalBoard); a mission a guest accepts goes
    /// to the host (MissionAccept), which keeps it in its own journal as that guest's, as it does the
    /// guest's whole journal once the guest is ready (MissionJournal), and drops one the guest
    /// abandons (MissionAbandon) or takes away by leaving. A guest does not hand over a mission's good
    /// itself: it asks the host (MissionDeliver), which confirms a good of a mission of that guest
    /// bound for the port, once per good, and gives a request asked again the same answer
    /// (MissionDeliverResult); only then does the guest's game deliver it. A completed mission is
    /// reported to the host (MissionReward), which pays the reward into the shared purse once, when
    /// it is what the host's own copy of the mission pays; with personal wallets the guest's game
    /// has paid the guest, and the host only closes the mission.
    /// </summary>
    internal sealed class MissionSync
    {
        internal static MissionSync Instance { get; private set; }

        private static CoopLog.Repeat _faults;
        /// <summary>The office whose board is open (the game keeps it private); null if the game lacks it.</summary>
        private static readonly FieldInfo CurrentOffice = AccessTools.Field(typeof(MissionListUI), "currentPortDude");

        private readonly CoopNet _net;
        /// <summary>Host: what it keeps of each guest, by net id.</summary>
        private readonly Dictionary<uint, GuestMissions> _guests = new Dictionary<uint, GuestMissions>();
        /// <summary>Guest: the deliveries asked of the host and not answered yet, by request id.</summary>
        private readonly Dictionary<uint, Delivery> _asked = new Dictionary<uint, Delivery>();
        private uint _lastRequest;
        /// <summary>Guest: the board asked of the host last; an answer to an earlier one is stale.</summary>
        private uint _boardRequest;
        /// <summary>Guest: its journal went to the host in this session.</summary>
        private bool _journalSent;

        private sealed class GuestMissions
        {
            /// <summary>The guest's missions by its journal slot; each is also in the host's journal.</summary>
            public readonly Dictionary<int, Mission> Missions = new Dictionary<int, Mission>();
            /// <summary>The answers given to its delivery requests, by request id.</summary>
            public readonly Dictionary<uint, MissionDeliverResultMsg> Answers = new Dictionary<uint, MissionDeliverResultMsg>();
            /// <summary>The goods it delivered, by instance id.</summary>
            public readonly HashSet<int> Delivered = new HashSet<int>();
        }

        private struct Delivery
        {
            public ShipItem Item;
            public int Quantity;
        }

        internal MissionSync(CoopNet net)
        {
            _net = net;
            _net.OnRosterChanged += DropLeftGuests;
            Instance = this;
        }

        /// <summary>This game is a guest with its link to the host up.</summary>
        internal bool IsConnectedClient => _net.Role == Role.Client && _net.State == LinkState.Connected;

        /// <summary>Installs the hooks that carry a guest's accepts, abandons, deliveries, rewards and board visits to the host.</summary>
        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            hooks.Install(typeof(PlayerMissions), nameof(PlayerMissions.AcceptMission), new[] { typeof(Mission) },
                target => harmony.Patch(target, prefix: Hook(nameof(BeforeAccept)), postfix: Hook(nameof(AfterAccept))));
            hooks.Install(typeof(PlayerMissions), nameof(PlayerMissions.AbandonMission), new[] { typeof(int) },
                target => harmony.Patch(target, prefix: Hook(nameof(BeforeAbandon)), postfix: Hook(nameof(AfterAbandon))));
            hooks.Install(typeof(PlayerMissions), nameof(PlayerMissions.CompleteMission), new[] { typeof(Mission) },
                target => harmony.Patch(target, prefix: Hook(nameof(BeforeComplete)), postfix: Hook(nameof(AfterComplete))));
            hooks.Install(typeof(Good), nameof(Good.Deliver), Type.EmptyTypes,
                target => harmony.Patch(target, prefix: Hook(nameof(BeforeDeliver))));
            hooks.Install(typeof(MissionListUI), nameof(MissionListUI.ActivatePortMissionUI), new[] { typeof(PortDude) },
                target => harmony.Patch(target, postfix: Hook(nameof(AfterBoardOpened))));
            PatchHealth.Report("Missions", hooks);
        }

        private static HarmonyMethod Hook(string name) => new HarmonyMethod(typeof(MissionSync), name);

        private static void Report(Exception error) =>
            Plugin.Logger.ReportError("[Missions] A mission was not carried", error, ref _faults);

        /// <summary>A guest's own action, not one applied from the host.</summary>
        private static bool GuestActs => Instance != null && Instance.IsConnectedClient && !InteractionContext.Suppressed;

        private static void BeforeAccept(Mission mission, out bool __state) => __state = mission != null && mission.missionIndex < 0;

        private static void AfterAccept(Mission mission, bool __state)
        {
            if (!__state || !GuestActs || mission.missionIndex < 0) return;
            PatchGuard.Run(() =>
            {
                Instance._net.Broadcast(new MissionAcceptMsg { Mission = EntryOf(mission) }, DeliveryMethod.ReliableOrdered);
                // A board answer asked before the accept still offers the mission.
                Instance._boardRequest++;
                // The goods the game laid out for it are made in the host's world too.
                foreach (Good good in UnityEngine.Object.FindObjectsOfType<Good>())
                    if (good.GetAssignedMission() == mission) ItemSync.Instance?.ShareMade(good.GetComponent<ShipItem>());
            }, Report);
        }

        private static void BeforeAbandon(int index, out bool __state) =>
            __state = index >= 0 && index < PlayerMissions.missions.Length && PlayerMissions.missions[index] != null;

        private static void AfterAbandon(int index, bool __state)
        {
            if (!__state || !GuestActs) return;
            PatchGuard.Run(() => Instance._net.Broadcast(new MissionAbandonMsg { MissionIndex = (byte)index }, DeliveryMethod.ReliableOrdered), Report);
        }

        /// <summary>A guest's handover goes to the host instead; the game's own runs once the host confirms it.</summary>
        private static bool BeforeDeliver(Good __instance) => PatchGuard.Prefix(() =>
        {
            if (!GuestActs) return true;
            MissionListUI board = MissionListUI.instance;
            PortDude office = board != null ? CurrentOffice?.GetValue(board) as PortDude : null;
            Port port = office != null ? office.GetPort() : null;
            Instance.RequestDeliver(__instance.GetComponent<ShipItem>(), port != null ? port.portIndex : -1,
                migrantCheck: true, quantityOverride: 0, skipMissionRework: false);
            return false;
        }, Report);

        private static void BeforeComplete(out int[] __state) => __state = (int[])PlayerGold.currency.Clone();

        /// <summary>
        /// Guest: the game paid a completed mission here; the host hears of it. A payment into the
        /// shared purse is the host's to make, so it is not sent as this guest's earning too.
        /// </summary>
        private static void AfterComplete(Mission mission, int[] __state)
        {
            if (Instance == null || !Instance.IsConnectedClient || mission == null) return;
            PatchGuard.Run(() =>
            {
                int[] purse = PlayerGold.currency;
                var change = new int[Math.Min(purse.Length, __state.Length)];
                for (int i = 0; i < change.Length; i++) change[i] = purse[i] - __state[i];
                WalletSync.Carried(change, 1);
                int reward = mission.GetReward();
                Instance._net.Broadcast(new MissionRewardMsg
                {
                    Region = mission.destinationPort.region, Amount = reward,
                    OriginRegion = mission.originPort.region, DestinationRegion = mission.destinationPort.region,
                    DestinationName = mission.destinationPort.name, GoodPrefabIndex = mission.goodPrefabIndex,
                    ExpectedReward = reward,
                }, DeliveryMethod.ReliableOrdered);
            }, Report);
        }

        /// <summary>Guest: the board shows the host's offers, asked for as it opens.</summary>
        private static void AfterBoardOpened(MissionListUI __instance, PortDude portDude)
        {
            if (!GuestActs || portDude == null || portDude.GetPort() == null) return;
            PatchGuard.Run(() => Instance._net.Broadcast(new PostalBoardRequestMsg
            {
                Request = ++Instance._boardRequest, Port = portDude.GetPort().portIndex, Page = __instance.page,
            }, DeliveryMethod.ReliableOrdered), Report);
        }

        /// <summary>
        /// Guest: asks the host to take <paramref name="item"/>, a good of one of this player's
        /// missions, at the port <paramref name="port"/>; the game delivers it here once the host
        /// confirms. <paramref name="migrantCheck"/> first makes sure the good's mission is bound for
        /// that port; <paramref name="quantityOverride"/>, above 0, is how many of the mission's
        /// goods the item counts for here once delivered (else one); <paramref name="skipMissionRework"/>
        /// marks cargo that Mission Rework staged at the office. A good asked for already is asked
        /// again under the same request, which the host answers once. True when a request went out.
        /// </summary>
        internal bool RequestDeliver(ShipItem item, int port, bool migrantCheck, int quantityOverride, bool skipMissionRework)
        {
            if (!IsConnectedClient || item == null) return false;
            Good good = item.GetComponent<Good>();
            SaveablePrefab saveable = item.GetComponent<SaveablePrefab>();
            Mission mission = good != null ? good.GetAssignedMission() : null;
            if (mission == null || saveable == null) return false;
            if (migrantCheck && (mission.destinationPort == null || mission.destinationPort.portIndex != port)) return false;
            uint request = 0;
            foreach (KeyValuePair<uint, Delivery> asked in _asked)
                if (asked.Value.Item == item) request = asked.Key;
            if (request == 0)
            {
                request = ++_lastRequest;
                _asked[request] = new Delivery { Item = item, Quantity = quantityOverride };
            }
            _net.Broadcast(new MissionDeliverMsg
            {
                InstanceId = saveable.instanceId, PrefabIndex = saveable.prefabIndex, PortIndex = port,
                RequestId = request, StagedCargo = skipMissionRework,
            }, DeliveryMethod.ReliableOrdered);
            return true;
        }

        /// <summary>Per frame in a session: a guest that became ready sends the host its journal.</summary>
        internal void Tick()
        {
            if (!IsConnectedClient)
            {
                _journalSent = false;
                return;
            }
            if (_journalSent || !GameState.playing || GameState.currentlyLoading || !_net.IsMemberReady(_net.MyNetId)) return;
            _journalSent = true;
            var entries = new List<MissionEntry>();
            foreach (Mission mission in PlayerMissions.missions)
                if (mission != null) entries.Add(EntryOf(mission));
            _net.Broadcast(new MissionJournalMsg { Missions = entries.ToArray() }, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>The session is over: the host's journal keeps only its own missions; a guest's requests are dropped.</summary>
        internal void Clear()
        {
            foreach (GuestMissions guest in _guests.Values)
                foreach (Mission mission in guest.Missions.Values) RemoveFromJournal(mission);
            _guests.Clear();
            _asked.Clear();
            _journalSent = false;
        }

        /// <summary>Host: a guest accepted a mission; it goes in the guest's first free slot, as in its game.</summary>
        internal void OnAccept(MissionAcceptMsg msg, NetPeer peer)
        {
            GuestMissions guest = GuestOf(peer);
            Mission mission = guest != null ? FromEntry(msg.Mission) : null;
            if (mission == null) return;
            int slot = 0;
            while (guest.Missions.ContainsKey(slot)) slot++;
            Keep(guest, slot, mission);
            // The mission is taken: the origin's board offers it no more.
            PortDude office = OfficeAt(mission.originPort.portIndex);
            if (office == null) return;
            int offer = Array.FindIndex(office.missions, m => SameOffer(m, mission));
            if (offer < 0) return;
            var offers = new List<Mission>(office.missions);
            offers.RemoveAt(offer);
            office.missions = offers.ToArray();
        }

        /// <summary>Host: a guest abandoned the mission in one of its slots.</summary>
        internal void OnAbandon(MissionAbandonMsg msg, NetPeer peer)
        {
            GuestMissions guest = GuestOf(peer);
            if (guest == null || !guest.Missions.TryGetValue(msg.MissionIndex, out Mission mission)) return;
            guest.Missions.Remove(msg.MissionIndex);
            RemoveFromJournal(mission);
        }

        /// <summary>Host: a guest's whole journal, which replaces what the host kept of it.</summary>
        internal void OnJournal(MissionJournalMsg msg, NetPeer peer)
        {
            GuestMissions guest = GuestOf(peer);
            if (guest == null) return;
            foreach (Mission kept in guest.Missions.Values) RemoveFromJournal(kept);
            guest.Missions.Clear();
            foreach (MissionEntry entry in msg.Missions)
            {
                Mission mission = FromEntry(entry);
                if (mission != null && !guest.Missions.ContainsKey(entry.MissionIndex)) Keep(guest, entry.MissionIndex, mission);
            }
        }

        /// <summary>
        /// Host: a guest asks to hand over a good. A good of one of its missions bound for the port,
        /// not delivered before, is taken; the same request asked again gets the same answer.
        /// </summary>
        internal void OnDeliver(MissionDeliverMsg msg, NetPeer peer)
        {
            GuestMissions guest = GuestOf(peer);
            if (guest == null) return;
            if (!guest.Answers.TryGetValue(msg.RequestId, out MissionDeliverResultMsg answer))
            {
                answer = new MissionDeliverResultMsg { RequestId = msg.RequestId };
                Mission mission = null;
                foreach (Mission kept in guest.Missions.Values)
                    if (kept.destinationPort.portIndex == msg.PortIndex && kept.goodPrefabIndex == msg.PrefabIndex
                        && kept.deliveredGoods < kept.goodCount) mission = kept;
                if (mission == null) answer.Text = "No mission of yours takes that good at this port.";
                else if (!guest.Delivered.Add(msg.InstanceId)) answer.Text = "That good was delivered already.";
                else
                {
                    mission.deliveredGoods++;
                    answer.Delivered = true;
                    // Handed over, the good leaves the host's world, and so every guest's.
                    ItemSync.Instance?.FindSharedItem(msg.InstanceId, msg.PrefabIndex)?.DestroyItem();
                }
                guest.Answers[msg.RequestId] = answer;
            }
            peer.Send(answer, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Guest: the host's answer; a confirmed good is delivered here, a refused one stays with its notice.</summary>
        internal void OnDeliverResult(MissionDeliverResultMsg msg, NetPeer peer)
        {
            if (!_net.IsHostPeer(peer) || !_asked.TryGetValue(msg.RequestId, out Delivery asked)) return;
            _asked.Remove(msg.RequestId);
            if (!msg.Delivered)
            {
                NotificationUi.instance?.ShowNotification(msg.Text);
                return;
            }
            Good good = asked.Item != null ? asked.Item.GetComponent<Good>() : null;
            Mission mission = good != null ? good.GetAssignedMission() : null;
            if (mission == null) return;
            using (InteractionContext.Begin(InteractionSource.RemoteApply))
            {
                if (asked.Quantity > 1) mission.deliveredGoods += asked.Quantity - 1;
                good.Deliver();
            }
        }

        /// <summary>
        /// Host: a guest's mission was completed and paid. The host pays the shared purse what its
        /// own copy of the mission pays, when the guest's reckoning agrees (0 is an older guest's,
        /// taken as agreeing), once: the mission leaves the host's keeping with it.
        /// </summary>
        internal void OnReward(MissionRewardMsg msg, NetPeer peer)
        {
            GuestMissions guest = GuestOf(peer);
            if (guest == null) return;
            foreach (KeyValuePair<int, Mission> kept in guest.Missions)
            {
                Mission mission = kept.Value;
                if (mission.destinationPort.name != msg.DestinationName || mission.goodPrefabIndex != msg.GoodPrefabIndex
                    || mission.deliveredGoods == 0 || (msg.ExpectedReward != 0 && mission.GetReward() != msg.ExpectedReward)) continue;
                guest.Missions.Remove(kept.Key);
                RemoveFromJournal(mission);
                if (Plugin.Cfg.SharedWallet.Value) PlayerGold.currency[mission.destinationPort.region] += mission.GetReward();
                Plugin.Logger.LogInfo("[Missions] a guest completed " + mission + (Plugin.Cfg.SharedWallet.Value ? ", paid into the shared purse" : ""));
                return;
            }
            Plugin.Logger.LogWarning("[Missions] a reward of " + msg.ExpectedReward + " for no mission of the guest's due at " + msg.DestinationName + " was not paid");
        }

        /// <summary>Host: a guest's board asks for the port's offers; it gets them all.</summary>
        internal void OnBoardRequest(PostalBoardRequestMsg msg, NetPeer peer)
        {
            if (GuestOf(peer) == null) return;
            PortDude office = OfficeAt(msg.Port);
            var offers = new List<MissionEntry>();
            if (office != null)
                foreach (Mission mission in office.missions)
                    if (mission != null && offers.Count < byte.MaxValue) offers.Add(EntryOf(mission));
            var reply = new PostalBoardMsg { Address = msg, Total = offers.Count, Offers = new MissionJournalMsg { Missions = offers.ToArray() } };
            peer.Send(reply, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Guest: the host's offers for a port, shown on its board.</summary>
        internal void OnBoard(PostalBoardMsg msg, NetPeer peer)
        {
            if (!_net.IsHostPeer(peer) || msg.Address.Request != _boardRequest) return;
            PortDude office = OfficeAt(msg.Address.Port);
            if (office == null) return;
            var offers = new List<Mission>();
            foreach (MissionEntry entry in msg.Offers.Missions)
            {
                Mission offered = FromEntry(entry);
                if (offered == null) continue;
                // The board's own copy of an offer stays, so details open on it still name an offer.
                Mission own = Array.Find(office.missions, m => !offers.Contains(m) && SameOffer(m, offered));
                offers.Add(own ?? offered);
            }
            office.missions = offers.ToArray();
            MissionListUI.instance?.RefreshList();
        }

        /// <summary>Host: what it keeps of the guest behind <paramref name="peer"/>; null when not hosting or unknown.</summary>
        private GuestMissions GuestOf(NetPeer peer)
        {
            uint netId = _net.PlayerNetIdForPeer(peer);
            if (_net.Role != Role.Host || netId == 0) return null;
            if (!_guests.TryGetValue(netId, out GuestMissions guest)) _guests[netId] = guest = new GuestMissions();
            return guest;
        }

        /// <summary>Host: a guest that left takes its missions out of the host's journal.</summary>
        private void DropLeftGuests()
        {
            var gone = new List<uint>();
            foreach (uint netId in _guests.Keys)
                if (Array.FindIndex(_net.RosterRaw ?? Array.Empty<SessionMemberInfo>(), m => m.NetId == netId) < 0) gone.Add(netId);
            foreach (uint netId in gone)
            {
                foreach (Mission mission in _guests[netId].Missions.Values) RemoveFromJournal(mission);
                _guests.Remove(netId);
            }
        }

        /// <summary>Host: the guest's mission in its slot, shown in the host's journal where a slot is free.</summary>
        private static void Keep(GuestMissions guest, int slot, Mission mission)
        {
            guest.Missions[slot] = mission;
            int free = Array.IndexOf(PlayerMissions.missions, null);
            if (free < 0)
            {
                Plugin.Logger.LogWarning("[Missions] the journal is full; a guest's " + mission + " is kept but not shown");
                return;
            }
            mission.missionIndex = free;
            PlayerMissions.missions[free] = mission;
        }

        private static void RemoveFromJournal(Mission mission)
        {
            int slot = Array.IndexOf(PlayerMissions.missions, mission);
            if (slot >= 0) PlayerMissions.missions[slot] = null;
            mission.missionIndex = -1;
        }

        private static PortDude OfficeAt(int port)
        {
            foreach (PortDude office in UnityEngine.Object.FindObjectsOfType<PortDude>())
                if (office.GetPort() != null && office.GetPort().portIndex == port) return office;
            return null;
        }

        /// <summary>The two name the same offer: the same goods to the same port, for the same price and day.</summary>
        private static bool SameOffer(Mission a, Mission b) => a != null && a.destinationPort == b.destinationPort
            && a.goodPrefabIndex == b.goodPrefabIndex && a.goodCount == b.goodCount && a.totalPrice == b.totalPrice && a.dueDay == b.dueDay;

        private static Port PortAt(int index) =>
            Port.ports != null && index >= 0 && index < Port.ports.Length && Port.ports[index] != null ? Port.ports[index] : null;

        private static MissionEntry EntryOf(Mission mission) => new MissionEntry
        {
            MissionIndex = (byte)Math.Max(0, mission.missionIndex),
            OriginPort = mission.originPort.portIndex, DestinationPort = mission.destinationPort.portIndex,
            GoodPrefabIndex = mission.goodPrefabIndex, GoodCount = mission.goodCount, TotalPrice = mission.totalPrice,
            InsuranceLevel = mission.insuranceLevel, Distance = mission.distance, DeliveredGoods = mission.deliveredGoods,
            DueDay = mission.dueDay,
        };

        /// <summary>The mission an entry names; null when this world lacks one of its ports.</summary>
        private static Mission FromEntry(MissionEntry entry)
        {
            Port origin = PortAt(entry.OriginPort), destination = PortAt(entry.DestinationPort);
            if (origin == null || destination == null) return null;
            return new Mission
            {
                originPort = origin, destinationPort = destination, goodPrefabIndex = entry.GoodPrefabIndex,
                goodCount = entry.GoodCount, totalPrice = entry.TotalPrice, insuranceLevel = entry.InsuranceLevel,
                distance = entry.Distance, deliveredGoods = entry.DeliveredGoods, dueDay = entry.DueDay,
            };
        }
    }
}
