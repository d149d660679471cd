using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SailwindCoop.Runtime;
using SailwindCoop.Net;
using SailwindCoop.Sync;
using UnityEngine;

namespace SailwindCoop.Sync;

/// <summary>
/// Knocks the local player over when a loose item that is really moving
/// sweeps through their body.
///
/// While they are down, a physics capsule of the character's shape takes
/// the character's place. It is pushed and tipped the way the item was
/// going, and the character follows it. The main camera is tilted with the
/// body while it draws and is put back afterwards.
///
/// After a moment, Space stands the player up again where the body lies.
/// Leaving the game, losing the link or being moved by something else
/// also gets them up.
/// </summary>
public sealed class PlayerKnockdown {
    /// <summary>
    /// Speeds are in m/s, distances in metres, times in seconds. A hit needs the item's sweep
    /// within BodyRadius + ItemRadius = 0.55 m of the body's centre line.
    /// </summary>
    const float MinSpeed = 4f, MinAcross = 3f, MaxSpeed = 40f, WatchMetres = 5f,
        BodyRadius = 0.35f, ItemRadius = 0.2f, FeetBelow = 0.6f,
        OwnReleaseSeconds = 2f, MinDownSeconds = 1f, ImmuneSeconds = 1.5f,
        PushSpeed = 2.5f, TipSpeed = 3f, BodyMass = 70f, LostMetres = 4f,
        LieAngle = 45f;

    readonly CoopNet _net;
    /// <summary>
    /// _held is the item held at the last tick. _released is the item the player let go of, and it
    /// cannot knock them over until _releasedUntil.
    /// </summary>
    ShipItem _held, _released;
    ShipItem _suppressedItem;
    float _releasedUntil, _immuneUntil, _downAt, _suppressedUntil;
    /// <summary>
    /// -1 means no frame is suppressed; frame counts start at 0.
    /// </summary>
    int _suppressedFrame = -1;

    GameObject _body;
    Quaternion _bodyRot0;
    /// <summary>
    /// _startLocal stays fixed at the spot where the player went down. _placedLocal is updated on
    /// every tick, so a move made by other code shows up as a difference.
    /// </summary>
    Vector3 _startLocal, _placedLocal;

    static readonly FieldInfo ThrowPower = AccessTools.Field(typeof(GoPointer), "currentThrowPower");

    public bool Down => _body != null;

    /// <summary>
    /// Pos is in the parent's local space when the item has a parent, otherwise in CoordSpace's
    /// real space. Seen is the frame of the last sample, used to test that samples come from
    /// back-to-back frames.
    /// </summary>
    sealed class Track {
        public Transform Parent;
        public Vector3 Pos;
        public float Time;
        public int Seen;
    }

    readonly List<ShipItem> _loose = new List<ShipItem>();
    readonly Dictionary<ShipItem, Track> _tracks = new Dictionary<ShipItem, Track>();
    readonly List<ShipItem> _stale = new List<ShipItem>();
    /// <summary>
    /// A pointer in this set has already been released during this fall. The set is emptied on
    /// every fall and every get-up.
    /// </summary>
    readonly HashSet<GoPointer> _releasedPointers = new HashSet<GoPointer>();
    bool _hooked;

    // The main camera, tilted while it draws and put back after.
    bool _moved;
    Camera _movedCamera;
    Vector3 _savedPosition;
    Quaternion _savedRotation;

    SailwindCoop.Runtime.CoopLog.Repeat _report;

    public PlayerKnockdown(CoopNet net) { _net = net; }

    public bool Enabled = true;

