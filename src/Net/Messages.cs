/*
 * Defines the payloads exchanged between peers: environment and clock sync, pause requests and
 * pause state, and per-boat anchor, control, steering, mooring, carry, damage and one-shot event
 * messages. Each class writes its fields to a LiteNetLib NetDataWriter in Serialize and reads them
 * back in the same order in Deserialize, so the byte layout is set by those two bodies and not by
 * field declaration order. Every boat-bound message begins with BoatIndex, LayoutHash and
 * Generation, and fills a zero Generation from BoatGenerationBook.Session while serializing. Each
 * variable-length array is read behind a remaining-bytes check that throws before the array is
 * allocated.
 */
using System;
using LiteNetLib.Utils;
using UnityEngine;

namespace SailwindCoop.Net;

/// <summary>
/// Carries one snapshot of wind, clock, moon, wave and Crest ocean values plus the host time scale
/// and pause revision. HasWaves and HasCrest are sent as flags, but the wave and Crest fields after
/// them are always on the wire; only InitialTimescale is conditional, on HasSun.
/// </summary>
public sealed class EnvStateMsg : INetMessage
{
    public long Tick;
    public Vector3 Wind, BaseWind;
    public Quaternion WindRot;
    public float GlobalTime, LocalTime, Timescale;
    public bool HasSun;
    /// <summary>
    /// Meaningful only when HasSun is true; the reader sets it to 0 otherwise.
    /// </summary>
    public float InitialTimescale;
    public int Day;
    public float MoonPhase;
    public bool HasWaves;
    public Quaternion WavesRot;
    public float WavesInertia, WavesMagnitude;
    // Crest synced state.
    public bool HasCrest;
    public float CrestOceanTime, CrestCurrentMult;
    public byte CrestWavesUp;                           // 0/1, from the bool _WavesUp
    public float CrestTargetInertiaAngle, CrestWindWavesWeight;
    public float HostTimeScale;                         // host Time.timeScale (this tick)
    public uint PauseRevision;
    public float CrestDistanceToLand;
    public bool CrestEyesClosed;

    public MsgType Type => MsgType.EnvState;

    /// <summary>
    /// The wire order here differs from declaration order (HasSun and InitialTimescale go last),
    /// and Deserialize mirrors it field for field; adding a field to one method but not the other
    /// shifts every later read.
    /// </summary>
    public void Serialize(NetDataWriter w)
    {
        w.Put(Tick);
        w.PutVector3(Wind); w.PutVector3(BaseWind); w.PutQuaternion(WindRot);
        w.Put(GlobalTime); w.Put(LocalTime); w.Put(Timescale); w.Put(Day); w.Put(MoonPhase); w.Put(HasWaves);
        w.PutQuaternion(WavesRot); w.Put(WavesInertia); w.Put(WavesMagnitude);
        // CrestWavesUp goes as one byte, so the reader gets back exactly the 0 or 1 stored.
        w.Put(HasCrest); w.Put(CrestOceanTime); w.Put(CrestCurrentMult); w.Put(CrestWavesUp);
        w.Put(CrestTargetInertiaAngle); w.Put(CrestWindWavesWeight); w.Put(HostTimeScale);
        w.Put(PauseRevision);
        w.Put(CrestDistanceToLand); w.Put(CrestEyesClosed);
        w.Put(HasSun);
        // The only conditional field sits at the very end, so a false HasSun makes the payload one
        // float shorter and nothing after it needs to move.
        if (HasSun) w.Put(InitialTimescale);
    }

