namespace SailwindCoop.Net
{
    /// <summary>The space a pose is given in; one byte on the wire.</summary>
    public enum CoordFrame : byte
    {
        /// <summary>Real world coordinates, free of the floating origin.</summary>
        World = 0,
        /// <summary>Local to the boat the message names.</summary>
        Boat = 1,
    }

    /// <summary>What a mooring rope is tied to.</summary>
    public enum MooringKind : byte
    {
        /// <summary>Loose: tied to nothing.</summary>
        None = 0,
        /// <summary>Tied to the dock cleat named by DockId at DockReal.</summary>
        Dock = 1,
    }

    /// <summary>How the host answered the mooring request that a state echoes.</summary>
    public enum MooringOutcome : byte
    {
        /// <summary>The state answers no request.</summary>
        None = 0,
        Applied = 1,
        Rejected = 2,
    }

    /// <summary>What happened to a carried mooring rope end.</summary>
    public enum MooringCarryAction : byte
    {
        /// <summary>The holder moved it; the pose is the news.</summary>
        Move = 0,
        Pickup = 1,
        Drop = 2,
        /// <summary>Let go with the velocity the message carries.</summary>
        Throw = 3,
    }

    /// <summary>The boat control a one-shot control event is about.</summary>
    public enum InteractKind : byte
    {
        /// <summary>A trapdoor; HatchOpen is its new state.</summary>
        Hatch = 0,
    }

    /// <summary>What a player did to a boat's hull, which the host does in its world too; one byte on the wire.</summary>
    public enum DamageAction : byte
    {
        /// <summary>Water scooped out of the hull: Amount is the fraction of what the hull holds.</summary>
        BailWater = 1,
    }
}