    public void Tick() {
        // Putting the camera back first covers a frame where no postRender ran for it.
        PutBack(_movedCamera);

        // Down: keep the character still, count the time out, get up.
        if (_body != null) { TickDown(); return; }

        var coop = CoopBehaviour.Instance;
        var local = coop?.Players?.LocalPlayer;
        if (!Enabled || _net.State != LinkState.Connected || !CoordSpace.Ready
            || !GameState.playing || GameState.currentlyLoading
            || local == null || coop.Items == null) {
            // _held is reset here so that an item held before this pause is not taken as just
            // released when play resumes.
            _tracks.Clear();
            _held = null;
            return;
        }
        var camera = coop.Players.PickRenderCamera();
        if (camera == null) { _tracks.Clear(); _held = null; return; }

        WatchOwnRelease(coop.Items);

        float dt = Time.deltaTime;
        // With time stopped, deltaTime is zero, so no item can be moving.
        if (dt <= 0f) return;

        coop.Items.CollectLoose(_loose);
        if (_loose.Count == 0) {
            if (_tracks.Count > 0) _tracks.Clear();
            return;
        }

        int frame = Time.frameCount;
        float now = Time.time;
        var center = local.position;
        var up = local.up;
        // Lower end of the body; the camera is the upper end.
        var lo = center - up * (1.1f - 2f * BodyRadius);
        var camPos = camera.transform.position;
        bool standing = now >= _immuneUntil && CanFall(coop);

        Vector3 vel = Vector3.zero, hitAt = Vector3.zero;
        bool hit = false;

        for (int i = 0; i < _loose.Count; i++) {
            var item = _loose[i];
            var tr = item.transform;
            var p = tr.position;
            // Way out here it cannot reach the player.
            if ((p - center).sqrMagnitude > WatchMetres * WatchMetres) continue;

            var parent = tr.parent;
            // Local position of a parented item does not change when its parent moves, so a
            // carrying ship's motion does not read as item speed.
            var real = parent != null ? (Vector3)tr.localPosition : CoordSpace.LocalToReal(p);

            if (!_tracks.TryGetValue(item, out var track)) {
                _tracks[item] = new Track { Parent = parent, Pos = real, Time = now, Seen = frame };
                continue;
            }
            // A speed is only taken across two back-to-back frames. After a gap, the elapsed time
            // would not match the path the item took.
            if (track.Parent != parent || track.Seen != frame - 1) {
                // New, or gone for a moment: take the place it is in now.
                track.Parent = parent; track.Pos = real; track.Time = now; track.Seen = frame;
                continue;
            }

            float dtT = now - track.Time;
            // 1e-8 squared is 0.1 mm.
            if ((real - track.Pos).sqrMagnitude < 1e-8f || dtT <= 0f) {
                // At rest (or seen twice this frame): nothing to speak of.
                track.Seen = frame;
                continue;
            }

            // Where it was, in the same frame this one is in.
            var prev = parent != null ? parent.TransformPoint(track.Pos) : CoordSpace.RealToLocal(track.Pos);
            if ((p - prev).sqrMagnitude < 1e-8f) { track.Seen = frame; continue; }

            // Only the first hit in a tick counts. A suppressed item is exempt until the stored
            // time, or during the one suppressed frame.
            if (standing && !hit
                && !(item == _released && now < _releasedUntil)
                && !(item == _suppressedItem && (now < _suppressedUntil || frame == _suppressedFrame))) {
                // For example, 0.1 m in 0.02 s is 5 m/s, which is above MinSpeed. It still has to
                // move 3 m/s across the player's up, so an item dropping straight down does not
                // count.
                var v = (p - prev) / dtT;
                float speed = v.magnitude;
                if (speed >= MinSpeed && speed <= MaxSpeed
                    && Vector3.ProjectOnPlane(v, up).magnitude >= MinAcross) {
                    // The whole sweep since the last frame counts, so a fast
                    // swing cannot pass through the body between two frames.
                    var segment = SegmentDistance(prev, p, lo, camPos, out var near);
                    if (segment <= BodyRadius + ItemRadius) {
                        hit = true; vel = v; hitAt = near;
                        Plugin.Logger.LogInfo("[Knockdown] hit by '" + item.name + "' at " + speed.ToString("F1") + " m/s");
                    }
                }
            }

            // Remember where the item is now, whether or not it hit.
            track.Pos = real; track.Time = now; track.Seen = frame;
        }

        // This runs on every 32nd frame. Items beyond WatchMetres were skipped before Seen was
        // set, so their tracks go too.
        if ((frame & 31) == 0) Forget(frame);
        // Falling happens after the loop, so every track has been updated by then.
        if (hit) Fall(local, up, vel, hitAt);
    }

    /// <summary>
    /// Both kinds of suppression share one item, so the latest call replaces the earlier item.
    /// </summary>
    internal void SuppressHitThisFrame(ShipItem item) {
        _suppressedItem = item;
        _suppressedFrame = Time.frameCount;
    }