    /// <summary>
    /// All fields are assigned before the check, so a rejected message still leaves this object
    /// overwritten. A zero Timescale or HostTimeScale passes while a negative or non-finite one
    /// throws InvalidDataException: for example, HostTimeScale = -1 or GlobalTime = NaN rejects the
    /// message. The check covers only the clock and scale fields named in it.
    /// </summary>
    public void Deserialize(NetDataReader r)
    {
        Tick = r.GetLong();
        Wind = r.GetVector3(); BaseWind = r.GetVector3(); WindRot = r.GetQuaternion();
        GlobalTime = r.GetFloat(); LocalTime = r.GetFloat(); Timescale = r.GetFloat(); Day = r.GetInt(); MoonPhase = r.GetFloat(); HasWaves = r.GetBool();
        WavesRot = r.GetQuaternion(); WavesInertia = r.GetFloat(); WavesMagnitude = r.GetFloat();
        HasCrest = r.GetBool(); CrestOceanTime = r.GetFloat(); CrestCurrentMult = r.GetFloat(); CrestWavesUp = r.GetByte();
        CrestTargetInertiaAngle = r.GetFloat(); CrestWindWavesWeight = r.GetFloat(); HostTimeScale = r.GetFloat();
        PauseRevision = r.GetUInt();
        CrestDistanceToLand = r.GetFloat(); CrestEyesClosed = r.GetBool();
        // read sun state BEFORE any validation
        HasSun = r.GetBool(); InitialTimescale = HasSun ? r.GetFloat() : 0f;
        // Remote bytes may be hostile, so NaN, infinite or negative time values are rejected here.
        if (!IsFinite(GlobalTime) || !IsFinite(LocalTime) || !IsFinite(Timescale) || Timescale < 0f ||
            !IsFinite(HostTimeScale) || HostTimeScale < 0f ||
            (HasSun && (!IsFinite(InitialTimescale) || InitialTimescale < 0f)))
            throw new System.IO.InvalidDataException("Invalid environment time values");
    }

    /// <summary>
    /// NaN and both infinities give false; every ordinary float, zero and negatives included, gives
    /// true, so the sign tests are made separately by the caller.
    /// </summary>
    static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
}

/// <summary>
/// One-bool payload carrying the paused flag being requested.
/// </summary>
public sealed class PauseRequestMsg : INetMessage
{
    public bool Paused;
    public MsgType Type => MsgType.PauseRequest;
    public void Serialize(NetDataWriter w) { w.Put(Paused); }
    public void Deserialize(NetDataReader r) { Paused = r.GetBool(); }
}

public sealed class PauseStateMsg : INetMessage
{
    public uint Revision;
    public WorldPauseReason Reasons;
    public float HostTimeScale;
    public MsgType Type => MsgType.PauseState;
    /// <summary>
    /// Reasons is narrowed to a byte on the wire, so only WorldPauseReason values that fit in 8
    /// bits come back unchanged.
    /// </summary>
    public void Serialize(NetDataWriter w) { w.Put(Revision); w.Put((byte)Reasons); w.Put(HostTimeScale); }
    public void Deserialize(NetDataReader r) { Revision = r.GetUInt(); Reasons = (WorldPauseReason)r.GetByte(); HostTimeScale = r.GetFloat(); }
}

/// <summary>
/// Anchor snapshot for one boat: pose and velocity in Frame, whether it is set and can be pulled,
/// the holder, rope length, and a revision plus the requester and request id it carries back.
/// </summary>
public sealed class AnchorStateMsg : INetMessage, IBoatLayoutMessage
{
    /// <summary>
    /// Defaults to ushort.MaxValue rather than 0, so an unassigned index cannot be mistaken for
    /// boat 0.
    /// </summary>
    public ushort BoatIndex = ushort.MaxValue;
    public uint Generation;   // guards a stale message citing a boat whose node was reused
    public uint LayoutHash;   // guards a well-formed state from a compatible-shaped but misordered scene
    public long Tick;
    public CoordFrame Frame;
    public Vector3 Pos, Vel; public Quaternion Rot;
    public bool Set, CanPull;
    public uint HolderNetId;   // 0 = seized by terrain / nobody
    public float RopeLength;
    public uint Revision;
    public uint RequesterNetId;
    public uint RequestId;

    /// <summary>
    /// Explicit interface members expose the index and a writable generation through
    /// IBoatLayoutMessage, so code handling any boat-bound message can read BoatIndex and overwrite
    /// Generation without knowing the concrete type.
    /// </summary>
    ushort IBoatLayoutMessage.LayoutBoat => BoatIndex;
    uint IBoatLayoutMessage.LayoutGeneration { get => Generation; set => Generation = value; }
    public MsgType Type => MsgType.AnchorState;

    public void Serialize(NetDataWriter w)
    {
        // LayoutHash precedes Generation on the wire, even though the fields are declared the
        // other way round.
        w.Put(BoatIndex); w.Put(LayoutHash);
        // Zero counts as unset: the current generation for BoatIndex is looked up and stored back
        // into this object before writing, so serializing mutates the message and a later send
        // reuses the stamped value.
        if (Generation == 0) Generation = BoatGenerationBook.Session.Get(BoatIndex);
        w.Put(Generation); w.Put(Tick); w.Put((byte)Frame);
        // Rotation is written between position and velocity, and Deserialize reads them in the
        // same Pos, Rot, Vel order.
        w.PutVector3(Pos); w.PutQuaternion(Rot); w.PutVector3(Vel);
        w.Put(Set); w.Put(CanPull); w.Put(HolderNetId); w.Put(RopeLength);
        w.Put(Revision); w.Put(RequesterNetId); w.Put(RequestId);
    }

