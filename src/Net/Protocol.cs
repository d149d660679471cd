using System.IO;
using LiteNetLib.Utils;

namespace SailwindCoop.Net
{
    /// <summary>
    /// Encodes and decodes messages: one MsgType byte, then the message's own payload, with no
    /// other prefix. Saved profile records (CargoTradeJournal) and the traffic counters rely on
    /// that exact framing.
    /// </summary>
    public static class Protocol
    {
        /// <summary>
        /// Sent in the connection request and the LAN beacon; peers with another version are
        /// refused. Raise it whenever any message layout or MsgType value changes.
        /// </summary>
        public const int Version = 137;

        // Reused by WriteShared so that a broadcast is encoded once without allocating.
        static readonly NetDataWriter _shared = new NetDataWriter();

        /// <summary>A fresh writer holding the type byte and the payload; the caller owns it.</summary>
        public static NetDataWriter Write(INetMessage msg)
        {
            var writer = new NetDataWriter();
            WriteInto(writer, msg);
            return writer;
        }

        /// <summary>
        /// Like Write, but into one writer shared by every call, so the result is only valid until
        /// the next call. Main thread only.
        /// </summary>
        public static NetDataWriter WriteShared(INetMessage msg)
        {
            // Reset first, so a Serialize that threw last time leaves nothing behind.
            _shared.Reset();
            WriteInto(_shared, msg);
            return _shared;
        }

        static void WriteInto(NetDataWriter writer, INetMessage msg)
        {
            writer.Put((byte)msg.Type);
            msg.Serialize(writer);
        }

        /// <summary>
        /// Reads the type byte, builds that message and fills it from the rest of the reader.
        /// Throws InvalidDataException for a type with no message class; Deserialize throws on a
        /// malformed payload. Callers catch both and drop the packet.
        /// </summary>
        public static INetMessage Read(NetDataReader reader)
        {
            var type = (MsgType)reader.GetByte();
            INetMessage msg = Create(type);
            if (msg == null) throw new InvalidDataException("Unknown message type " + (byte)type);
            msg.Deserialize(reader);
            return msg;
        }