    internal void SuppressHit(ShipItem item, float seconds) {
        _suppressedItem = item;
        _suppressedUntil = Time.time + Mathf.Max(0f, seconds);
    }

    /// <summary>
    /// The caught item's track is dropped, so its next sample starts fresh instead of measuring the
    /// catch as speed.
    /// </summary>
    internal void NotifyCaught(ShipItem item) {
        if (item != null) {
            _tracks.Remove(item);
        }

        if (_suppressedItem == item) {
            _suppressedItem = null;
            _suppressedUntil = 0f;
            _suppressedFrame = -1;
        }

        // Immunity is only ever extended here, never shortened.
        _immuneUntil = Mathf.Max(_immuneUntil, Time.time + BodyRadius);
    }

    public void Clear() {
        if (_body != null) GetUp(true);
        _tracks.Clear();
        _held = null;
        _released = null;
        _suppressedItem = null;
        _suppressedUntil = 0f;
        _suppressedFrame = -1;
        // The camera is put back before the callbacks that would restore it are removed.
        PutBack(_movedCamera);
        if (_hooked) {
            Camera.onPreCull -= Show;
            Camera.onPostRender -= PutBack;
            _hooked = false;
        }
    }

    /// <summary>
    /// An item the player has just let go of does not knock them over
    /// for a short while.
    /// </summary>
    void WatchOwnRelease(ItemSync items) {
        var held = items.LocalHeldItem;
        // Any change away from a held item counts as a release, including a switch straight to
        // another item.
        if (_held != null && held != _held) {
            _released = _held;
            _releasedUntil = Time.time + OwnReleaseSeconds;
        }
        _held = held;
    }

    /// <summary>Drops the tracks of items not seen this frame.</summary>
    void Forget(int frame) {
        if (_tracks.Count == 0) return;

        _stale.Clear();
        foreach (var pair in _tracks) {
            // A key that compares equal to null is dropped along with items not seen this frame.
            if (pair.Key == null || pair.Value.Seen != frame) _stale.Add(pair.Key);
        }
        foreach (var item in _stale) {
            _tracks.Remove(item);
        }
    }

    /// <summary>
    /// Whether something else still holds the player: the bed, sleep,
    /// recovery or the host's pause.
    /// </summary>
    static bool Held() =>
        GameState.inBed != null || GameState.sleeping || GameState.recovering
        // The coop's own sleep holds them the same way.
        || (SleepSync.Instance != null && SleepSync.Instance.ClientAsleep)
        // So does the host's pause.
        || (CoopBehaviour.Instance?.HostPause != null && CoopBehaviour.Instance.HostPause.Frozen);

    /// <summary>
    /// While the player is down, whatever each pointer holds is dropped,
    /// once per fall and with no throw power, and its click is released.
    /// Returns whether the player is down.
    /// </summary>
    internal bool HandlePointer(GoPointer pointer) {
        if (_body == null) return false;

        // HashSet.Add returns false for a pointer already released, which limits each pointer to
        // one release per fall.
        if (pointer != null && _releasedPointers.Add(pointer)) {
            ReleasePointer(pointer);
        }

        if (HelmVRCompat.TryGetHands(out var left, out var right)) {
            if (left != null && _releasedPointers.Add(left)) {
                ReleasePointer(left);
            }

            if (right != null && _releasedPointers.Add(right)) {
                ReleasePointer(right);
            }
        }

        return true;
    }

    void ReleasePointer(GoPointer pointer) {
        if (pointer == null) return;

        try {
            var held = pointer.GetHeldItem();
            if (held != null) {
                // This is recorded so the dropped item cannot knock the player over again. A held
                // object that is not a ShipItem leaves this null.
                _released = held as ShipItem;
                _releasedUntil = Time.time + OwnReleaseSeconds;
                // Throw power is zeroed before the drop, so the item falls rather than being
                // thrown.
                ThrowPower?.SetValue(pointer, 0f);
                held.OnDrop();
                pointer.DropItem();
            }

            InputScopePatches.ReleaseClick(pointer);
        } catch (Exception e) {
            Plugin.Logger.ReportError("[Knockdown] could not let go", e.Message, ref _report);
        }
    }