    public void Deserialize(NetDataReader r)
    {
        // Nothing is read conditionally, so the payload length does not depend on Set, CanPull or
        // HolderNetId.
        BoatIndex = r.GetUShort(); LayoutHash = r.GetUInt(); Generation = r.GetUInt(); Tick = r.GetLong(); Frame = (CoordFrame)r.GetByte();
        Pos = r.GetVector3(); Rot = r.GetQuaternion(); Vel = r.GetVector3();
        Set = r.GetBool(); CanPull = r.GetBool(); HolderNetId = r.GetUInt(); RopeLength = r.GetFloat();
        Revision = r.GetUInt(); RequesterNetId = r.GetUInt(); RequestId = r.GetUInt();
    }
}

// The boat, layout and exact generation guard the request; every other field uses the same
// coordinate frame as AnchorStateMsg.
public sealed class AnchorRequestMsg : INetMessage, IBoatLayoutMessage
{
    public ushort BoatIndex = ushort.MaxValue;
    public uint Generation, LayoutHash, RequestId;
    public long Tick;  // sender's clock at capture
    public bool Held; public CoordFrame Frame; public Vector3 Pos, Vel; public Quaternion Rot; public float RopeLength;

    ushort IBoatLayoutMessage.LayoutBoat => BoatIndex;
    uint IBoatLayoutMessage.LayoutGeneration { get => Generation; set => Generation = value; }
    public MsgType Type => MsgType.AnchorRequest;

    /// <summary>
    /// Field order differs from AnchorStateMsg: RequestId, Held and Frame come before Tick here, so
    /// the two readers cannot be swapped.
    /// </summary>
    public void Serialize(NetDataWriter w)
    {
        w.Put(BoatIndex); w.Put(LayoutHash);
        // Same zero-means-unset Generation stamping as AnchorStateMsg.
        if (Generation == 0) Generation = BoatGenerationBook.Session.Get(BoatIndex);
        w.Put(Generation); w.Put(RequestId); w.Put(Held); w.Put((byte)Frame); w.Put(Tick);
        w.PutVector3(Pos); w.PutQuaternion(Rot); w.PutVector3(Vel); w.Put(RopeLength);
    }

    public void Deserialize(NetDataReader r)
    {
        BoatIndex = r.GetUShort(); LayoutHash = r.GetUInt(); Generation = r.GetUInt(); RequestId = r.GetUInt(); Held = r.GetBool(); Frame = (CoordFrame)r.GetByte();
        Tick = r.GetLong();
        Pos = r.GetVector3(); Rot = r.GetQuaternion(); Vel = r.GetVector3(); RopeLength = r.GetFloat();
    }
}

/// <summary>Independent host epoch for rope handles and each wheel's lock/steer half.</summary>
public struct ControlEpoch
{
    /// <summary>
    /// Each epoch is three uints, 12 bytes on the wire, which is the divisor used by Read and
    /// ReadInto.
    /// </summary>
    public uint Revision, Requester, RequestId;

    public void Serialize(NetDataWriter w)
    {
        w.Put(Revision); w.Put(Requester); w.Put(RequestId);
    }

    public void Deserialize(NetDataReader r)
    {
        Revision = r.GetUInt(); Requester = r.GetUInt(); RequestId = r.GetUInt();
    }

    /// <summary>
    /// Writes a 16-bit count, then each entry; values must be non-null because its Length is read
    /// directly.
    /// </summary>
    internal static void Write(NetDataWriter w, ControlEpoch[] values)
    {
        w.Put((ushort)values.Length);
        for (int i = 0; i < values.Length; i++) values[i].Serialize(w);
    }

    /// <summary>
    /// Rejects a count that needs more than the remaining bytes before allocating: with 30 bytes
    /// left, 30 / 12 = 2, so a count of 3 throws FormatException while 2 is read. A zero count
    /// returns the shared empty array.
    /// </summary>
    internal static ControlEpoch[] Read(NetDataReader r)
    {
        int count = r.GetUShort();
        if (count > r.AvailableBytes / 12) throw new FormatException("Truncated control epochs");
        if (count == 0) return Array.Empty<ControlEpoch>();
        ControlEpoch[] values = new ControlEpoch[count];
        // values[i] names the array slot itself, so Deserialize mutates the stored struct in
        // place; calling it on a copy, such as a local or a list indexer result, would lose the
        // values.
        for (int i = 0; i < count; i++) values[i].Deserialize(r);
        return values;
    }

