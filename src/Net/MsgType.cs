namespace SailwindCoop.Net
{
    /// <summary>
    /// The first byte of every message. It is a byte because NetTrafficStats keeps 256 slots per
    /// type and PeerExt reads the type back from the first encoded byte. Every value is explicit
    /// and must never be renumbered: the numbers are the wire format, and TradePurchase (156) is
    /// also stored in player profiles (CargoTradeJournal). Values are grouped by topic in blocks
    /// with room to grow; a new type takes a free number in its block.
    /// </summary>
    public enum MsgType : byte
    {
        Unknown = 0,

        // Join and session: 1 to 19.
        Welcome = 1,
        ModList = 2,
        ModSyncResult = 3,
        SessionRoster = 4,
        SaveSnapshotBegin = 5,
        SaveSnapshotChunk = 6,
        SaveSnapshotEnd = 7,
        ClientWorldLoaded = 8,
        ResyncRequest = 9,
        GameplayNotice = 10,

        // World and weather: 20 to 39.
        EnvState = 20,
        PauseRequest = 21,
        PauseState = 22,
        WavePhases = 23,
        DirtState = 24,
        NpcBoatState = 25,
        StormState = 26,
        ClimateState = 27,
        SeaLife = 28,

        // Boats: 40 to 79.
        AnchorState = 40,
        AnchorRequest = 41,
        ControlState = 42,
        ControlRequest = 43,
        SteerRequest = 44,
        WheelLockRequest = 45,
        MooringState = 46,
        MooringRequest = 47,
        MooringCarryRequest = 48,
        MooringCarryState = 49,
        BoatDamageState = 50,
        ControlEvent = 51,
        PumpStroke = 52,
        OarStroke = 53,
        DeckForce = 54,
        RefitRequest = 55,
        RefitState = 56,
        BoatPurchase = 57,
        BoatColorState = 58,
        SailDamage = 59,
        SailPaint = 60,

        // Players: 80 to 99.
        PlayerPose = 80,
        AvatarChange = 81,
        BeltState = 82,
        PlayerSound = 83,
        VoiceData = 84,
        CrewNote = 85,
        PetState = 86,
        PetRequest = 87,
        SleepState = 88,

        // Items and item-bound mod features: 100 to 129.
        ItemState = 100,
        ItemOperationRequest = 101,
        ItemOperationResult = 102,
        DamageRequest = 103,
        FishCatch = 104,
        ShopTaken = 105,
        ForageTaken = 106,
        HookAttachment = 107,
        ThrowingHookPull = 108,
        AlarmClockState = 109,
        KeepsakeState = 110,
        ClotheslineRequest = 111,
        ClotheslineState = 112,
        OvenDoorRequest = 113,
        VittlesAction = 114,
        VittlesPourRequest = 115,
        SoupMugState = 116,
        BetterPortsDock = 117,
        ItemPose = 118,

        // Missions and postal board: 130 to 149.
        MissionAccept = 130,
        MissionAbandon = 131,
        MissionDeliver = 132,
        MissionDeliverResult = 133,
        MissionJournal = 134,
        MissionReward = 135,
        PostalBoardRequest = 136,
        PostalBoard = 137,

        // Money, trade and markets: 150 to 179.
        MoneyTransfer = 150,
        WalletState = 151,
        WalletDelta = 152,
        MoneyOffer = 153,
        TradeSale = 154,
        TradeSaleReceipt = 155,
        TradePurchase = 156,
        EconomyState = 157,
        EconomyDelta = 158,
        FinancedCargo = 159,
        OfficeState = 160,
        EconomicEventsState = 161,
    }
}
