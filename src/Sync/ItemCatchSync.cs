/*
 * Tracks fast-moving loose items near the local camera and lets the local player grab one out of
 * the air. Tick runs every frame. HandlePointer is called for a specific pointer. Both share one
 * state: a per-frame track table of each nearby item's position and speed, a short catch window
 * opened by a grab press, and a pending catch chosen by EvaluateCatchWindow. While the window is
 * open, the lowest-scoring catchable item with a clear line of sight becomes the pending catch and
 * triggers a reach animation. HandlePointer turns a pending catch no older than one frame into a
 * real pickup through ExecuteCatch, and any blocking game state resets tracks and window.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>Mid-air catches for any tossable loose item: a crewmate's throw or the local player's own toss.
    /// A short window opens on the grab press; the best catchable item in reach is taken into the hand.</summary>
    public sealed class ItemCatchSync
    {
        /// <summary>
        /// Items farther than this from the camera are neither tracked nor considered; it is
        /// compared squared, so 5.5 m becomes 30.25.
        /// </summary>
        private const float WatchMetres = 5.5f;
        /// <summary>
        /// Layer mask for the line-of-sight cast; HasLineOfSight removes the local player's own
        /// layer from it at use.
        /// </summary>
        private const int LineOfSightMask = -67713045;
        private readonly CoopNet _net;
        /// <summary>
        /// Desktop pointer, cached by DesktopPointer or taken from HandlePointer when no VR hands
        /// exist.
        /// </summary>
        private GoPointer _gp;
        /// <summary>
        /// Unscaled time before which a failed pointer search is not retried.
        /// </summary>
        private float _gpRetryAt;
        /// <summary>
        /// _held is the item the local player held at the last check; when that changes, the old
        /// item becomes _released, the player's own toss.
        /// </summary>
        private ShipItem _held, _released;
        private float _releasedAt;
        /// <summary>
        /// Pointer that opened the catch window; each grab press sets _windowUntil 0.28 s ahead in
        /// unscaled time.
        /// </summary>
        private GoPointer _windowPointer;
        private float _windowUntil;
        /// <summary>
        /// Item chosen by EvaluateCatchWindow and its frame; it stays valid that frame and the
        /// next, e.g. chosen at frame 100, usable at 101, dropped at 102.
        /// </summary>
        private ShipItem _pendingCatch;
        private int _pendingCatchFrame;
        /// <summary>
        /// Unscaled time of the last reach animation, used to limit approach reaches to one per 0.2
        /// s.
        /// </summary>
        private float _lastReachAt;
        /// <summary>
        /// Builds a fast accessor for a private GoPointer field, or returns null if Harmony cannot,
        /// so the accessors fall back to the FieldInfo values below.
        /// </summary>
        private static AccessTools.FieldRef<GoPointer, GoPointerButton> InitPointerFieldRef(string name)
        { try { return AccessTools.FieldRefAccess<GoPointer, GoPointerButton>(name); } catch { return null; } }
        private static readonly AccessTools.FieldRef<GoPointer, GoPointerButton> RefPointed = InitPointerFieldRef("pointedAtButton");
        private static readonly AccessTools.FieldRef<GoPointer, GoPointerButton> RefSticky = InitPointerFieldRef("stickyClickedButton");
        private static readonly AccessTools.FieldRef<GoPointer, GoPointerButton> RefClicked = InitPointerFieldRef("clickedButton");
        private static readonly FieldInfo FieldPointed = AccessTools.Field(typeof(GoPointer), "pointedAtButton");
        private static readonly FieldInfo FieldSticky = AccessTools.Field(typeof(GoPointer), "stickyClickedButton");
        private static readonly FieldInfo FieldClicked = AccessTools.Field(typeof(GoPointer), "clickedButton");
        /// <summary>
        /// _loose is refilled from ItemSync on each tracked frame; _stale is scratch space for
        /// Forget.
        /// </summary>
        private readonly List<ShipItem> _loose = new List<ShipItem>();
        private readonly Dictionary<ShipItem, Track> _tracks = new Dictionary<ShipItem, Track>();
        private readonly List<ShipItem> _stale = new List<ShipItem>();
        /// <summary>
        /// Frame guards so tracking and evaluation run at most once per frame, whichever of Tick or
        /// HandlePointer gets there first.
        /// </summary>
        private int _lastTrackFrame = -1, _lastEvalFrame = -1;
        public bool Enabled = true;

        public ItemCatchSync(CoopNet net) { _net = net; }

        public void Tick()
        {
            var cb = Runtime.CoopBehaviour.Instance;
            if (cb == null) return;
            if (Plugin.Cfg != null) Enabled = Plugin.Cfg.CatchThrownItems.Value;
            // A blocked state drops all velocity history, so tracking restarts at zero speed once
            // catching is possible again.
            if (!CanCatchNow(cb)) { _tracks.Clear(); _held = null; _pendingCatch = null; _windowUntil = 0f; _windowPointer = null; return; }
            var cam = cb.Players?.PickRenderCamera();
            if (cam == null) { _tracks.Clear(); _held = null; _pendingCatch = null; _windowUntil = 0f; _windowPointer = null; return; }
            // Runs before the pause check, so a release is still recorded on a paused frame.
            WatchOwnRelease(cb.Items);
            if (_pendingCatch != null && Time.frameCount - _pendingCatchFrame > 1) _pendingCatch = null;
            if (Time.deltaTime <= 0f) return; // first paused frame after resume
            UpdateTracks(cb.Items, cam.transform.position);
            // A hand already holding something cannot catch, so the window closes.
            if (cb.Items.HasLocalHeldPickupable) { ClearCatchWindow(); return; }
            GoPointer leftPointer, rightPointer;
            // With VR hands the right hand is checked first; a left press opens the window only if
            // the right was not pressed this frame.
            if (HelmVRCompat.TryGetHands(out leftPointer, out rightPointer))
            {
                if (IsPointerFree(rightPointer) && rightPointer.MainButtonDown())
                {
                    if (IsPointerAvailableForCatch(rightPointer)) { _windowUntil = Time.unscaledTime + 0.28f; _windowPointer = rightPointer; }
                    else ClearCatchWindow();
                }
                else if (IsPointerFree(leftPointer) && leftPointer.MainButtonDown())
                {
                    if (IsPointerAvailableForCatch(leftPointer)) { _windowUntil = Time.unscaledTime + 0.28f; _windowPointer = leftPointer; }
                    else ClearCatchWindow();
                }
                // The window closes as soon as its hand grabs or clicks something else.
                if (_windowPointer != null && !IsPointerFree(_windowPointer)) ClearCatchWindow();
            }
            else
            {
                var mouse = DesktopPointer();
                // On desktop the Interact key is the grab press, ignored while a cursor menu is
                // open.
                if (!IsPointerFree(mouse)) ClearCatchWindow();
                else if (!GameState.inCursorMenu && GameInput.GetKeyDown(InputName.Interact))
                {
                    if (IsPointerAvailableForCatch(mouse)) { _windowUntil = Time.unscaledTime + 0.28f; _windowPointer = mouse; }
                    else ClearCatchWindow();
                }
            }
            // Looks for a candidate only while no catch is pending and the window is open; the
            // frame guard skips a second evaluation if HandlePointer already ran one this frame.
            if (_pendingCatch == null && _windowPointer != null && Time.unscaledTime <= _windowUntil && _lastEvalFrame != Time.frameCount)
                EvaluateCatchWindow(cb, cam.transform, Time.time);
        }

        /// <summary>
        /// Returns true only when ExecuteCatch took the item into this pointer's hand; it repeats
        /// the gating of Tick so that it also works when called before Tick in a frame.
        /// </summary>
        internal bool HandlePointer(GoPointer pointer)
        {
            var cb = Runtime.CoopBehaviour.Instance;
            if (cb == null || pointer == null) return false;
            if (Plugin.Cfg != null) Enabled = Plugin.Cfg.CatchThrownItems.Value;
            bool hasHands = HelmVRCompat.TryGetHands(out GoPointer igLeft, out GoPointer igRight);
            // Without VR hands, the first pointer seen here becomes the desktop pointer and spares
            // the FindObjectOfType search.
            if (!hasHands && _gp == null) _gp = pointer;
            // A missing ItemSync counts as holding something and blocks the catch.
            if (!CanCatchNow(cb) || (cb.Items?.HasLocalHeldPickupable ?? true)) { ClearCatchWindow(); return false; }
            // A busy pointer closes the window on desktop, but in VR only when this hand owns the
            // window, so a busy left hand does not cancel a right-hand window.
            if (!IsPointerFree(pointer)) { if (!hasHands || _windowPointer == pointer) ClearCatchWindow(); return false; }
            var cam = cb.Players?.PickRenderCamera();
            if (cam != null && Time.deltaTime > 0f) UpdateTracks(cb.Items, cam.transform.position);
            if (pointer.MainButtonDown())
            {
                if (IsPointerAvailableForCatch(pointer))
                { _windowUntil = Time.unscaledTime + 0.28f; _windowPointer = pointer; }
                else { ClearCatchWindow(); return false; }
            }
            // The window belongs to the other hand, so this pointer must not take the catch.
            if (_windowPointer != null && _windowPointer != pointer) return false;
            if (_pendingCatch == null && _windowPointer == pointer && Time.unscaledTime <= _windowUntil
                && _lastEvalFrame != Time.frameCount && cam != null) EvaluateCatchWindow(cb, cam.transform, Time.time);
            // A pending catch more than one frame old is dropped.
            if (_pendingCatch == null || Time.frameCount - _pendingCatchFrame > 1) { _pendingCatch = null; return false; }
            // If the pointer now aims at something other than a fast tracked item, such as a
            // button, that target wins and the catch is cancelled.
            if (PointedButton(pointer) != null && !IsPointerAvailableForCatch(pointer)) { ClearCatchWindow(); return false; }
            var item = _pendingCatch;
            // Cleared before the pickup, so a refused pickup is not retried on the next frame.
            ClearCatchWindow();
            // Checked again because the item may have been taken or stowed since it was chosen.
            if (!IsCatchableItem(cb.Items, item)) return false;
            return ExecuteCatch(cb, pointer, item);
        }

        private void ClearCatchWindow() { _windowUntil = 0f; _windowPointer = null; _pendingCatch = null; }

        /// <summary>Network session ended: drop all per-session state so a later join cannot reuse stale tracks,
        /// pending catches or held-item references that may have been rebuilt by the next scene.</summary>
        public void Clear()
        {
            _tracks.Clear();
            _loose.Clear();
            _stale.Clear();
            _gp = null;
            _gpRetryAt = 0f;
            _held = _released = null;
            _releasedAt = 0f;
            _windowUntil = 0f;
            _windowPointer = null;
            _pendingCatch = null;
            _pendingCatchFrame = 0;
            // -1 never equals a frame count, so the next frame tracks and evaluates again.
            _lastTrackFrame = _lastEvalFrame = -1;
            _lastReachAt = 0f;
        }

        /// <summary>
        /// Any change away from a non-null held item records that item as released, e.g. an item
        /// let go at t=10 has an age of 0.2 s at t=10.2.
        /// </summary>
        private void WatchOwnRelease(ItemSync items)
        {
            var h = items?.LocalHeldItem;
            if (_held != null && h != _held) { _released = _held; _releasedAt = Time.time; }
            _held = h;
        }

        private void UpdateTracks(ItemSync items, Vector3 eyePos)
        {
            int frame = Time.frameCount;
            if (_lastTrackFrame == frame) return;
            _lastTrackFrame = frame;
            items.CollectLoose(_loose);
            if (_loose.Count == 0) { if (_tracks.Count > 0) _tracks.Clear(); return; }
            float now = Time.time;
            for (int k = 0; k < _loose.Count; k++)
            {
                var item = _loose[k];
                if (item == null) continue;
                var tr = item.transform;
                var pos = tr.position;
                // Distant items are skipped without marking their tracks seen, so they restart
                // from scratch on return and Forget later removes them.
                if ((pos - eyePos).sqrMagnitude > WatchMetres * WatchMetres) continue;
                var parent = tr.parent;
                // Positions are stored parent-local for parented items and in CoordSpace real
                // coordinates otherwise, so movement of the parent or a shift of the local origin
                // is not read as item velocity.
                var realPos = parent != null ? tr.localPosition : CoordSpace.LocalToReal(pos);
                if (!_tracks.TryGetValue(item, out var track))
                { _tracks[item] = new Track { Parent = parent, Pos = realPos, PrevPos = realPos, Time = now, Seen = frame }; continue; }
                // A parent change or a missed frame restarts the track at speed zero, so velocity
                // only comes from consecutive frames.
                if (track.Parent != parent || track.Seen != frame - 1)
                { track.Parent = parent; track.Pos = realPos; track.PrevPos = realPos; track.Time = now; track.StepDt = 0f; track.Seen = frame; track.Speed = 0f; continue; }
                // Time is not updated on still frames, so dt spans back to the last recorded
                // movement.
                float dt = now - track.Time;
                if ((realPos - track.Pos).sqrMagnitude < 1e-8f || dt <= 0f)
                { track.Seen = frame; if (now - track.VelTime > 0.1f) { track.Speed = 0f; track.StepDt = 0f; track.PrevPos = realPos; } continue; }
                // The stored position is mapped into current world space, so the difference holds
                // only the item's own motion.
                var prevLocal = parent != null ? parent.TransformPoint(track.Pos) : CoordSpace.RealToLocal(track.Pos);
                if ((pos - prevLocal).sqrMagnitude < 1e-8f) { track.Seen = frame; continue; }
                // E.g. 0.05 m over 0.016 s gives about 3.1 m/s, above the 1.8 m/s catch threshold.
                var v = (pos - prevLocal) / dt;
                track.PrevPos = track.Pos; track.StepDt = dt; track.Speed = v.magnitude; track.VelTime = now;
                track.Pos = realPos; track.Time = now; track.Seen = frame;
            }
            // Every 32nd frame, tracks not refreshed this frame are swept out.
            if ((frame & 31) == 0) Forget(frame);
        }

        private void Forget(int frame)
        {
            if (_tracks.Count == 0) return;
            _stale.Clear();
            // Marks destroyed items and any not seen this frame, that is, out of range or no
            // longer loose.
            foreach (var kv in _tracks) if (kv.Key == null || kv.Value.Seen != frame) _stale.Add(kv.Key);
            for (int i = 0; i < _stale.Count; i++) _tracks.Remove(_stale[i]);
        }

        /// <summary>
        /// Keeps the lowest-scoring catch candidate and, failing that, the lowest-scoring item
        /// heading into reach; only the first becomes a pending catch.
        /// </summary>
        private void EvaluateCatchWindow(Runtime.CoopBehaviour coop, Transform camTransform, float timeNow)
        {
            _lastEvalFrame = Time.frameCount;
            Vector3 eye = camTransform.position, fwd = camTransform.forward, up = camTransform.up;
            ShipItem best = null; float bestScore = float.PositiveInfinity;
            ShipItem approachTarget = null; float approachScore = float.PositiveInfinity;
            for (int k = 0; k < _loose.Count; k++)
            {
                var item = _loose[k];
                // A candidate needs a track sampled this frame with at least 1.8 m/s, a real time
                // step and an unchanged parent.
                if (!IsCatchableItem(coop.Items, item) || !_tracks.TryGetValue(item, out var track)
                    || track.Seen != Time.frameCount || track.Speed < 1.8f || track.StepDt <= 0f || item.transform.parent != track.Parent) continue;
                var pos = item.transform.position;
                // Velocity is rebuilt in current world space from PrevPos across StepDt, the same
                // step that set Speed.
                var prev = track.Parent != null ? track.Parent.TransformPoint(track.PrevPos) : CoordSpace.RealToLocal(track.PrevPos);
                var vel = (pos - prev) / track.StepDt;
                bool own = item == _released;
                // Items not tossed by the local player get an age of 99 s, so they are treated as
                // long released.
                float age = own ? timeNow - _releasedAt : 99f;
                if (ItemCatchGeometry.EvaluateCandidate(eye.x, eye.y, eye.z, fwd.x, fwd.y, fwd.z, up.x, up.y, up.z,
                    prev.x, prev.y, prev.z, pos.x, pos.y, pos.z, vel.x, vel.y, vel.z, item.big, own, age, out float score))
                {
                    // The raycast runs only for a score that would beat the current best.
                    if (score < bestScore && HasLineOfSight(eye, item)) { bestScore = score; best = item; }
                    continue;
                }
                // The player's own toss is not reached toward during its first 0.35 s.
                if (own && age < 0.35f) continue;
                if (ItemCatchGeometry.IsApproachingReach(eye.x, eye.y, eye.z, fwd.x, fwd.y, fwd.z,
                    pos.x, pos.y, pos.z, vel.x, vel.y, vel.z, out float approach) && approach < approachScore && HasLineOfSight(eye, item))
                { approachScore = approach; approachTarget = item; }
            }
            if (best != null)
            {
                _pendingCatch = best; _pendingCatchFrame = Time.frameCount;
                // Keeps the caught item from knocking the player down on the catch frame.
                coop.Knockdown?.SuppressHitThisFrame(best);
                coop.Players?.ReachFor(best.transform, Vector3.zero, 0.25f);
                _lastReachAt = Time.unscaledTime;
            }
            else if (approachTarget != null && Time.unscaledTime - _lastReachAt > 0.2f)
            { coop.Players?.ReachFor(approachTarget.transform, Vector3.zero, 0.22f); _lastReachAt = Time.unscaledTime; }
        }

        /// <summary>
        /// For a big item, the item is moved into reach before the pickup and moved back if the
        /// pickup is refused.
        /// </summary>
        private bool ExecuteCatch(Runtime.CoopBehaviour coop, GoPointer pointer, ShipItem item)
        {
            var startPos = item.transform.position;
            if (item.big)
            {
                // Keep the near end of a big item inside the hand reach after the grab snap.
                var ptr = pointer.transform;
                // Works in pointer space so the clamp against holdDistance is relative to the
                // hand.
                var localPos = ptr.InverseTransformPoint(startPos);
                ItemCatchGeometry.ClampBigCatchLocalOffset(localPos.x, localPos.y, localPos.z,
                    item.holdDistance, out float clampedX, out float clampedY, out float clampedZ);
                item.transform.position = ptr.TransformPoint(new Vector3(clampedX, clampedY, clampedZ));
            }
            pointer.PickUpItem(item);
            // PickUpItem can decline; the held item is compared by reference to confirm.
            if (!ReferenceEquals(pointer.GetHeldItem(), item))
            {
                if (item.big) item.transform.position = startPos;
                return false;
            }
            // Only the host clears the body's momentum; any exception is ignored so the catch
            // still counts.
            if (_net.Role == Role.Host)
            {
                try
                {
                    var itemBody = item.GetItemRigidbody();
                    var rb = itemBody != null ? itemBody.GetBody() : null;
                    if (rb != null && !rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                }
                catch { }
            }
            // Clears the pointer's aim if it still targets the caught item.
            var pointed = PointedButton(pointer);
            if (ReferenceEquals(pointed, item) || (pointed != null && pointed.GetComponent<ShipItem>() == item))
            { if (RefPointed != null) RefPointed(pointer) = null; else FieldPointed?.SetValue(pointer, null); }
            coop.Knockdown?.NotifyCaught(item);
            // Setting _held lets WatchOwnRelease record this item's next release as the player's
            // own toss.
            _tracks.Remove(item); _held = item;
            if (ReferenceEquals(_released, item)) _released = null;
            PlayerActionAudioCatalog.PlayLocalCatch(item.big);
            // The byte flag is 1 for a big item and 0 otherwise.
            coop.PlayerSounds?.NotifyLocal(PlayerSoundKind.ItemCatch, 0, item.big ? (byte)1 : (byte)0);
            Plugin.Logger.LogInfo("[ItemCatch] caught '" + item.name + "' big=" + item.big);
            return true;
        }

        /// <summary>
        /// Returns false in any state where the player is not freely moving in the world, and
        /// otherwise requires an ItemSync.
        /// </summary>
        private bool CanCatchNow(Runtime.CoopBehaviour coop)
        {
            if (!Enabled || _net.State != LinkState.Connected || !CoordSpace.Ready || !GameState.playing || GameState.currentlyLoading) return false;
            if (Refs.charController == null || GameState.inCursorMenu || GameState.inBed != null || GameState.sleeping || GameState.recovering
                || GameState.currentShipyard != null || BoatCamera.on) return false;
            if (FreeCamCompat.IsFreeCameraOn || FreeCamCompat.IsPhotoModeOpen) return false;
            // Needs an enabled desktop or VR character controller, unless the player is seated.
            if (!Refs.charController.enabled && !(Refs.ovrController != null && Refs.ovrController.enabled)
                && coop.Sit?.Sitting != true) return false;
            if (SleepSync.Instance != null && SleepSync.Instance.ClientAsleep) return false;
            if (coop.WorldGameplayPaused) return false;
            if ((coop.Knockdown != null && coop.Knockdown.Down)) return false;
            if (coop.CoopMenuOpen || (coop.GameMenu != null && coop.GameMenu.WorldMenuOpen)) return false;
            if (EconomyUI.instance != null && EconomyUI.instance.uiActive) return false;
            if (coop.Dice?.Input?.CloseUp != null && coop.Dice.Input.CloseUp.Active) return false;
            if (MapTableCamera.instance != null && MapTableCamera.instance.cam != null && MapTableCamera.instance.cam.enabled) return false;
            return coop.Items != null;
        }

        /// <summary>
        /// An item qualifies only if it is sold, free, active, not held locally or remotely, not in
        /// a stove, box or inventory slot, and not pending a chop or conversion.
        /// </summary>
        private static bool IsCatchableItem(ItemSync items, ShipItem item)
        {
            if (items == null || item == null || !item.sold || item.nailed || item.unclickable
                || item.held != null || !item.gameObject.activeInHierarchy) return false;
            if (items.HeldByRemotePlayer(item, 0u)
                || ItemComponents.InStove(item) || items.IsPendingChopOutput(item) || items.IsPendingConversionTarget(item)) return false;
            var rb = item.GetItemRigidbody();
            if (rb != null && (rb.attached || rb.inStove || rb.GetCurrentBox() != null || rb.GetCurrentInventorySlot() != null)) return false;
            return true;
        }

        /// <summary>
        /// A pointer is free when it holds nothing and has no sticky or clicked button.
        /// </summary>
        private static bool IsPointerFree(GoPointer pointer)
        {
            return pointer != null && pointer.GetHeldItem() == null && StickyButton(pointer) == null && ClickedButton(pointer) == null;
        }

        /// <summary>A pointed-at target blocks a catch unless it is itself a tracked item moving fast
        /// enough to be caught.</summary>
        private bool IsPointerAvailableForCatch(GoPointer pointer)
        {
            // 1.8 m/s matches the speed floor in EvaluateCatchWindow.
            var target = PointedButton(pointer);
            if (target == null) return true;
            var item = target as ShipItem ?? target.GetComponent<ShipItem>();
            return item != null && _tracks.TryGetValue(item, out var track)
                && track.Seen == Time.frameCount && track.Speed >= 1.8f;
        }

        private static bool HasLineOfSight(Vector3 eye, ShipItem item)
        {
            if (item == null) return false;
            int mask = LineOfSightMask;
            if (Refs.charController != null) mask &= ~(1 << Refs.charController.gameObject.layer);
            var col = item.GetComponent<Collider>();
            // Aims at the collider centre when one is enabled, otherwise at the item's origin.
            var target = col != null && col.enabled ? col.bounds.center : item.transform.position;
            if (!Physics.Linecast(eye, target, out var hit, mask, QueryTriggerInteraction.Ignore)) return true;
            var tr = hit.transform;
            if (tr == null) return true;
            // A hit on the item itself, on its children or on its rigidbody object does not block
            // sight.
            if (tr == item.transform || tr.IsChildOf(item.transform)) return true;
            var itemRigidbody = item.GetItemRigidbody();
            if (itemRigidbody != null && (tr == itemRigidbody.transform || tr.IsChildOf(itemRigidbody.transform))) return true;
            return false;
        }

        /// <summary>
        /// Returns the cached pointer while it is active, otherwise searches at most once per
        /// second and returns null in between.
        /// </summary>
        private GoPointer DesktopPointer()
        {
            if (_gp != null && _gp.gameObject.activeInHierarchy) return _gp;
            if (Time.unscaledTime < _gpRetryAt) return null;
            _gpRetryAt = Time.unscaledTime + 1f;
            _gp = UnityEngine.Object.FindObjectOfType<GoPointer>();
            return _gp;
        }

        /// <summary>
        /// Uses the field delegate when available, the reflected field as fallback, and null if
        /// neither exists.
        /// </summary>
        private static GoPointerButton PointedButton(GoPointer pointer)
        {
            if (pointer == null) return null;
            return RefPointed != null ? RefPointed(pointer) : FieldPointed?.GetValue(pointer) as GoPointerButton;
        }

        private static GoPointerButton StickyButton(GoPointer pointer)
        {
            if (pointer == null) return null;
            return RefSticky != null ? RefSticky(pointer) : FieldSticky?.GetValue(pointer) as GoPointerButton;
        }

        private static GoPointerButton ClickedButton(GoPointer pointer)
        {
            if (pointer == null) return null;
            return RefClicked != null ? RefClicked(pointer) : FieldClicked?.GetValue(pointer) as GoPointerButton;
        }

        /// <summary>
        /// Per-item motion sample; Pos and PrevPos use the same space chosen in UpdateTracks.
        /// </summary>
        private sealed class Track
        {
            public Transform Parent;
            public Vector3 Pos, PrevPos;
            /// <summary>
            /// Time is the last moving sample; StepDt is the interval that produced Speed.
            /// </summary>
            public float Time, StepDt;
            /// <summary>
            /// Frame number of the last update; it must equal the current frame for the item to be
            /// catchable.
            /// </summary>
            public int Seen;
            /// <summary>
            /// VelTime is when Speed was last measured, used for the 0.1 s hold on still frames.
            /// </summary>
            public float Speed, VelTime;
        }
    }
}