    /// <summary>
    /// Same bound check as Read, but reuses existing when its length equals the incoming count and
    /// overwrites its entries; null or any other length gets a fresh array. A zero count returns
    /// the shared empty array and drops existing, so callers must keep the returned array.
    /// </summary>
    internal static ControlEpoch[] ReadInto(NetDataReader r, ControlEpoch[] existing)
    {
        int count = r.GetUShort();
        if (count > r.AvailableBytes / 12) throw new FormatException("Truncated control epochs");
        if (count == 0) return Array.Empty<ControlEpoch>();
        ControlEpoch[] values = existing != null && existing.Length == count ? existing : new ControlEpoch[count];
        for (int i = 0; i < count; i++) values[i].Deserialize(r);
        return values;
    }
}

/// <summary>
/// Full control snapshot for one boat: parallel arrays of wheel inputs, rope lengths, node
/// rotations and wheel locks, plus per-rope and per-wheel ControlEpoch lists. Arrays start empty
/// rather than null because Serialize reads their Length directly.
/// </summary>
public sealed class ControlStateMsg : INetMessage, IBoatLayoutMessage
{
    public ushort BoatIndex = ushort.MaxValue;
    public uint Generation;   // guards a stale message citing a boat whose NetId was reused
    public uint LayoutHash;   // guards a well-formed state from a compatible-shaped but misordered scene
    public float[] WheelInputs = Array.Empty<float>();  // per wheel index
    public float[] Lengths = Array.Empty<float>();       // rope rest lengths
    public Quaternion[] Rotations = Array.Empty<Quaternion>();   // node rotations
    public bool[] WheelLocks = Array.Empty<bool>();   // per wheel index
    public ControlEpoch[] RopeEpochs = Array.Empty<ControlEpoch>(); public ControlEpoch[] WheelEpochs = Array.Empty<ControlEpoch>();
    public long Tick;
    public bool Reconcile;

    ushort IBoatLayoutMessage.LayoutBoat => BoatIndex;
    uint IBoatLayoutMessage.LayoutGeneration { get => Generation; set => Generation = value; }
    public MsgType Type => MsgType.ControlState;

    /// <summary>
    /// Each array goes as a ushort count followed by its elements, in the order wheel inputs,
    /// lengths, rotations, locks, then rope and wheel epochs.
    /// </summary>
    public void Serialize(NetDataWriter w)
    {
        w.Put(BoatIndex); w.Put(LayoutHash);
        if (Generation == 0) Generation = BoatGenerationBook.Session.Get(BoatIndex);
        w.Put(Generation); w.Put(Tick); w.Put(Reconcile);
        w.Put((ushort)WheelInputs.Length); foreach (float v in WheelInputs) w.Put(v);
        w.Put((ushort)Lengths.Length); for (int i = 0; i < Lengths.Length; i++) w.Put(Lengths[i]);
        w.Put((ushort)Rotations.Length); for (int i = 0; i < Rotations.Length; i++) w.PutQuaternion(Rotations[i]);
        w.Put((ushort)WheelLocks.Length); foreach (bool v in WheelLocks) w.Put(v);
        ControlEpoch.Write(w, RopeEpochs); ControlEpoch.Write(w, WheelEpochs);
    }

    /// <summary>
    /// Before each array, its count is checked against the remaining bytes using the element size:
    /// 4 for floats, 16 for quaternions, 1 for bools. For example, a rotation count of 5 with 70
    /// bytes left throws, since 70 / 16 = 4. Every call allocates new arrays.
    /// </summary>
    public void Deserialize(NetDataReader r)
    {
        BoatIndex = r.GetUShort(); LayoutHash = r.GetUInt(); Generation = r.GetUInt(); Tick = r.GetLong(); Reconcile = r.GetBool();
        int n = r.GetUShort();
        if (n > r.AvailableBytes / 4) throw new FormatException("Truncated wheel inputs");
        WheelInputs = new float[n]; for (int i = 0; i < n; i++) WheelInputs[i] = r.GetFloat();
        n = r.GetUShort();
        if (n > r.AvailableBytes / 4) throw new FormatException("Truncated rope lengths");
        Lengths = new float[n]; for (int i = 0; i < n; i++) Lengths[i] = r.GetFloat();
        n = r.GetUShort();
        if (n > r.AvailableBytes / 16) throw new FormatException("Truncated node rotations");
        Rotations = new Quaternion[n]; for (int i = 0; i < n; i++) Rotations[i] = r.GetQuaternion();
        n = r.GetUShort();
        // A bool takes one byte, so the bound is the remaining byte count itself.
        if (n > r.AvailableBytes) throw new FormatException("Truncated wheel locks");
        WheelLocks = new bool[n]; for (int i = 0; i < n; i++) WheelLocks[i] = r.GetBool();
        RopeEpochs = ControlEpoch.Read(r); WheelEpochs = ControlEpoch.Read(r);
    }

