using System;
using System.Collections.Generic;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using SailwindCoop.Net;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The dogs for sale. The host's world says which are sold: a guest that becomes ready gets it,
    /// and every ready guest again when it changes (PetStateMsg). A guest does not buy a dog itself:
    /// it asks the host (PetRequestMsg) and keeps the purchase in its profile (DogPurchaseJournal)
    /// until the host answers, asking again with the same purchase on its next join when no answer
    /// came. The host sells once per purchase and keeps its answer in the world's data, so a
    /// purchase asked twice gets the same answer and is paid once: from the host's purse while the
    /// wallet is shared, else from the guest's own purse when the answer says it was sold.
    /// </summary>
    internal sealed class PetSync
    {
        /// <summary>How often the host compares the dogs with what it sent, in seconds.</summary>
        private const float ScanInterval = 0.5f;
        /// <summary>The world's id in its data; the purchases in it are known by it.</summary>
        private const string WorldKey = "SailwindCoop.WorldId";

        internal static PetSync Instance { get; private set; }

        private static CoopLog.Repeat _faults;

        private readonly CoopNet _net;
        /// <summary>Host: whether each dog was sold, as last sent, by key.</summary>
        private readonly Dictionary<string, bool> _sent = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>Host: the ready guests that were sent the dogs.</summary>
        private readonly HashSet<uint> _greeted = new HashSet<uint>();
        private readonly List<uint> _ready = new List<uint>();
        /// <summary>Guest: the id of the host's world, from its first state; empty until then.</summary>
        private Guid _hostWorld;
        /// <summary>Guest: a dog bought before the host's first state, bought once it is here.</summary>
        private Dog _waiting;
        private float _nextScan;

        internal PetSync(CoopNet net)
        {
            _net = net;
            Instance = this;
        }

        private bool HostSession => _net.HostingWorld;

        /// <summary>Installs the hook that turns a guest's buy into a request to the host.</summary>
        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            hooks.Install(typeof(Dog), nameof(Dog.Buy), Type.EmptyTypes,
                target => harmony.Patch(target, prefix: new HarmonyMethod(typeof(PetSync), nameof(BeforeBuy))));
            PatchHealth.Report("Pets", hooks);
        }

        private static bool BeforeBuy(Dog __instance) =>
            PatchGuard.Prefix(() => Instance == null || !Instance.TakeBuy(__instance), Report);

        private static void Report(Exception error) =>
            Plugin.Logger.ReportError("[Pets] A dog purchase was not carried", error, ref _faults);

        /// <summary>Guest: the buy goes to the host instead; true when it does, and the game's own is skipped.</summary>
        private bool TakeBuy(Dog dog)
        {
            if (_net.Role != Role.Client || _net.State != LinkState.Connected || InteractionContext.Suppressed || dog == null)
                return false;
            // Before the host said what is for sale, the buy waits for it.
            if (_hostWorld == Guid.Empty)
            {
                _waiting = dog;
                return true;
            }
            // One purchase at a time per world.
            if (dog.owned || CoopProfile.DogPurchases.Pending.ContainsKey(_hostWorld)) return true;
            if (PlayerGold.currency[dog.currency] < dog.price) return true;
            // A shared purse is the host's, which pays there; a personal one is charged here once sold.
            bool shared = CoopBehaviour.Instance != null && CoopBehaviour.Instance.Wallet.HostShared;
            var charge = new DogPurchaseJournal.Charge { Purchase = Guid.NewGuid(), Currency = new int[PlayerGold.currency.Length] };
            if (!shared) charge.Currency[dog.currency] = dog.price;
            CoopProfile.DogPurchases.Pending[_hostWorld] = charge;
            CoopProfile.SaveFromGame();
            Ask(charge.Purchase, KeyOf(dog), shared);
            return true;
        }

        private void Ask(Guid purchase, string dog, bool shared)
        {
            var w = new NetDataWriter();
            w.Put(_hostWorld.ToByteArray());
            w.Put(purchase.ToByteArray());
            w.Put(dog);
            w.Put(shared);
            _net.Broadcast(new PetRequestMsg { Data = w.CopyData() }, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Per frame: the host sends the dogs to new guests, and to all when one was sold.</summary>
        internal void Tick()
        {
            if (_net.Role != Role.Client)
            {
                _hostWorld = Guid.Empty;
                _waiting = null;
            }
            if (!HostSession)
            {
                _sent.Clear();
                _greeted.Clear();
                return;
            }
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + ScanInterval;
            _ready.Clear();
            foreach (SessionMemberInfo member in _net.RosterSnapshot)
                if (!member.IsHost && member.State == MemberJoinState.Ready) _ready.Add(member.NetId);
            _greeted.IntersectWith(_ready);
            foreach (uint guest in _ready)
                if (_greeted.Add(guest)) _net.SendToPlayer(guest, State(Guid.Empty, ""), DeliveryMethod.ReliableOrdered);
            bool changed = false;
            foreach (Dog dog in UnityEngine.Object.FindObjectsOfType<Dog>())
            {
                string key = KeyOf(dog);
                if (_sent.TryGetValue(key, out bool sold) && sold == dog.owned) continue;
                _sent[key] = dog.owned;
                changed = true;
            }
            if (changed) _net.Broadcast(State(Guid.Empty, ""), DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Host: a guest asks to buy a dog; it gets the purchase's one answer.</summary>
        internal void OnRequest(PetRequestMsg msg, NetPeer peer)
        {
            if (!HostSession) return;
            uint actor = _net.PlayerNetIdForPeer(peer);
            if (actor == 0) return;
            var r = new NetDataReader(msg.Data);
            Guid world = TradeSaleMsg.ReadId(r), purchase = TradeSaleMsg.ReadId(r);
            string dog = r.GetString();
            bool shared = r.GetBool();
            // A purchase made in another world is that world's to answer.
            if (world != HostWorld()) return;
            string answer = DogPurchaseJournal.GetResult(GameState.modData, world, purchase) ?? Sell(world, purchase, dog, shared);
            _net.SendToPlayer(actor, State(purchase, answer), DeliveryMethod.ReliableOrdered);
        }

        private static string Sell(Guid world, Guid purchase, string key, bool shared)
        {
            Dog dog = Find(key);
            bool sold = false;
            string message;
            // A purchase asked again names no dog: one the host never heard of never reached it.
            if (dog == null) message = key.Length == 0 ? "The dog's purchase never reached the host" : "That dog is not in this world";
            else if (dog.owned) message = "The dog was already sold";
            else
            {
                using (InteractionContext.Begin(InteractionSource.RemoteApply))
                {
                    // From the shared purse the game's own purchase pays; a guest's own purse pays there.
                    if (shared) dog.Buy();
                    else dog.owned = true;
                }
                sold = dog.owned;
                message = sold ? "Bought the dog" : "The shared purse does not hold the dog's price";
            }
            return DogPurchaseJournal.RecordResult(GameState.modData, world, purchase, sold, message);
        }

        /// <summary>Guest: the host's dogs, and the answer to this guest's purchase when it carries one.</summary>
        internal void OnState(PetStateMsg msg, NetPeer peer)
        {
            if (_net.Role != Role.Client || !_net.IsHostPeer(peer)) return;
            var r = new NetDataReader(msg.Data);
            Guid world = TradeSaleMsg.ReadId(r);
            int count = r.GetUShort();
            using (InteractionContext.Begin(InteractionSource.RemoteApply))
                for (int i = 0; i < count; i++)
                {
                    Dog dog = Find(r.GetString());
                    bool sold = r.GetBool();
                    if (dog != null) dog.owned = sold;
                }
            Guid purchase = TradeSaleMsg.ReadId(r);
            string answer = r.GetString();
            bool first = _hostWorld != world;
            _hostWorld = world;
            if (answer.Length > 0) Settle(world, purchase, answer);
            // A purchase left unanswered in an earlier session is asked again, as the same one.
            else if (first && CoopProfile.DogPurchases.Pending.TryGetValue(world, out DogPurchaseJournal.Charge pending))
                Ask(pending.Purchase, "", Array.TrueForAll(pending.Currency, c => c == 0));
            if (first && _waiting != null) TakeBuy(_waiting);
            _waiting = null;
        }

        /// <summary>The purchase is answered: a sale on a personal purse is paid from it, once.</summary>
        private static void Settle(Guid world, Guid purchase, string answer)
        {
            if (!CoopProfile.DogPurchases.Pending.TryGetValue(world, out DogPurchaseJournal.Charge charge) || charge.Purchase != purchase)
                return;
            CoopProfile.DogPurchases.Pending.Remove(world);
            if (answer[0] == '1')
            {
                int[] own = WalletSync.WalletForProfile ?? PlayerGold.currency;
                for (int i = 0; i < own.Length && i < charge.Currency.Length; i++) own[i] -= charge.Currency[i];
            }
            else
            {
                CoopBehaviour.Notice(answer.Substring(1));
            }
            CoopProfile.SaveFromGame();
        }

        /// <summary>The dogs as the host's world has them, with the answer to a purchase or none.</summary>
        private PetStateMsg State(Guid purchase, string answer)
        {
            var w = new NetDataWriter();
            w.Put(HostWorld().ToByteArray());
            Dog[] dogs = UnityEngine.Object.FindObjectsOfType<Dog>();
            w.Put(checked((ushort)dogs.Length));
            foreach (Dog dog in dogs)
            {
                w.Put(KeyOf(dog));
                w.Put(dog.owned);
            }
            w.Put(purchase.ToByteArray());
            w.Put(answer);
            return new PetStateMsg { Data = w.CopyData() };
        }

        /// <summary>Host: this world's id, made the first time it is asked for and kept in the world's data.</summary>
        private static Guid HostWorld()
        {
            Dictionary<string, string> data = GameState.modData ?? (GameState.modData = new Dictionary<string, string>());
            if (data.TryGetValue(WorldKey, out string text) && Guid.TryParseExact(text, "N", out Guid world)) return world;
            world = Guid.NewGuid();
            data[WorldKey] = world.ToString("N");
            return world;
        }

        internal void Clear()
        {
            _sent.Clear();
            _greeted.Clear();
            _hostWorld = Guid.Empty;
            _waiting = null;
            _nextScan = 0f;
        }

        private static Dog Find(string key)
        {
            foreach (Dog dog in UnityEngine.Object.FindObjectsOfType<Dog>())
                if (KeyOf(dog) == key) return dog;
            return null;
        }

        private static string KeyOf(Dog dog) => BoatLocator.PathOf(dog.transform);
    }
}