    static bool CanFall(CoopBehaviour coop) {
        // Until the game has set the character up there is nothing to push around.
        if (Refs.charController == null || !Refs.charController.enabled) return false;
        // In bed, asleep, in a menu or at the boat camera: the player is
        // not standing about.
        if (GameState.inBed != null || GameState.sleeping || GameState.inCursorMenu
            || BoatCamera.on) return false;
        if (PlayerSwimming.swimming) return false;
        // Asleep in the coop's own sleep.
        if (SleepSync.Instance != null && SleepSync.Instance.ClientAsleep) return false;
        // The host's pause stands everybody still.
        if (coop.HostPause != null && coop.HostPause.Frozen) return false;
        // The dice close-up holds the game still too.
        if (coop.Dice?.Input?.CloseUp != null && coop.Dice.Input.CloseUp.Active) return false;
        return true;
    }

    /// <summary>
    /// Takes control from the player and puts a physics capsule of the
    /// character's shape where the character is, pushed and tipped the way
    /// the item was going, then hooks the camera tilt.
    /// </summary>
    void Fall(Transform player, Vector3 up, Vector3 vel, Vector3 hitAt) {
        try {
            var cc = Refs.charController.transform;
            var charCtrl = Refs.charController;
            var parent = cc.parent;

            // Control is taken away before the body exists, so the character cannot move off its
            // spot.
            Refs.SetPlayerControl(false);

            _body = new GameObject("CoopKnockedBody") { layer = cc.gameObject.layer };
            var t = _body.transform;
            // worldPositionStays is false, so the copied local values put the body exactly where
            // the character is, in the same parent.
            t.SetParent(parent, false);
            t.localPosition = cc.localPosition;
            t.localRotation = cc.localRotation;
            t.localScale = cc.localScale;

            // The same shape as the character controller.
            var capsule = _body.AddComponent<CapsuleCollider>();
            capsule.center = charCtrl.center;
            capsule.height = charCtrl.height;
            capsule.radius = charCtrl.radius;
            // A value of 1 is the Y axis, matching the character controller's upright capsule.
            capsule.direction = 1;
            capsule.material = new PhysicMaterial("CoopKnockedBody") {
                dynamicFriction = FeetBelow, staticFriction = 0.7f, bounciness = 0f,
                frictionCombine = PhysicMaterialCombine.Average,
                bounceCombine = PhysicMaterialCombine.Minimum
            };

            // The body does not collide with the character's own colliders.
            foreach (var other in cc.GetComponentsInChildren<Collider>()) {
                if (other.enabled) Physics.IgnoreCollision(capsule, other);
            }

            var body = _body.AddComponent<Rigidbody>();
            body.mass = BodyMass;
            body.drag = 0.1f;
            body.angularDrag = 1f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous detection keeps a fast-pushed body from passing through thin colliders.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            // A push along the item's way across the body, at the point it
            // came in, and a tip over toward it; both turned from the
            // player's frame into the body's.
            var shuttle = Rot(parent) * Quaternion.Inverse(Rot(player.parent));
            // MinAcross guarantees at least 3 m/s across up, so this never normalises a zero
            // vector.
            var horiz = Vector3.ProjectOnPlane(vel, up).normalized;
            var local = shuttle * horiz;
            var localUp = shuttle * up;
            var along = t.position + shuttle * (hitAt - player.position);
            // The impulse is mass × speed: 70 × 2.5 = 175 N·s, or about 2.5 m/s for the 70 kg
            // body. Hitting off-centre turns part of it into spin.
            body.AddForceAtPosition(local * PushSpeed * BodyMass, along, ForceMode.Impulse);
            // Up and the push direction are perpendicular unit vectors, so the cross product has
            // length 1. The top tips toward the push at 3 rad/s, whatever the mass.
            body.AddTorque(Vector3.Cross(localUp, local) * TipSpeed, ForceMode.VelocityChange);

            // This rotation is the zero point for the camera tilt.
            _bodyRot0 = t.localRotation;
            _downAt = Time.time;

            // Where the character went down.
            _placedLocal = _startLocal = cc.localPosition;

            _tracks.Clear();
            _releasedPointers.Clear();

            // The callbacks are added once, and only Clear removes them.
            if (!_hooked) {
                Camera.onPreCull += Show;
                Camera.onPostRender += PutBack;
                _hooked = true;
            }

            Plugin.Logger.LogInfo("[Knockdown] down; Space gets up");
        } catch (Exception e) {
            Plugin.Logger.ReportError("[Knockdown] could not knock the player down", e.Message, ref _report);
            // On failure the player gets up where they stand, without being placed.
            if (_body != null) GetUp(false);
        }
    }