    /// <summary>
    /// Variant of Deserialize for a message object that is reused: each array is kept when its
    /// length matches the incoming count and is overwritten in place, otherwise it is replaced. An
    /// array taken from this object earlier can therefore change under its holder on the next call;
    /// Clone gives a copy that does not.
    /// </summary>
    internal void DeserializeInto(NetDataReader r)
    {
        BoatIndex = r.GetUShort(); LayoutHash = r.GetUInt(); Generation = r.GetUInt(); Tick = r.GetLong(); Reconcile = r.GetBool();
        int n = r.GetUShort();
        if (n > r.AvailableBytes / 4) throw new FormatException("Truncated wheel inputs");
        // A zero count switches to the shared empty array instead of allocating a new zero-length
        // one.
        if (WheelInputs == null || WheelInputs.Length != n) WheelInputs = n == 0 ? Array.Empty<float>() : new float[n];
        for (int i = 0; i < n; i++) WheelInputs[i] = r.GetFloat();

        n = r.GetUShort();
        if (n > r.AvailableBytes / 4) throw new FormatException("Truncated rope lengths");
        if (Lengths == null || Lengths.Length != n) Lengths = n == 0 ? Array.Empty<float>() : new float[n];
        for (int i = 0; i < n; i++) Lengths[i] = r.GetFloat();

        n = r.GetUShort();
        if (n > r.AvailableBytes / 16) throw new FormatException("Truncated node rotations");
        if (Rotations == null || Rotations.Length != n) Rotations = n == 0 ? Array.Empty<Quaternion>() : new Quaternion[n];
        for (int i = 0; i < n; i++) Rotations[i] = r.GetQuaternion();

        n = r.GetUShort();
        if (n > r.AvailableBytes) throw new FormatException("Truncated wheel locks");
        if (WheelLocks == null || WheelLocks.Length != n) WheelLocks = n == 0 ? Array.Empty<bool>() : new bool[n];
        for (int i = 0; i < n; i++) WheelLocks[i] = r.GetBool();

        RopeEpochs = ControlEpoch.ReadInto(r, RopeEpochs); WheelEpochs = ControlEpoch.ReadInto(r, WheelEpochs);
    }

    /// <summary>
    /// Copies every scalar and gives each array its own storage; the element types (float,
    /// Quaternion, bool, ControlEpoch) are all value types, so the clone shares no mutable state
    /// with this message and is untouched by a later DeserializeInto.
    /// </summary>
    internal ControlStateMsg Clone() => new ControlStateMsg
    {
        BoatIndex = BoatIndex, LayoutHash = LayoutHash, Generation = Generation, Tick = Tick, Reconcile = Reconcile,
        WheelInputs = CloneArray(WheelInputs), Lengths = CloneArray(Lengths), Rotations = CloneArray(Rotations), WheelLocks = CloneArray(WheelLocks),
        RopeEpochs = CloneArray(RopeEpochs), WheelEpochs = CloneArray(WheelEpochs),
    };

    /// <summary>
    /// Null and empty inputs both become the shared empty array, so a clone never holds a null
    /// array.
    /// </summary>
    private static T[] CloneArray<T>(T[] src)
    {
        if (src == null || src.Length == 0) return Array.Empty<T>();
        T[] result = new T[src.Length];
        Array.Copy(src, result, src.Length);
        return result;
    }
}

/// <summary>
/// Rope command for the entry at Index with a new Length, tagged with RequestId.
/// </summary>
public sealed class ControlRequestMsg : INetMessage, IBoatLayoutMessage
{
    public ushort BoatIndex = ushort.MaxValue;
    public uint Generation;
    public uint LayoutHash;
    public ushort Index;
    public uint RequestId;
    public float Length;
    // Optional capstan rotation sent with the rope command.
    public bool HasWinchRotation;
    public Quaternion WinchRotation;

