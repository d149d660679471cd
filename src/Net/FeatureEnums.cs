namespace SailwindCoop.Net
{
    // One-byte kinds of the per-feature messages. The numbers are on the wire.

    /// <summary>What an alarm clock message says. Each action carries its own fields.</summary>
    public enum AlarmClockAction : byte
    {
        /// <summary>The alarm minute, on/off and next due time were set.</summary>
        Configure = 0,
        /// <summary>AlarmClockCompat's name for a configuration: the same value, so it carries the same fields.</summary>
        Setting = Configure,
        /// <summary>The alarm rang; carries the cycle.</summary>
        Wake = 1,
        Dismiss = 2,
    }

    public enum CrewNoteKind : byte
    {
        Horn = 0,
        Strike = 1,
        Voice = 2,
    }

    /// <summary>What a Hooks Hang More attachment names.</summary>
    public enum HookAttachmentKind : byte
    {
        /// <summary>A shared item, by ItemId and ItemPrefab.</summary>
        Item = 0,
        /// <summary>A boat's anchor, by BoatIndex.</summary>
        Anchor = 1,
        /// <summary>Drop every hang; the host's current set follows.</summary>
        ClearAll = 2,
    }

    /// <summary>
    /// A player's action sound. The sender keeps one throttle slot per kind in an array of 32, so
    /// every value stays below 32.
    /// </summary>
    public enum PlayerSoundKind : byte
    {
        None = 0,
        AxeBreak = 1,
        AxeSwing = 2,
        BroomSweep = 3,
        ChartWrite = 4,
        CheersClink = 5,
        Clap = 6,
        Drink = 7,
        EatLoop = 8,
        Elixir = 9,
        GearGrab = 10,
        HammerTap = 11,
        ItemCatch = 12,
        KnifeCut = 13,
        LightSpark = 14,
        OakumCaulk = 15,
        OarRow = 16,
        ParchmentClose = 17,
        ParchmentOpen = 18,
        ParchmentRustle = 19,
        PipeExhale = 20,
        PipeInhale = 21,
        PipeSpark = 22,
        Pour = 23,
        RiggingClimb = 24,
        RodCast = 25,
        RodReel = 26,
        SleepBreath = 27,
        StomachGrowl = 28,
    }

    /// <summary>A throwing hook pull: committed with hand and rope length, or released.</summary>
    public enum ThrowingHookPullKind : byte
    {
        Committed = 0,
        Release = 1,
    }

    /// <summary>
    /// A Vittles cooking action. The reader refuses any value above PlateDrainOil, so it stays the
    /// highest: a new action goes below it, which moves PlateDrainOil up and is a protocol change.
    /// </summary>
    public enum VittlesAction : byte
    {
        Baked = 0,
        Bottle = 1,
        Crate = 2,
        Cut = 3,
        DiscardBrine = 4,
        DiscardDough = 5,
        Egg = 6,
        EmptyCold = 7,
        Feed = 8,
        Grind = 9,
        Nail = 10,
        OpenJar = 11,
        Soup = 12,
        TakeDryBall = 13,
        TakeSoakedMeat = 14,
        Tip = 15,
        PlateDrainOil = 16,
    }

    public enum SeaLifeAction : byte
    {
        Spawn = 0,
        Poses = 1,
        Despawn = 2,
    }
}