    void TickDown() {
        try {
            var t = Refs.charController != null ? Refs.charController.transform : null;
            var body = _body.transform;

            // Moved by something else: leave the player where they are.
            if (t == null || t.parent != body.parent || (t.localPosition - _placedLocal).sqrMagnitude > 0.01f) {
                GetUp(false);
                return;
            }

            // During the host's pause the body is left alone, and Space does nothing.
            if (CoopBehaviour.Instance?.HostPause?.Frozen ?? false) return;

            if (_net.State != LinkState.Connected || !GameState.playing || GameState.currentlyLoading || Held()) {
                GetUp(true);
                return;
            }

            // Fallen too far below where they went down: put them back there.
            if (Vector3.Dot(_startLocal - body.localPosition, Vector3.up) > LostMetres) {
                body.localPosition = _startLocal;
                GetUp(true);
                return;
            }

            // Keep the character where the body lies, taking control away
            // again if something gave it back.
            if (t.GetComponent<CharacterController>().enabled) Refs.SetPlayerControl(false);
            // This is recorded so the next tick can tell this placement from a move made
            // elsewhere.
            t.localPosition = _placedLocal = body.localPosition;

            // After a moment, Space gets them up.
            if (!CoopKeybinds.SuppressGameplayInput && !GameState.inCursorMenu
                && Time.time - _downAt >= MinDownSeconds && Input.GetKeyDown(KeyCode.Space)) GetUp(true);
        } catch (Exception e) {
            Plugin.Logger.ReportError("[Knockdown] could not drive the fallen body", e.Message, ref _report);
            GetUp(false);
        }
    }

    /// <summary>
    /// Removes the body and, when asked to place them, stands the character
    /// up where the body's capsule is. Then control goes back to the player
    /// unless a pause or something else still holds them.
    /// </summary>
    void GetUp(bool place) {
        try {
            var t = Refs.charController != null ? Refs.charController.transform : null;
            var charCtrl = Refs.charController;
            // Both positions are local, so placing only works while the character and the body
            // share a parent.
            if (place && t != null && charCtrl != null && _body != null && t.parent == _body.transform.parent) {
                // The character's centre goes where the body's centre is,
                // raised by the straight part of the capsule and a little more.
                var body = _body.transform;
                var center = body.localPosition
                    + (Vector3)(body.localRotation * Vector3.Scale(body.localScale, charCtrl.center));
                // For example, height 2 and radius 0.5 give 0.5, so the character stands 0.55 m
                // above the body's centre at scale 1.
                float standHalf = Mathf.Max(0f, charCtrl.height * 0.5f - charCtrl.radius);
                float drop = standHalf * body.localScale.y + 0.05f;
                t.localPosition = (Vector3)center
                    - (Vector3)(t.localRotation * Vector3.Scale(t.localScale, charCtrl.center))
                    + Vector3.up * drop;
            }
        } catch (Exception e) {
            Plugin.Logger.ReportError("[Knockdown] could not stand the player up", e.Message, ref _report);
        }

        // Destroy finishes at the end of the frame, but _body is cleared now so Down reads false
        // at once.
        if (_body != null) UnityEngine.Object.Destroy(_body);
        _body = null;
        _immuneUntil = Time.time + ImmuneSeconds;
        _releasedPointers.Clear();

        try {
            var coop = CoopBehaviour.Instance;
            var pause = coop?.HostPause;
            // A running pause hands control back itself when it ends. Otherwise control returns
            // only if nothing else holds the player.
            if (pause != null && (pause.Frozen || (coop.Pause?.Active ?? false))) {
                // A pause still holds the player: it gives control back
                // when it ends.
                pause.RestoreControlWhenReady();
            } else if (!Held()) {
                Refs.SetPlayerControl(true);
            }
        } catch (Exception e) {
            Plugin.Logger.ReportError("[Knockdown] could not give control back", e.Message, ref _report);
        }

        Plugin.Logger.LogInfo("[Knockdown] up");
    }