    ushort IBoatLayoutMessage.LayoutBoat => BoatIndex;
    uint IBoatLayoutMessage.LayoutGeneration { get => Generation; set => Generation = value; }
    public MsgType Type => MsgType.ControlRequest;

    public void Serialize(NetDataWriter w)
    {
        w.Put(BoatIndex); w.Put(LayoutHash);
        if (Generation == 0) Generation = BoatGenerationBook.Session.Get(BoatIndex);
        w.Put(Generation); w.Put(Index); w.Put(RequestId); w.Put(Length);
        w.Put(HasWinchRotation);
        // When the flag is false no quaternion is written, and the reader fills WinchRotation with
        // Quaternion.identity, so the payload is one quaternion shorter.
        if (HasWinchRotation) w.PutQuaternion(WinchRotation);
    }

    public void Deserialize(NetDataReader r)
    {
        BoatIndex = r.GetUShort(); LayoutHash = r.GetUInt(); Generation = r.GetUInt(); Index = r.GetUShort(); RequestId = r.GetUInt(); Length = r.GetFloat();
        HasWinchRotation = r.GetBool(); WinchRotation = HasWinchRotation ? r.GetQuaternion() : Quaternion.identity;
    }
}

/// <summary>
/// Carries one steering Input for the entry at Index, tagged with RequestId, after the common boat
/// header.
/// </summary>
public sealed class SteerRequestMsg : INetMessage, IBoatLayoutMessage
{
    public ushort BoatIndex = ushort.MaxValue;
    public uint Generation;
    public uint LayoutHash;
    public ushort Index;
    public uint RequestId;
    public float Input;

    ushort IBoatLayoutMessage.LayoutBoat => BoatIndex;
    uint IBoatLayoutMessage.LayoutGeneration { get => Generation; set => Generation = value; }
    public MsgType Type => MsgType.SteerRequest;

    public void Serialize(NetDataWriter w)
    {
        w.Put(BoatIndex); w.Put(LayoutHash);
        if (Generation == 0) Generation = BoatGenerationBook.Session.Get(BoatIndex);
        w.Put(Generation); w.Put(Index); w.Put(RequestId); w.Put(Input);
    }

    public void Deserialize(NetDataReader r)
    {
        BoatIndex = r.GetUShort(); LayoutHash = r.GetUInt(); Generation = r.GetUInt(); Index = r.GetUShort(); RequestId = r.GetUInt(); Input = r.GetFloat();
    }
}

/// <summary>
/// Same layout as SteerRequestMsg, with the Locked flag written between RequestId and Input.
/// </summary>
public sealed class WheelLockRequestMsg : INetMessage, IBoatLayoutMessage
{
    public ushort BoatIndex = ushort.MaxValue;
    public uint Generation;
    public uint LayoutHash;
    public ushort Index;
    public uint RequestId;
    public bool Locked;
    public float Input;

    ushort IBoatLayoutMessage.LayoutBoat => BoatIndex;
    uint IBoatLayoutMessage.LayoutGeneration { get => Generation; set => Generation = value; }
    public MsgType Type => MsgType.WheelLockRequest;

    public void Serialize(NetDataWriter w)
    {
        w.Put(BoatIndex); w.Put(LayoutHash);
        if (Generation == 0) Generation = BoatGenerationBook.Session.Get(BoatIndex);
        w.Put(Generation); w.Put(Index); w.Put(RequestId); w.Put(Locked); w.Put(Input);
    }

    public void Deserialize(NetDataReader r)
    {
        BoatIndex = r.GetUShort(); LayoutHash = r.GetUInt(); Generation = r.GetUInt(); Index = r.GetUShort(); RequestId = r.GetUInt(); Locked = r.GetBool(); Input = r.GetFloat();
    }
}

/// <summary>
/// Reports mooring state at Index on one boat: Kind, dock position, squared length, the requester
/// and request it echoes, availability, the interaction flag, dock id and an Outcome.
/// </summary>
public sealed class MooringStateMsg : INetMessage, IBoatLayoutMessage
{
    public ushort BoatIndex = ushort.MaxValue;
    public uint Generation;
    public uint LayoutHash;
    public ushort Index;
    public MooringKind Kind;
    public Vector3 DockReal;
    public float LengthSq;
    public uint RequesterNetId;   // 0 = none
    public uint RequestId;        // echoes an applied request
    /// <summary>
    /// Defaults to true, so a new message reports state as available unless the sender clears it.
    /// </summary>
    public bool StateAvailable = true;
    public bool IsInteraction;
    public string DockId = "";
    public MooringOutcome Outcome;

