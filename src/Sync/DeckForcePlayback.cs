/*
 * Carries deck forces as hull-relative impulse batches and replays them on a rigidbody over time.
 * Accumulate folds a world-space force and its application point into a DeckForceBatch, and Write
 * copies the batch into a request. On the receiving side, Enqueue files each request into a stream
 * keyed by actor, hull, body and oar id. Once per step, Apply advances every stream's
 * DeckForceTimeline by dt and turns the hull-local impulses back into world space. A stream ends
 * when its hull or body is destroyed, after 0.25 s with nothing queued, or through RemoveActor or
 * RemoveBoat. Finished keys are gathered in _finished and removed after the loop.
 */
using UnityEngine;

namespace SailwindCoop.Sync;

internal sealed class DeckForcePlayback
{
    internal static void Accumulate(ref DeckForceBatch batch, Transform hull,
                                    Rigidbody body, Vector3 force,
                                    Vector3 point, float dt)
    {
        // The force and its lever arm from the centre of mass are stored in hull-local space, so
        // replaying them with TransformDirection follows the hull's current rotation.
        batch.Add(hull.InverseTransformDirection(force),
                  hull.InverseTransformDirection(point - body.worldCenterOfMass),
                  dt);
    }

    // Oars, crew and fenders may legitimately push the same hull concurrently.
    // Preserve each timeline rather than imposing a false mutual exclusion.
    private readonly struct StreamKey : System.IEquatable<StreamKey>
    {
        internal readonly uint Actor;
        internal readonly Transform Hull;
        internal readonly Rigidbody Body;
        internal readonly int OarId;
        internal StreamKey(uint actor, Transform hull, Rigidbody body, int oarId)
        {
            Actor = actor;
            Hull = hull;
            Body = body;
            OarId = oarId;
        }
        public bool Equals(StreamKey other) =>
            Actor == other.Actor && ReferenceEquals(Hull, other.Hull)
            && ReferenceEquals(Body, other.Body) && OarId == other.OarId;
        public override bool Equals(object obj) =>
            obj is StreamKey k && Equals(k);
        /// <summary>
        /// The hash combines the same four fields that Equals compares, using a 397 multiplier,
        /// with the hull and body hashed as object references.
        /// </summary>
        public override int GetHashCode() =>
            (((int)Actor * 397 ^ ((object)Hull).GetHashCode()) * 397
             ^ ((object)Body).GetHashCode()) * 397 ^ OarId;
    }
    private sealed class Stream
    {
        internal float OarMaxSpeed; // zero for non-oar streams
        internal ushort BoatIndex;
        internal float IdleSeconds;
        internal readonly DeckForceTimeline Timeline = new DeckForceTimeline();
        /// <summary>
        /// A new stream waits for 0.04 s of non-empty steps before playing, so a small backlog
        /// builds first; at dt 0.02 that is two steps.
        /// </summary>
        internal float StartDelay = 0.04f;
    }
    private readonly System.Collections.Generic.Dictionary<StreamKey, Stream>
        _streams = new System.Collections.Generic.Dictionary<StreamKey, Stream>();
    private readonly System.Collections.Generic.List<StreamKey> _finished
        = new System.Collections.Generic.List<StreamKey>();

    internal void Enqueue(uint actor, Transform hull, Rigidbody body,
                          SailwindCoop.Net.DeckForceRequest msg,
                          ShipItemOar oar = null)
    {
        // Written as !(x > 0), this check also rejects NaN.
        if (!(msg.Seconds > 0f))
            return;
        // Messages that are not oar strokes use oar id 0, so all of them from one actor on one
        // hull and body share a single stream.
        var key = new StreamKey(actor, hull, body,
            msg is SailwindCoop.Net.OarStrokeMsg oarPacket
                ? oarPacket.InstanceId : 0);
        if (!_streams.TryGetValue(key, out var stream))
            _streams[key] = stream = new Stream { BoatIndex = msg.BoatIndex };
        if (oar != null)
            stream.OarMaxSpeed = oar.maxBoatSpeed;
        stream.Timeline.Enqueue(new DeckForceBatch
        {
            Seconds = msg.Seconds,
            Linear = msg.LinearImpulse,
            Angular = msg.AngularImpulse
        });
    }

    /// Apply queued forces; the bounded playback rate absorbs late strokes.
    internal void Apply(float dt)
    {
        foreach (var pair in _streams)
        {
            var key = pair.Key;
            var stream = pair.Value;
            if (key.Hull == null || key.Body == null)
            {
                _finished.Add(key);
                continue;
            }
            // While a boat is suspended, its queue, idle timer and start delay are all frozen.
            if (ShipyardSync.Suspended(stream.BoatIndex))
                continue;
            if (stream.Timeline.Empty)
            {
                stream.IdleSeconds += dt;
                // After 0.25 s with nothing queued the stream is dropped, and a later packet
                // starts a fresh stream with a new start delay.
                if (stream.IdleSeconds >= 0.25f)
                    _finished.Add(key);
                continue;
            }
            stream.IdleSeconds = 0f;
            if (stream.StartDelay > 0f)
            {
                stream.StartDelay -= dt;
                continue;
            }
            stream.Timeline.Advance(dt, out var linear, out var angular);
            // Oar impulses are scaled by dt and by how far the body's speed is below OarMaxSpeed.
            // For example, with a max of 4 and a speed of 1, InverseLerp gives 0.75.
            float scale = key.OarId != 0
                ? dt * Mathf.InverseLerp(stream.OarMaxSpeed, 0f,
                                          key.Body.velocity.magnitude)
                : 1f;
            key.Body.AddForce(key.Hull.TransformDirection(linear) * scale,
                              ForceMode.Impulse);
            key.Body.AddTorque(key.Hull.TransformDirection(angular) * scale,
                               ForceMode.Impulse);
        }
        RemoveFinished();
    }