    /// <summary>The distance between the closest points of two segments.</summary>
    internal static float SegmentDistance(Vector3 a, Vector3 b, Vector3 c, Vector3 d, out Vector3 onCd) {
        // s is the fraction along ab and u along cd, both clamped to 0..1. Near-parallel segments
        // start from s = 0, and u and then s are solved again from each other. Example:
        // (-1,0,0)-(1,0,0) against (0,-1,1)-(0,1,1) gives s = u = 0.5 and a distance of 1.
        var ab = b - a;
        var cd = d - c;
        var ac = a - c;
        float aa = Vector3.Dot(ab, ab), cdcd = Vector3.Dot(cd, cd);
        float abcd = Vector3.Dot(ab, cd), acab = Vector3.Dot(ab, ac), acCd = Vector3.Dot(cd, ac);
        float den = aa * cdcd - abcd * abcd;
        float s = den > 1e-6f ? Mathf.Clamp01((abcd * acCd - cdcd * acab) / den) : 0f;
        float u = cdcd > 1e-6f ? Mathf.Clamp01((abcd * s + acCd) / cdcd) : 0f;
        s = aa > 1e-6f ? Mathf.Clamp01((abcd * u - acab) / aa) : 0f;
        onCd = c + cd * u;
        return Vector3.Distance(a + ab * s, onCd);
    }

    /// <summary>
    /// While the player lies down (the body tipped at least LieAngle from
    /// up): where the eyes are, tilted with the body, and which way the
    /// feet point.
    /// </summary>
    internal bool TryLying(out Vector3 head, out Vector3 feetDir) {
        head = feetDir = Vector3.zero;
        if (_body == null) return false;

        var coop = CoopBehaviour.Instance;
        var player = coop?.Players?.LocalPlayer;
        var camera = coop?.Players?.PickRenderCamera();
        if (player == null || camera == null) return false;

        var parentRot = player.parent != null ? player.parent.rotation : Quaternion.identity;
        var dir = parentRot * (_body.transform.localRotation * Vector3.up);
        // Below LieAngle the body still counts as upright, so the head is not tilted.
        if (Vector3.Angle(dir, parentRot * Vector3.up) < LieAngle) return false;

        var tilt = Tilt(player);

        // The camera turned about the player the way the body has turned.
        head = player.position + tilt * (camera.transform.position - player.position);

        // Down the body, from its top.
        feetDir = -dir;
        return true;
    }

    Quaternion Tilt(Transform player) {
        var parentRot = Rot(player.parent);
        var turn = _body.transform.localRotation * Quaternion.Inverse(_bodyRot0);
        // The body's turn since it went down is local to its parent. Conjugating by the parent's
        // rotation applies the same turn in world space.
        return parentRot * turn * Quaternion.Inverse(parentRot);
    }

    void Show(Camera camera) {
        try {
            // Only the main camera and only while down: the preCull
            // callback runs for every camera.
            if (_moved || _body == null || camera != Camera.main) return;

            var player = CoopBehaviour.Instance?.Players?.LocalPlayer;
            if (player == null) return;

            var t = camera.transform;
            _savedPosition = t.localPosition;
            _savedRotation = t.localRotation;
            _movedCamera = camera;
            _moved = true;

            var tilt = Tilt(player);
            t.SetPositionAndRotation(player.position + tilt * (t.position - player.position), tilt * t.rotation);
        } catch (Exception e) {
            Plugin.Logger.ReportError("[Knockdown] camera", e.Message, ref _report);
        }
    }

    // Show moves the main camera in its preCull and this puts it back in
    // its postRender; Tick calls it as well, for a frame with no render
    // pass for it.
    void PutBack(Camera camera) {
        // Only the camera that was moved is restored, and only from the local pose saved for it.
        if (!_moved || camera != _movedCamera) return;
        _moved = false;
        if (_movedCamera != null) {
            _movedCamera.transform.localPosition = _savedPosition;
            _movedCamera.transform.localRotation = _savedRotation;
        }
        _movedCamera = null;
    }

    static Quaternion Rot(Transform t) => t != null ? t.rotation : Quaternion.identity;
}