    ushort IBoatLayoutMessage.LayoutBoat => BoatIndex;
    uint IBoatLayoutMessage.LayoutGeneration { get => Generation; set => Generation = value; }
    public MsgType Type => MsgType.MooringState;

    public void Serialize(NetDataWriter w)
    {
        w.Put(BoatIndex); w.Put(LayoutHash);
        if (Generation == 0) Generation = BoatGenerationBook.Session.Get(BoatIndex);
        // Kind and, at the end, Outcome each travel as a single byte cast from their enum.
        w.Put(Generation); w.Put(Index); w.Put((byte)Kind);
        w.PutVector3(DockReal); w.Put(LengthSq);
        w.Put(RequesterNetId); w.Put(RequestId); w.Put(StateAvailable);
        // DockId is the only variable-length field here, written as a string between IsInteraction
        // and Outcome.
        w.Put(IsInteraction); w.Put(DockId);
        w.Put((byte)Outcome);
    }

    public void Deserialize(NetDataReader r)
    {
        BoatIndex = r.GetUShort(); LayoutHash = r.GetUInt(); Generation = r.GetUInt(); Index = r.GetUShort(); Kind = (MooringKind)r.GetByte();
        DockReal = r.GetVector3(); LengthSq = r.GetFloat();
        RequesterNetId = r.GetUInt(); RequestId = r.GetUInt(); StateAvailable = r.GetBool();
        IsInteraction = r.GetBool(); DockId = r.GetString();
        Outcome = (MooringOutcome)r.GetByte();
    }
}

/// <summary>
/// Request form of mooring: the same header, index, kind, dock position and squared length, then
/// RequestId and DockId, with no requester, availability, interaction or outcome fields.
/// </summary>
public sealed class MooringRequestMsg : INetMessage, IBoatLayoutMessage
{
    public ushort BoatIndex = ushort.MaxValue;
    public uint Generation;
    public uint LayoutHash;
    public ushort Index;
    public MooringKind Kind;
    public Vector3 DockReal;
    public float LengthSq;
    public uint RequestId;
    public string DockId = "";

    ushort IBoatLayoutMessage.LayoutBoat => BoatIndex;
    uint IBoatLayoutMessage.LayoutGeneration { get => Generation; set => Generation = value; }
    public MsgType Type => MsgType.MooringRequest;

    public void Serialize(NetDataWriter w)
    {
        w.Put(BoatIndex); w.Put(LayoutHash);
        if (Generation == 0) Generation = BoatGenerationBook.Session.Get(BoatIndex);
        w.Put(Generation); w.Put(Index); w.Put((byte)Kind);
        w.PutVector3(DockReal); w.Put(LengthSq); w.Put(RequestId);
        w.Put(DockId);
    }

    public void Deserialize(NetDataReader r)
    {
        BoatIndex = r.GetUShort(); LayoutHash = r.GetUInt(); Generation = r.GetUInt(); Index = r.GetUShort(); Kind = (MooringKind)r.GetByte();
        DockReal = r.GetVector3(); LengthSq = r.GetFloat(); RequestId = r.GetUInt();
        DockId = r.GetString();
    }
}

/// <summary>
/// Shared body of the mooring carry request and state messages.
/// </summary>
public abstract class MooringCarryBody : INetMessage, IBoatLayoutMessage
{
    public ushort BoatIndex = ushort.MaxValue;
    public uint Generation, LayoutHash;
    public ushort Index;
    public byte Part;
    public MooringCarryAction Action;
    public bool Held, FromDock, LinkPending;
    public uint HolderNetId, Revision, Requester, RequestId;
    public CoordFrame Frame;
    public long Tick;
    public Vector3 Pos, Vel; public Quaternion Rot;

    ushort IBoatLayoutMessage.LayoutBoat => BoatIndex;
    uint IBoatLayoutMessage.LayoutGeneration { get => Generation; set => Generation = value; }
    public abstract MsgType Type { get; }

    /// <summary>
    /// Both subclasses use this one Serialize and Deserialize, so a carry request and a carry state
    /// have the same byte layout and differ only in the Type they report.
    /// </summary>
    public void Serialize(NetDataWriter w)
    {
        w.Put(BoatIndex); w.Put(LayoutHash);
        if (Generation == 0) Generation = BoatGenerationBook.Session.Get(BoatIndex);
        // Part is a raw byte and Action a byte cast from its enum; both come before the three
        // flags.
        w.Put(Generation); w.Put(Index); w.Put(Part); w.Put((byte)Action);
        w.Put(Held); w.Put(FromDock); w.Put(LinkPending);
        w.Put(HolderNetId); w.Put(Revision); w.Put(Requester); w.Put(RequestId);
        w.Put((byte)Frame); w.Put(Tick); w.PutVector3(Pos); w.PutQuaternion(Rot); w.PutVector3(Vel);
    }