        /// <summary>
        /// A new, empty message of the class that carries the type, or null when no class does
        /// (Unknown, and types whose class is not written yet).
        /// </summary>
        public static INetMessage Create(MsgType type)
        {
            switch (type)
            {
                case MsgType.Welcome: return new WelcomeMsg();
                case MsgType.ModList: return new ModListMsg();
                case MsgType.ModSyncResult: return new ModSyncResultMsg();
                case MsgType.SessionRoster: return new SessionRosterMsg();
                case MsgType.SaveSnapshotBegin: return new SaveSnapshotBeginMsg();
                case MsgType.SaveSnapshotChunk: return new SaveSnapshotChunkMsg();
                case MsgType.SaveSnapshotEnd: return new SaveSnapshotEndMsg();
                case MsgType.ClientWorldLoaded: return new ClientWorldLoadedMsg();
                case MsgType.GameplayNotice: return new GameplayNoticeMsg();
                case MsgType.ResyncRequest: return new ResyncRequestMsg();

                case MsgType.EnvState: return new EnvStateMsg();
                case MsgType.PauseRequest: return new PauseRequestMsg();
                case MsgType.PauseState: return new PauseStateMsg();
                case MsgType.WavePhases: return new WavePhasesMsg();
                case MsgType.NpcBoatState: return new NpcBoatStateMsg();
                case MsgType.StormState: return new StormStateMsg();
                case MsgType.ClimateState: return new ClimateStateMsg();
                case MsgType.SeaLife: return new SeaLifeMsg();

                case MsgType.AnchorState: return new AnchorStateMsg();
                case MsgType.AnchorRequest: return new AnchorRequestMsg();
                case MsgType.ControlState: return new ControlStateMsg();
                case MsgType.ControlRequest: return new ControlRequestMsg();
                case MsgType.SteerRequest: return new SteerRequestMsg();
                case MsgType.WheelLockRequest: return new WheelLockRequestMsg();
                case MsgType.MooringState: return new MooringStateMsg();
                case MsgType.MooringRequest: return new MooringRequestMsg();
                case MsgType.MooringCarryRequest: return new MooringCarryRequestMsg();
                case MsgType.MooringCarryState: return new MooringCarryStateMsg();
                case MsgType.BoatDamageState: return new BoatDamageStateMsg();
                case MsgType.ControlEvent: return new ControlEventMsg();
                case MsgType.PumpStroke: return new PumpStrokeMsg();
                case MsgType.OarStroke: return new OarStrokeMsg();
                case MsgType.DeckForce: return new DeckForceRequest();
                case MsgType.RefitRequest: return new RefitRequestMsg();
                case MsgType.RefitState: return new RefitStateMsg();
                case MsgType.BoatPurchase: return new BoatPurchaseMsg();
                case MsgType.BoatColorState: return new BoatColorStateMsg();
                case MsgType.SailDamage: return new SailDamageMsg();
                case MsgType.SailPaint: return new SailPaintMsg();
                case MsgType.KeepsakeState: return new KeepsakeStateMsg();

                case MsgType.PlayerPose: return new PlayerPoseMsg();
                case MsgType.AvatarChange: return new AvatarChangeMsg();
                case MsgType.BeltState: return new BeltStateMsg();
                case MsgType.PlayerSound: return new PlayerSoundMsg();
                case MsgType.VoiceData: return new VoiceDataMsg();
                case MsgType.CrewNote: return new CrewNoteMsg();
                case MsgType.PetState: return new PetStateMsg();
                case MsgType.PetRequest: return new PetRequestMsg();
                case MsgType.SleepState: return new SleepStateMsg();

                case MsgType.ItemState: return new ItemStateMsg();
                case MsgType.ItemOperationRequest: return new ItemOperationRequestMsg();
                case MsgType.ItemOperationResult: return new ItemOperationResultMsg();
                case MsgType.DamageRequest: return new DamageRequestMsg();
                case MsgType.FishCatch: return new FishCatchMsg();
                case MsgType.ShopTaken: return new ShopTakenMsg();
                case MsgType.ForageTaken: return new ForageTakenMsg();
                case MsgType.HookAttachment: return new HookAttachmentMsg();
                case MsgType.ClotheslineRequest: return new ClotheslineRequestMsg();
                case MsgType.ClotheslineState: return new ClotheslineStateMsg();
                case MsgType.ThrowingHookPull: return new ThrowingHookPullMsg();
                case MsgType.AlarmClockState: return new AlarmClockStateMsg();
                case MsgType.OvenDoorRequest: return new OvenDoorRequestMsg();
                case MsgType.VittlesAction: return new VittlesActionMsg();
                case MsgType.VittlesPourRequest: return new VittlesPourRequestMsg();
                case MsgType.SoupMugState: return new SoupMugStateMsg();
                case MsgType.BetterPortsDock: return new BetterPortsDockMsg();
                case MsgType.ItemPose: return new ItemPoseMsg();

                case MsgType.MissionAccept: return new MissionAcceptMsg();
                case MsgType.MissionAbandon: return new MissionAbandonMsg();
                case MsgType.MissionDeliver: return new MissionDeliverMsg();
                case MsgType.MissionDeliverResult: return new MissionDeliverResultMsg();
                case MsgType.MissionJournal: return new MissionJournalMsg();
                case MsgType.MissionReward: return new MissionRewardMsg();
                case MsgType.PostalBoardRequest: return new PostalBoardRequestMsg();
                case MsgType.PostalBoard: return new PostalBoardMsg();

                case MsgType.MoneyTransfer: return new MoneyTransferMsg();
                case MsgType.WalletState: return new WalletStateMsg();
                case MsgType.WalletDelta: return new WalletDeltaMsg();
                case MsgType.MoneyOffer: return new MoneyOfferMsg();
                case MsgType.TradeSale: return new TradeSaleMsg();
                case MsgType.TradeSaleReceipt: return new TradeSaleReceiptMsg();
                case MsgType.TradePurchase: return new TradePurchaseMsg();
                case MsgType.EconomyState: return new EconomyStateMsg();
                case MsgType.EconomyDelta: return new EconomyDeltaMsg();
                case MsgType.FinancedCargo: return new FinancedCargoMsg();
                case MsgType.OfficeState: return new OfficeStateMsg();
                case MsgType.EconomicEventsState: return new EconomicEventsStateMsg();

                default: return null;
            }
        }
    }
}