    internal void RemoveActor(uint actor)
    {
        // Keys are only collected here, because removing them while enumerating would throw.
        foreach (var key in _streams.Keys)
            if (key.Actor == actor) _finished.Add(key);
        RemoveFinished();
    }

    internal void RemoveBoat(ushort boat)
    {
        foreach (var pair in _streams)
            if (pair.Value.BoatIndex == boat) _finished.Add(pair.Key);
        RemoveFinished();
    }

    private void RemoveFinished()
    {
        foreach (var key in _finished)
            _streams.Remove(key);
        _finished.Clear();
    }

    internal void Clear() { _streams.Clear(); _finished.Clear(); }
}

/// One bounded, strictly ordered force packet occurring this physics step.
internal struct DeckForceBatch
{
    internal Vector3 Linear;
    internal Vector3 Angular;
    internal float Seconds;
    internal void Add(Vector3 force, Vector3 lever, float dt)
    {
        // For example, a force (0,0,10) over dt 0.02 gives an impulse of (0,0,0.2), and the torque
        // is lever × impulse.
        var impulse = force * dt;
        Linear += impulse;
        Angular += Vector3.Cross(lever, impulse);
        Seconds += dt;
    }
    internal void Write(SailwindCoop.Net.DeckForceRequest msg)
    {
        msg.LinearImpulse = Linear;
        msg.AngularImpulse = Angular;
        msg.Seconds = Seconds;
    }

    internal float Take(float budget, ref Vector3 linear, ref Vector3 angular)
    {
        // If the batch fits within the budget, all of it is consumed and the struct resets to
        // zero.
        if (Seconds <= budget)
        {
            float all = Seconds;
            linear += Linear;
            angular += Angular;
            this = new DeckForceBatch();
            return all;
        }
        // A partial take is proportional. With Seconds 0.1 and a budget of 0.04, the fraction is
        // 0.4: 40% of the impulse is taken and 0.06 s remains.
        float fraction = budget / Seconds;
        var l = Linear * fraction;
        var a = Angular * fraction;
        linear += l;
        angular += a;
        Linear -= l;
        Angular -= a;
        Seconds -= budget;
        return budget;
    }
}

/// Local fixed steps may have variable duration; consume payloads by time.
internal sealed class DeckForceTimeline
{
    private readonly System.Collections.Generic.Queue<DeckForceBatch> _pending
        = new System.Collections.Generic.Queue<DeckForceBatch>();
    private DeckForceBatch _current;
    private float _seconds;
    /// <summary>
    /// A zero Seconds on the current batch marks it as consumed.
    /// </summary>
    internal bool Empty => _current.Seconds == 0f && _pending.Count == 0;

    internal void Enqueue(DeckForceBatch batch)
    {
        _pending.Enqueue(batch);
        _seconds += batch.Seconds;
    }

    internal void Advance(float dt, out Vector3 linear, out Vector3 angular)
    {
        // Spend a backlog more quickly, at most at twice the normal rate.
        float remaining = Mathf.Lerp(1f, 2f, (_seconds - 0.12f) / 0.30f);
        linear = Vector3.zero;
        angular = Vector3.zero;
        float budget = dt * remaining;
        // The loop continues across batch boundaries until the step's time budget is spent.
        while (budget > 0f)
        {
            if (_current.Seconds == 0f)
            {
                if (_pending.Count == 0)
                    break;
                _current = _pending.Dequeue();
            }
            float used = _current.Take(budget, ref linear, ref angular);
            budget -= used;
            _seconds -= used;
        }
        // Resetting _seconds when the timeline is empty discards float drift.
        if (Empty) _seconds = 0f;
    }
}

/// Holds a target level and converges a toggle-only control towards it.
internal sealed class DeferredToggle
{
    /// <summary>
    /// Receive overwrites Target, while HasInteraction stays true once any received call has set
    /// it.
    /// </summary>
    public bool Target { get; set; }
    public bool HasInteraction { get; private set; }

    public void Receive(bool target, bool interaction)
    {
        Target = target;
        HasInteraction |= interaction;
    }

    /// True once the value read back matches the target.
    public bool TryApply(System.Func<bool> read, System.Action activate)
    {
        // If the value already matches, activate is not called. Otherwise it is called exactly
        // once and the value is read again; false means the control has not yet reached the
        // target.
        if (read() == Target)
            return true;
        activate();
        return read() == Target;
    }
}