    public void Deserialize(NetDataReader r)
    {
        BoatIndex = r.GetUShort(); LayoutHash = r.GetUInt(); Generation = r.GetUInt(); Index = r.GetUShort();
        Part = r.GetByte(); Action = (MooringCarryAction)r.GetByte(); Held = r.GetBool(); FromDock = r.GetBool(); LinkPending = r.GetBool();
        HolderNetId = r.GetUInt(); Revision = r.GetUInt(); Requester = r.GetUInt(); RequestId = r.GetUInt();
        Frame = (CoordFrame)r.GetByte(); Tick = r.GetLong();
        Pos = r.GetVector3(); Rot = r.GetQuaternion(); Vel = r.GetVector3();
    }
}

/// <summary>
/// Adds nothing but its Type.
/// </summary>
public sealed class MooringCarryRequestMsg : MooringCarryBody
{
    public override MsgType Type => MsgType.MooringCarryRequest;
}

public sealed class MooringCarryStateMsg : MooringCarryBody
{
    public override MsgType Type => MsgType.MooringCarryState;
}

/// <summary>
/// Damage snapshot for one boat: water level, hull damage, oakum, intake chunk and the sunk flag,
/// stamped with a Revision and Tick. Every field is fixed-size and read without validation.
/// </summary>
public sealed class BoatDamageStateMsg : INetMessage, IBoatLayoutMessage
{
    public ushort BoatIndex = ushort.MaxValue;
    public uint Generation, LayoutHash, Revision;
    public long Tick;
    public float WaterLevel, HullDamage, Oakum, WaterIntakeChunk;
    public bool Sunk;

    ushort IBoatLayoutMessage.LayoutBoat => BoatIndex;
    uint IBoatLayoutMessage.LayoutGeneration { get => Generation; set => Generation = value; }
    public MsgType Type => MsgType.BoatDamageState;

    public void Serialize(NetDataWriter w)
    {
        w.Put(BoatIndex); w.Put(LayoutHash);
        if (Generation == 0) Generation = BoatGenerationBook.Session.Get(BoatIndex);
        w.Put(Generation); w.Put(Revision); w.Put(Tick);
        w.Put(WaterLevel); w.Put(HullDamage); w.Put(Oakum); w.Put(WaterIntakeChunk); w.Put(Sunk);
    }

    public void Deserialize(NetDataReader r)
    {
        BoatIndex = r.GetUShort(); LayoutHash = r.GetUInt(); Generation = r.GetUInt(); Revision = r.GetUInt(); Tick = r.GetLong();
        WaterLevel = r.GetFloat(); HullDamage = r.GetFloat(); Oakum = r.GetFloat(); WaterIntakeChunk = r.GetFloat(); Sunk = r.GetBool();
    }
}

/// <summary>A one-shot control event.</summary>
public sealed class ControlEventMsg : INetMessage, IBoatLayoutMessage
{
    public ushort BoatIndex = ushort.MaxValue;
    public uint Generation;
    public uint LayoutHash;
    public ushort Index;
    public InteractKind Kind;
    public bool HatchOpen;

    ushort IBoatLayoutMessage.LayoutBoat => BoatIndex;
    uint IBoatLayoutMessage.LayoutGeneration { get => Generation; set => Generation = value; }
    public MsgType Type => MsgType.ControlEvent;

    /// <summary>
    /// HatchOpen is written for every Kind, and the reader always reads it, so the payload length
    /// is the same for all event kinds.
    /// </summary>
    public void Serialize(NetDataWriter w)
    {
        w.Put(BoatIndex); w.Put(LayoutHash);
        if (Generation == 0) Generation = BoatGenerationBook.Session.Get(BoatIndex);
        w.Put(Generation); w.Put(Index); w.Put((byte)Kind); w.Put(HatchOpen);
    }

    public void Deserialize(NetDataReader r)
    {
        BoatIndex = r.GetUShort(); LayoutHash = r.GetUInt(); Generation = r.GetUInt(); Index = r.GetUShort(); Kind = (InteractKind)r.GetByte(); HatchOpen = r.GetBool();
    }
}
