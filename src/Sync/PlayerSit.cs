/*
 * Lets the local player sit or lean against nearby geometry, on the deck they stand on, on another
 * nearby hull, or ashore, and keeps that pose until they stand. TrySit and TryLean cast probes
 * from the gaze and the feet to pick a surface and a facing. When needed they switch the embarker
 * to the target frame through reflection. They then call BeginPoseAnchor, which records the
 * anchor, a stand-return point and a yaw turn. Tick is called every frame: it glides the
 * controller onto the anchor, turns it, and ends the pose on input or state changes. StandUp
 * restores position and control.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using SailwindCoop.Runtime;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Player-owned Sit/Lean pose, with local frame resolution and cross-frame embark
    /// helpers. The player owns the whole pose locally.
    /// </summary>
    public sealed class PlayerSit
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently created instance.
        /// </summary>
        public static PlayerSit Instance { get; private set; }

        public bool Sitting { get; private set; }
        public bool OnLedge { get; private set; }
        /// <summary>
        /// None means a plain sit; any other mode is a lean, and Leaning is true only while Sitting
        /// is also true.
        /// </summary>
        public SitGeometry.LeanMode Lean { get; private set; }
        public bool Leaning => Sitting && Lean != SitGeometry.LeanMode.None;

        /// <summary>
        /// The reach limits bound the gaze probes. MaxSeatUp and MaxSeatDown form the allowed seat
        /// height window relative to the feet, from 1.65 below to 1.45 above.
        /// </summary>
        private const float MaxSeatReach = 3.8f;
        private const float MaxLeanReach = 2.4f;
        private const float MaxSeatUp = 1.45f;
        private const float MaxSeatDown = 1.65f;
        /// <summary>
        /// Movement input must be held this long, in unscaled seconds, before it stands the player
        /// up.
        /// </summary>
        private const float StandMoveHoldSecs = 0.22f;
        /// <summary>
        /// The glide onto the anchor lasts this long. Its 0.25 value also appears as a length or
        /// height margin in several lean and headroom probes.
        /// </summary>
        private const float SitGlideSec = 0.25f;
        private const float EdgePullback = 0.08f;
        private const float LedgeProbeDist = 0.4f;
        private const float LedgeDropThreshold = 0.22f;
        private const float WallProbeDist = 0.42f;
        /// <summary>
        /// Squared lengths used for cheap comparisons: 5.5 units is the farthest a stand-return may
        /// move the player, 0.35 the seat item drift allowed, and 45 the hull search radius.
        /// </summary>
        private const float MaxReturnDistSqr = 30.25f;
        private const float MaxSeatItemDriftSqr = 0.1225f;
        private const float NearbyBoatSearchRadiusSqr = 2025f;
        private const int MaxCandidateFrames = 16;
        /// <summary>
        /// A single hit buffer is shared by every ray and sphere cast below. When a cast fills all
        /// 128 slots, the caller re-queries with the allocating API to get the full list.
        /// </summary>
        private static readonly RaycastHit[] ProbeHits = new RaycastHit[128];
        /// <summary>
        /// These arrays are parallel by candidate index and are filled afresh on each TrySit. They
        /// are static, so all instances share them.
        /// </summary>
        private static readonly CandidateFrame[] CandidateFrames = new CandidateFrame[MaxCandidateFrames];
        private static readonly bool[] CandidateHasSeat = new bool[MaxCandidateFrames];
        private static readonly float[] CandidateLookDist = new float[MaxCandidateFrames];
        private static readonly float[] CandidateBlockerDist = new float[MaxCandidateFrames];
        private static readonly Vector3[] CandidateSeatPoints = new Vector3[MaxCandidateFrames];
        private static readonly ShipItem[] CandidateSeatItems = new ShipItem[MaxCandidateFrames];
        /// <summary>
        /// Two rings of probe distances around the seat, tried in order when searching for a
        /// standable spot in a new frame.
        /// </summary>
        private static readonly float[] StandReturnRadii = { 0.55f, 0.95f };
        /// <summary>
        /// Holds the value 2 as a boxed int, created once so each reflective SetValue reuses the
        /// same object.
        /// </summary>
        private static readonly object BoxedStandFrameDelay = 2;

        private PlayerEmbarkerNew _embarker;
        /// <summary>
        /// When on a boat, _anchorParent is the walk collider (physics frame) and _anchorLocalPos
        /// is the controller's target local position in it. When world-anchored, _anchorRealPos
        /// holds the target in CoordSpace real coordinates instead.
        /// </summary>
        private Transform _anchorParent;
        private Vector3 _anchorLocalPos;
        private Vector3 _anchorRealPos;
        private Vector3 _glideStartLocal;
        private Vector3 _glideStartReal;
        /// <summary>
        /// The position the controller returns to on standing. It is kept in the same space as the
        /// anchor: local to the physics frame, or real world coordinates.
        /// </summary>
        private Vector3 _standReturnLocalPos;
        private Vector3 _standReturnRealPos;
        /// <summary>
        /// Holds the seat facing. On a boat it is a horizontal direction in the physics frame's
        /// local space; when world-anchored it is a world direction.
        /// </summary>
        private Vector3 _seatForwardLocal = Vector3.forward;
        /// <summary>
        /// Holds the item sat on, if any. _seatItemStartPos is its position when the pose began,
        /// either local to the render frame or in real coordinates, and is used for drift checks.
        /// </summary>
        private ShipItem _seatItem;
        private Transform _seatItemFrame;
        private Vector3 _seatItemStartPos;
        private bool _anchorIsWorld;
        private bool _hasStandReturn;
        /// <summary>
        /// Glide progress runs from 0 to 1. Values below 0.95 mark a pose that has not finished
        /// settling.
        /// </summary>
        private float _glideT;
        private float _moveHoldSecs;
        /// <summary>
        /// Holds the degrees still to rotate about up. Tick consumes them at a fixed rate.
        /// </summary>
        private float _yawTurnRemaining;

        /// <summary>
        /// Holds the distance from the controller position down to its feet. It is re-measured at
        /// the start of each pose and falls back to 0.6.
        /// </summary>
        internal float FeetOffset { get; private set; } = 0.6f;
        /// <summary>
        /// Holds the frame number on which a crouch press ended the pose. It is -1 until that has
        /// happened.
        /// </summary>
        internal int IgnoreCrouchFrame { get; private set; } = -1;

        /// <summary>
        /// These reflection handles reach non-public embarker members. Any of them is null if the
        /// lookup fails, which is why callers guard them.
        /// </summary>
        private static readonly FieldInfo FieldCurrentBoat = AccessTools.Field(typeof(PlayerEmbarkerNew), "currentBoat");
        private static readonly FieldInfo FieldCurrentSmallCol = AccessTools.Field(typeof(PlayerEmbarkerNew), "currentSmallCol");
        private static readonly FieldInfo FieldFrameDelay = AccessTools.Field(typeof(PlayerEmbarkerNew), "frameDelay");
        private static readonly MethodInfo MethodTeleportToWalkCol = AccessTools.Method(typeof(PlayerEmbarkerNew), "TeleportToWalkCol", Type.EmptyTypes);
        private static readonly MethodInfo MethodPlayerEmbark = AccessTools.Method(typeof(PlayerEmbarkerNew), "PlayerEmbark", Type.EmptyTypes);
        private static readonly MethodInfo MethodPlayerDisembark = AccessTools.Method(typeof(PlayerEmbarkerNew), "PlayerDisembark", Type.EmptyTypes);

        /// <summary>
        /// Registers this instance as the shared Instance.
        /// </summary>
        public PlayerSit()
        {
            Instance = this;
        }

        /// <summary>
        /// Finds the embarker lazily and caches it. Unity's null check makes a destroyed embarker
        /// read as null, so it is found again on the next call.
        /// </summary>
        private PlayerEmbarkerNew Embarker()
        {
            if (_embarker == null)
                _embarker = UnityEngine.Object.FindObjectOfType<PlayerEmbarkerNew>();
            return _embarker;
        }

        /// <summary>
        /// This gate covers only the members a frame switch cannot work without. The frame delay
        /// and small-collider handles are optional and are used with null-conditional calls.
        /// </summary>
        private static bool CanUseEmbarkerMethods =>
            FieldCurrentBoat != null && MethodTeleportToWalkCol != null &&
            MethodPlayerEmbark != null && MethodPlayerDisembark != null;

        public bool CanSitNow()
        {
            return CanEnterPoseNow(false);
        }

        /// <summary>
        /// Rejects any pose while not playing, loading, in bed, asleep, recovering, swimming,
        /// knocked down or host-frozen. Otherwise a grounded, enabled controller is required.
        /// </summary>
        private bool CanEnterPoseNow(bool allowFromPose)
        {
            var coop = CoopBehaviour.Instance;
            if (!GameState.playing || GameState.currentlyLoading || GameState.inBed != null ||
                GameState.sleeping || GameState.recovering || PlayerSwimming.swimming ||
                (coop?.Knockdown?.Down ?? false) ||
                (coop?.HostPause?.Frozen ?? false) ||
                Refs.charController == null)
                return false;

            // Re-posing from an existing pose skips the grounded check, because the controller is
            // disabled while posed and would never read as grounded.
            return (allowFromPose && Sitting) ||
                   (Refs.charController.enabled && Refs.charController.isGrounded);
        }

        // ---- public driving ----

        public void Toggle()
        {
            // Sitting toggles to standing. From a lean it tries to switch straight into a sit and
            // stands up only if no seat is found. From standing it tries a fresh sit.
            if (Sitting && !Leaning) StandUp(true);
            else if (Leaning)
            {
                if (!TrySit(true)) StandUp(true);
            }
            else
            {
                TrySit();
            }
        }

        /// <summary>
        /// Mirrors Toggle: a lean toggles off, a sit tries to become a lean, and standing tries a
        /// fresh lean.
        /// </summary>
        public void ToggleLean()
        {
            if (Leaning) StandUp(true);
            else if (Sitting)
            {
                if (!TryLean(true)) StandUp(true);
            }
            else
            {
                TryLean();
            }
        }

        /// <summary>
        /// Finds a seat along the gaze across the current frame, the world and nearby hulls, then
        /// falls back to a floor straight below. It picks the facing from surrounding drops and
        /// walls, switches frames if the seat lies elsewhere, and starts the glide. Returns false
        /// with nothing changed when no seat qualifies or the switch fails.
        /// </summary>
        public bool TrySit(bool fromExistingPose = false)
        {
            // Already plainly seated: succeeds without re-probing.
            if (Sitting && !Leaning) return true;
            if (!CanEnterPoseNow(fromExistingPose)) return false;
            var cc = Refs.charController;
            var ctrl = cc.transform;
            // Measured before any probe, because the feet height derived from it anchors every
            // height window below.
            FeetOffset = MeasureFeetOffset(cc, ctrl);
            // The gaze and feet are carried in render-space world coordinates so they can be
            // remapped into whichever candidate frame is being tested.
            bool curOnBoat = TryResolveFrame(ctrl, out var curPhysicsFrame, out var curRenderFrame);
            Vector3 curUp = curOnBoat && curPhysicsFrame != null ? curPhysicsFrame.up : Vector3.up;
            var gazeRay = GetRenderGazeRay(ctrl, curUp, curOnBoat, curPhysicsFrame, curRenderFrame, out var fallbackForwardRender);
            Vector3 curFeet = ctrl.position - curUp * FeetOffset;
            Vector3 feetRenderWorld = curOnBoat && curPhysicsFrame != null && curRenderFrame != null
                ? curRenderFrame.TransformPoint(curPhysicsFrame.InverseTransformPoint(curFeet)) : curFeet;
            var emb = Embarker();
            // Slot 0 is always the current frame; later slots hold the world and nearby hulls.
            int candidateCount = CollectCandidateFrames(emb, gazeRay.origin, curOnBoat, curPhysicsFrame, curRenderFrame);
            for (int i = 0; i < candidateCount; i++)
            {
                var candidate = CandidateFrames[i];
                MapRayAndFeetToFrame(
                    gazeRay, feetRenderWorld, fallbackForwardRender,
                    candidate.OnBoat, candidate.PhysicsFrame, candidate.RenderFrame,
                    out var candidateRay, out var candidateFeet, out var candidateUp, out _);
                // Each candidate is probed in its own physics frame. The results land in the
                // parallel scratch arrays at the same index.
                CandidateHasSeat[i] = ProbeGazeSeatInFrame(
                    candidateRay, candidateFeet, candidateUp,
                    cc, ctrl, candidate.OnBoat, candidate.PhysicsFrame, candidate.RenderFrame,
                    out CandidateSeatPoints[i], out CandidateSeatItems[i],
                    out CandidateLookDist[i], out CandidateBlockerDist[i]);
            }

            // A negative index means no candidate produced a seat.
            int bestIndex = SitGeometry.ChooseBestCrossFrameCandidate(
                candidateCount, CandidateHasSeat, CandidateLookDist, CandidateBlockerDist);
            bool targetOnBoat;
            Transform targetPhysicsFrame, targetRenderFrame;
            Vector3 seatPoint;
            ShipItem seatItem;
            if (bestIndex >= 0)
            {
                var chosen = CandidateFrames[bestIndex];
                targetOnBoat = chosen.OnBoat;
                targetPhysicsFrame = chosen.PhysicsFrame;
                targetRenderFrame = chosen.RenderFrame;
                seatPoint = CandidateSeatPoints[bestIndex];
                seatItem = CandidateSeatItems[bestIndex];
                // Transform and ShipItem references are dropped from the static scratch arrays so
                // they do not outlive this call.
                ClearCandidateScratch(candidateCount);
            }
            else
            {
                ClearCandidateScratch(candidateCount);
                // fallback: straight-down probe from just above the controller, reaching
                // past the feet by DownSpanExtra.
                const float DownSpanExtra = 0.55f;
                // With FeetOffset 0.6, the length is max(0.8, 0.6+0.55) = 1.15. Starting 0.15
                // above the controller, which is 0.75 above the feet, the ray reaches 0.4 below
                // the feet. The fallback seat stays in the current frame.
                if (TryRaycastNearestValid(ctrl.position + curUp * 0.15f, -curUp,
                        Mathf.Max(0.8f, Vector3.Dot(ctrl.position - curFeet, curUp) + DownSpanExtra),
                        cc, ctrl, curOnBoat, curPhysicsFrame, curRenderFrame, true, null,
                        out var fb) &&
                    HasSeatedHeadroom(fb.Point, curUp, cc, ctrl, curOnBoat, curPhysicsFrame, curRenderFrame))
                {
                    targetOnBoat = curOnBoat;
                    targetPhysicsFrame = curPhysicsFrame;
                    targetRenderFrame = curRenderFrame;
                    seatPoint = fb.Point;
                    seatItem = fb.Item;
                }
                else
                {
                    return false;
                }
            }

            // Only the target frame's up and horizontal gaze are needed here, to orient the
            // surroundings probe.
            MapRayAndFeetToFrame(
                gazeRay, feetRenderWorld, fallbackForwardRender,
                targetOnBoat, targetPhysicsFrame, targetRenderFrame,
                out _, out _, out var seatUp, out var lookHoriz);
            ProbeSurroundings(seatPoint, lookHoriz, seatUp, cc, ctrl, targetOnBoat, targetPhysicsFrame, targetRenderFrame, seatItem,
                out bool dropForward, out bool dropBack, out bool wallForward, out bool wallBack);

            // Facing and ledge state come from whether the floor drops away or a wall stands ahead
            // or behind.
            SitGeometry.ChooseSeatFacing(
                dropForward, dropBack, wallForward, wallBack,
                out bool facesBack, out bool onLedge);
            // A back-facing seat turns 180 degrees from the gaze direction.
            Vector3 seatForward = facesBack ? -lookHoriz : lookHoriz;

            // Ledge seat: pull back from the edge and snap onto the surface just below,
            // if it lies on the same level and has seated headroom.
            if (onLedge && TryRaycastNearestValid(
                    seatPoint - seatForward * EdgePullback + seatUp * 0.15f, -seatUp, 0.35f,
                    cc, ctrl, targetOnBoat, targetPhysicsFrame, targetRenderFrame, true, null, out var snapDown))
            {
                // The snapped point must lie within 0.08 of the original seat height measured
                // along up. Otherwise the seat stays where the gaze found it.
                float seatLine = Vector3.Dot(seatPoint, seatUp);
                if (Mathf.Abs(Vector3.Dot(snapDown.Point, seatUp) - seatLine) <= EdgePullback &&
                    HasSeatedHeadroom(snapDown.Point, seatUp, cc, ctrl, targetOnBoat, targetPhysicsFrame, targetRenderFrame))
                {
                    seatPoint = snapDown.Point;
                    if (snapDown.Item != null) seatItem = snapDown.Item;
                }
            }

            // Render frames are compared by reference through object, which skips Unity's
            // overloaded equality.
            bool targetDiffers = targetOnBoat != curOnBoat ||
                (targetOnBoat && (object)targetRenderFrame != curRenderFrame);

            Vector3 standReturnInTarget = default;
            if (targetDiffers)
            {
                // The stand-return must be computed before switching, because it is expressed in
                // the target frame's physics coordinates.
                standReturnInTarget = ComputeSafeStandReturnInTargetFrame(
                    seatPoint, seatForward, seatUp, cc, ctrl,
                    targetOnBoat, targetPhysicsFrame, targetRenderFrame);

                // When the switch fails, the pose is abandoned. The controller is left as
                // TrySwitchFrame restores it.
                if (!TrySwitchFrame(emb, curOnBoat, curPhysicsFrame, curRenderFrame,
                        targetOnBoat, targetPhysicsFrame, targetRenderFrame,
                        seatPoint, standReturnInTarget,
                        cc, ctrl, fromExistingPose && Sitting))
                {
                    return false;
                }
            }

            // The anchor is the controller position, FeetOffset above the seat. A previous
            // stand-return survives only when re-posing in the same frame; after a switch the
            // newly computed one replaces it.
            BeginPoseAnchor(ctrl, seatPoint + seatUp * FeetOffset, seatForward,
                targetOnBoat, targetPhysicsFrame, targetRenderFrame, seatItem,
                facesBack ? 180f : 0f, onLedge, SitGeometry.LeanMode.None,
                preserveStandReturn: !targetDiffers && fromExistingPose && Sitting,
                overrideStandReturn: targetDiffers,
                customStandReturn: standReturnInTarget);
            Plugin.Logger?.LogInfo($"[PlayerSit] sat down (onLedge={OnLedge}, flip={facesBack}, world={_anchorIsWorld}, switched={targetDiffers}, item={(seatItem != null ? seatItem.name : "none")})");
            return true;
        }

        /// <summary>
        /// Finds a near-vertical wall along the gaze, measures the floor on both sides of it, and
        /// lets SitGeometry choose a lean mode. It then checks that the spot has headroom and lies
        /// within 3 units of the feet before anchoring. Plain sitting blocks a fresh lean unless
        /// called from an existing pose.
        /// </summary>
        public bool TryLean(bool fromExistingPose = false)
        {
            if (Leaning) return true;
            // A lean may be entered from a sit only when fromExistingPose is set, as ToggleLean
            // does.
            if ((Sitting && !fromExistingPose) ||
                !CanEnterPoseNow(fromExistingPose)) return false;
            var cc = Refs.charController;
            var ctrl = cc.transform;
            FeetOffset = MeasureFeetOffset(cc, ctrl);
            bool onBoat = TryResolveFrame(ctrl, out var physicsFrame, out var renderFrame);
            Vector3 up = onBoat && physicsFrame != null ? physicsFrame.up : Vector3.up;
            Vector3 feetWorld = ctrl.position - up * FeetOffset;
            GetGazeRays(ctrl, up, onBoat, physicsFrame, renderFrame,
                out var physicsRay, out var lookHoriz);
            // From a sit the feet sit lower relative to the wall, so the wall hit may lie down to
            // 0.55 below the feet. From standing it must be at least 0.35 above them.
            if (!FindLeanSurface(physicsRay, lookHoriz, feetWorld, up,
                    cc, ctrl, onBoat, physicsFrame, renderFrame,
                    fromExistingPose ? -0.55f : 0.35f, out var wallHit))
                return false;

            // Near zero means the wall is upright. Larger magnitudes mean it tilts up or down.
            float wallHeightDiff = Vector3.Dot(wallHit.Normal, up);
            // The facing points into the wall, flattened onto the frame's horizontal plane, and
            // falls back to the gaze direction when the normal is nearly parallel to up.
            Vector3 facing = ProjectHorizontal(-wallHit.Normal, up);
            if (facing.sqrMagnitude < 0.0001f) facing = lookHoriz;

            // The wall point is dropped to feet height and moved 0.28 back toward the player. From
            // 0.55 above that spot, the floor on the player's side is probed down 1.8 units.
            if (!TryRaycastNearestValid(
                    wallHit.Point - up * Vector3.Dot(wallHit.Point - feetWorld, up) - facing * 0.28f + up * 0.55f,
                    -up, 1.8f, cc, ctrl, onBoat, physicsFrame, renderFrame, false, null, out var sideBelow))
                return false;

            // The player-side floor must lie from 0.35 above the feet down to 0.35 below, or down
            // to 1.1 below when coming from a sit.
            float selectedFloorRelY = Vector3.Dot(sideBelow.Point - feetWorld, up);
            float minRelY = fromExistingPose ? -1.1f : -0.35f;
            if (selectedFloorRelY < minRelY || selectedFloorRelY > 0.35f) return false;

            // under is the wall hit's height above the player-side floor. Subtracting it along up
            // places outerFloorDir at the wall line at that floor's height.
            float under = Vector3.Dot(wallHit.Point - sideBelow.Point, up);
            Vector3 outerFloorDir = wallHit.Point - up * under;
            float selectedFloorY = Vector3.Dot(sideBelow.Point, up);

            // The far side is probed 0.45 past the wall, from 1.35 up, down 1.8.
            bool hasOuterFloor = TryRaycastNearestValid(
                outerFloorDir + facing * 0.45f + up * 1.35f, -up, 1.8f,
                cc, ctrl, onBoat, physicsFrame, renderFrame, false, null, out var outerBelow);
            // The far side counts as a drop when it has no floor or its floor lies well below ours.
            bool low = !hasOuterFloor || Vector3.Dot(outerBelow.Point, up) < selectedFloorY - SitGlideSec;

            // A thin sphere at about head height, starting 0.25 back from the wall line and
            // reaching 0.65 forward, detects structure at the top edge.
            bool wallsOnEitherEdge = TrySphereCastBlocked(
                outerFloorDir + up * 1.48f - facing * SitGlideSec, 0.1f, facing, 0.65f,
                cc, ctrl, onBoat, physicsFrame, renderFrame, false, null);

            var picked = SitGeometry.ChooseLeanMode(
                under, wallHeightDiff, low, wallsOnEitherEdge, out bool faceOuter);
            if (picked == SitGeometry.LeanMode.None) return false;

            Vector3 leanPoint = sideBelow.Point;
            // Rail mode moves the lean point to the floor 0.34 back from the wall line. That floor
            // must be within 0.35 in height of the player-side floor.
            if (picked == SitGeometry.LeanMode.Rail)
            {
                if (!TryRaycastNearestValid(
                        outerFloorDir - facing * 0.34f + up * 0.55f, -up, 1.5f,
                        cc, ctrl, onBoat, physicsFrame, renderFrame, false, null, out var railBelow))
                    return false;
                if (Mathf.Abs(Vector3.Dot(railBelow.Point - sideBelow.Point, up)) > 0.35f) return false;
                leanPoint = railBelow.Point;
            }

            // These checks require standing headroom, a clear column of 0.85 above a point 0.3 up
            // (items included), and a lean point no more than 3 units from the feet.
            if (!HasStandingHeadroom(leanPoint, cc, ctrl, onBoat, physicsFrame)) return false;
            if (TrySphereCastBlocked(leanPoint + up * 0.3f, 0.18f, up, 0.85f,
                    cc, ctrl, onBoat, physicsFrame, renderFrame, true, null))
                return false;
            if ((leanPoint - feetWorld).sqrMagnitude > 9f) return false;

            Vector3 leanForward = faceOuter ? -facing : facing;
            Vector3 on = ProjectHorizontal(ctrl.forward, up);
            if (on.sqrMagnitude < 0.0001f) on = leanForward;
            // The controller is not rotated here. The signed angle is handed to Tick as a yaw turn
            // to play out.
            float yawDelta = Vector3.SignedAngle(on, leanForward, up);

            BeginPoseAnchor(ctrl, leanPoint + up * FeetOffset, leanForward,
                onBoat, physicsFrame, renderFrame, null, yawDelta, false, picked,
                preserveStandReturn: fromExistingPose && Sitting);
            Plugin.Logger?.LogInfo($"[PlayerSit] leaning (mode={Lean}, world={_anchorIsWorld})");
            return true;
        }

        /// <summary>
        /// Records the glide start, the anchor and the seat facing in the frame's own space,
        /// together with the stand-return, yaw turn and seat item. It then marks the pose active
        /// and takes player control away. Every pose entry goes through here.
        /// </summary>
        private void BeginPoseAnchor(
            Transform ctrl, Vector3 targetCtrlPos, Vector3 seatForward,
            bool onBoat, Transform physicsFrame, Transform renderFrame,
            ShipItem seatItem, float turnDeg, bool onLedge, SitGeometry.LeanMode lean,
            bool preserveStandReturn = false, bool overrideStandReturn = false,
            Vector3 customStandReturn = default)
        {
            // The previous stand-return is kept only when re-posing within the same frame.
            bool keepReturn = !overrideStandReturn && preserveStandReturn && _hasStandReturn &&
                _anchorIsWorld == (!onBoat || physicsFrame == null) &&
                (!onBoat || (object)_anchorParent == physicsFrame);
            // Boat anchors use the physics frame's local space, so the pose rides the hull as it
            // moves.
            if (onBoat && physicsFrame != null)
            {
                _anchorIsWorld = false;
                _anchorParent = physicsFrame;
                if (overrideStandReturn) _standReturnLocalPos = physicsFrame.InverseTransformPoint(customStandReturn);
                else if (!keepReturn) _standReturnLocalPos = ctrl.localPosition;
                _glideStartLocal = ctrl.localPosition;
                _anchorLocalPos = physicsFrame.InverseTransformPoint(targetCtrlPos);
                // The facing is stored flattened in the frame's local space. If that is degenerate
                // it falls back to local forward.
                _seatForwardLocal = ProjectHorizontal(
                    physicsFrame.InverseTransformDirection(seatForward), Vector3.up).normalized;
                if (_seatForwardLocal.sqrMagnitude < 0.0001f) _seatForwardLocal = Vector3.forward;
            }
            else
            {
                // World anchors are stored in CoordSpace real coordinates and mapped back each
                // frame by Tick.
                _anchorIsWorld = true;
                _anchorParent = null;
                if (overrideStandReturn) _standReturnRealPos = CoordSpace.LocalToReal(customStandReturn);
                else if (!keepReturn) _standReturnRealPos = CoordSpace.LocalToReal(ctrl.position);
                _glideStartReal = CoordSpace.LocalToReal(ctrl.position);
                _anchorRealPos = CoordSpace.LocalToReal(targetCtrlPos);
                _seatForwardLocal = seatForward;
            }
            _seatItem = seatItem;
            // The item's start position is kept in the render frame when on a boat, because that
            // is where the visual item lives.
            if (seatItem != null)
            {
                if (onBoat && renderFrame != null)
                {
                    _seatItemFrame = renderFrame;
                    _seatItemStartPos = renderFrame.InverseTransformPoint(seatItem.transform.position);
                }
                else
                {
                    _seatItemFrame = null;
                    _seatItemStartPos = CoordSpace.LocalToReal(seatItem.transform.position);
                }
            }
            else
            {
                _seatItemFrame = null;
            }
            // Setting a stand-return here guarantees StandUp attempts a return whenever it was
            // posed through this method.
            _hasStandReturn = true;
            _glideT = 0f;
            _yawTurnRemaining = turnDeg;
            _moveHoldSecs = 0f;
            OnLedge = onLedge;
            Lean = lean;
            Sitting = true;
            // Control is removed last, after all state is consistent.
            PlayerSitPatches.ClearMoveThrottle();
            Refs.SetPlayerControl(false);
        }

        /// <summary>
        /// Clears all pose state before anything else, so even the not-sitting path leaves a clean
        /// state. When a restore is allowed and the player is still on the frame they sat on, it
        /// moves them back to the stand-return if needed. It then realigns the embarker observer
        /// and returns control.
        /// </summary>
        public void StandUp(bool restorePosition = true)
        {
            // Previous pose details are captured first, because the reset below wipes them.
            bool wasSitting = Sitting;
            bool wasOnLedge = OnLedge;
            bool wasLeaning = Lean != SitGeometry.LeanMode.None;
            bool wasWorldSeat = _anchorIsWorld;
            bool hadItem = _seatItem != null;
            bool wasPartial = _glideT < 0.95f;
            Transform render = _anchorParent;
            Sitting = false;
            OnLedge = false;
            Lean = SitGeometry.LeanMode.None;
            _moveHoldSecs = 0f;
            _anchorParent = null;
            _seatItem = null;
            _seatItemFrame = null;
            bool tryReturn = _hasStandReturn;
            Vector3 standReturnLocalPos = _standReturnLocalPos;
            Vector3 standReturnRealPos = _standReturnRealPos;
            _hasStandReturn = false;
            _glideT = 0f;
            _yawTurnRemaining = 0f;

            // A call while not sitting only resets fields and does not touch control.
            if (!wasSitting)
                return;

            var cc = Refs.charController;
            if (restorePosition && cc != null && tryReturn)
            {
                var ctrl = cc.transform;
                // World seats are not moved while a world shift is pending or in progress.
                if (!(wasWorldSeat && (GameState.waitingForShift || CoordSpace.ShiftingThisFrame)))
                {
                    // Re-attach only if still on the frame we sat on (rowing away while
                    // sitting keeps the seat; standing up at sea must not yank the anchor home).
                    bool frameStillCurrent = wasWorldSeat
                        ? (ctrl.parent != null && GameState.currentBoat == null)
                        : (render != null && ctrl.parent == render && GameState.currentBoat != null);
                    if (frameStillCurrent)
                    {
                        Vector3 curUp = !wasWorldSeat && render != null ? render.up : Vector3.up;
                        Vector3 curFeet = ctrl.position - curUp * FeetOffset;
                        // A plain finished sit in open space stands in place. Ledges, items,
                        // leans, unfinished glides and low headroom send the player back.
                        bool needReturn = wasOnLedge || hadItem || wasLeaning || wasPartial ||
                            !HasStandingHeadroom(curFeet, cc, ctrl, !wasWorldSeat, render);
                        if (needReturn)
                        {
                            if (!wasWorldSeat)
                            {
                                // The return is skipped when it would move the controller more
                                // than 5.5 units.
                                if ((standReturnLocalPos - ctrl.localPosition).sqrMagnitude <= MaxReturnDistSqr)
                                    ctrl.localPosition = standReturnLocalPos;
                            }
                            else
                            {
                                Vector3 standReturnRenderPos = CoordSpace.RealToLocal(standReturnRealPos);
                                if ((standReturnRenderPos - ctrl.position).sqrMagnitude <= MaxReturnDistSqr)
                                    ctrl.position = standReturnRenderPos;
                            }
                        }
                        // Align the embarker's shadow observer with the controller so a stale
                        // observer pose can't shove the player out next frame.
                        var emb = Embarker();
                        // The observer is moved to the controller in the matching space so both
                        // agree on the player's position.
                        if (emb != null && emb.playerObserver != null)
                        {
                            if (!wasWorldSeat && emb.playerObserver.parent == GameState.currentBoat)
                            {
                                emb.playerObserver.localPosition = ctrl.localPosition;
                                // The delay value written here is 2. Failures are ignored.
                                try { FieldFrameDelay?.SetValue(emb, BoxedStandFrameDelay); }
                                catch { /* delay skip is best-effort */ }
                            }
                            else if (wasWorldSeat)
                            {
                                emb.playerObserver.position = ctrl.position;
                            }
                            // This pushes the manual transform edits to the physics engine before
                            // the next query.
                            Physics.SyncTransforms();
                        }
                    }
                }
            }

            PlayerSitPatches.ClearMoveThrottle();
            RestorePlayerControl();
            Plugin.Logger?.LogInfo("[PlayerSit] stood up");
        }

        /// <summary>
        /// Builds the body rotation from the stored seat facing. A boat seat uses the given boat,
        /// or the anchor frame when none is given, for both up and the facing. Returns false when
        /// not sitting or the facing is degenerate.
        /// </summary>
        public bool TryGetBodyWorldRotation(Transform boat, out Quaternion worldRot)
        {
            worldRot = Quaternion.identity;
            if (!Sitting) return false;
            if (!_anchorIsWorld)
            {
                var frame = boat != null ? boat : _anchorParent;
                if (frame == null) return false;
                Vector3 up = frame.up;
                Vector3 localForward = ProjectHorizontal(frame.TransformDirection(_seatForwardLocal), up);
                if (localForward.sqrMagnitude < 0.0001f) return false;
                worldRot = Quaternion.LookRotation(localForward.normalized, up);
                return true;
            }
            Vector3 worldForward = ProjectHorizontal(_seatForwardLocal, Vector3.up);
            if (worldForward.sqrMagnitude < 0.0001f) return false;
            worldRot = Quaternion.LookRotation(worldForward.normalized, Vector3.up);
            return true;
        }

        /// <summary>
        /// Runs every frame. It reads the sit and lean keys, ends the pose when the game state no
        /// longer allows it or the frame changed, reads stand-up input, then advances the glide and
        /// yaw turn.
        /// </summary>
        public void Tick()
        {
            bool escConsumed = false;
            if (!CoopKeybinds.SuppressGameplayInput)
            {
                KeyCode sitKey = Plugin.Cfg.SitKey.Value;
                // The flag stops the lean key from acting on the same frame the sit key did.
                if (sitKey != KeyCode.None && Input.GetKeyDown(sitKey) && EmoteAllowed()) { Toggle(); escConsumed = true; }
                KeyCode leanKey = Plugin.Cfg.LeanKey.Value;
                if (!escConsumed && leanKey != KeyCode.None && Input.GetKeyDown(leanKey) && EmoteAllowed()) ToggleLean();
            }
            if (!Sitting) return;
            var coop = CoopBehaviour.Instance;
            var cc = Refs.charController;
            // Failing any of these global conditions stands the player up, restoring position only
            // when CanRestoreStandPosition allows it.
            if (!GameState.playing || GameState.currentlyLoading || GameState.inBed != null ||
                GameState.sleeping || GameState.recovering || PlayerSwimming.swimming ||
                coop?.PlayingCoop != true ||
                (coop?.Knockdown?.Down ?? false) || cc == null)
            {
                StandUp(CanRestoreStandPosition());
                return;
            }

            var ctrl = cc.transform;
            // A boat seat ends without repositioning if the controller left the anchor frame or
            // the player has no current boat.
            if (!_anchorIsWorld && (_anchorParent == null || ctrl.parent != _anchorParent || GameState.currentBoat == null))
            {
                StandUp(false); return;
            }
            // A world seat ends without repositioning once the player has boarded a boat.
            if (_anchorIsWorld && GameState.currentBoat != null)
            {
                StandUp(false);
                return;
            }
            // A moved, picked-up or otherwise invalid seat item ends the pose with a return.
            if (_seatItem != null && !IsSeatItemStillThere())
            {
                StandUp(true);
                return;
            }
            // Other code may re-enable the controller, so control is taken away again each frame.
            if (cc.enabled || (Refs.ovrController != null && Refs.ovrController.enabled))
                Refs.SetPlayerControl(false);

            // menusOpen is true only when coop exists and no cursor, coop or world menu is up and
            // world gameplay is not paused. Stand-up input is read only in that case.
            bool menusOpen = coop != null && !GameState.inCursorMenu && !coop.CoopMenuOpen &&
                !CoopKeybinds.SuppressGameplayInput &&
                coop.GameMenu?.WorldMenuOpen != true && !coop.WorldGameplayPaused;
            if (menusOpen)
            {
                if (Input.GetKeyDown(KeyCode.Space) || GameInput.GetKeyDown(InputName.Jump))
                {
                    StandUp(true);
                    return;
                }
                if (GameInput.GetKeyDown(InputName.Crouch))
                {
                    IgnoreCrouchFrame = Time.frameCount;
                    StandUp(true);
                    return;
                }
                // Any directional key or an axis beyond 0.5 counts as movement. At 60 fps the 0.22
                // s hold takes about 14 frames.
                if (GameInput.GetKey(InputName.Up) || GameInput.GetKey(InputName.Down) ||
                    GameInput.GetKey(InputName.Left) || GameInput.GetKey(InputName.Right) ||
                    Mathf.Abs(GameInput.GetPrimaryHorizontal()) > 0.5f ||
                    Mathf.Abs(GameInput.GetPrimaryVertical()) > 0.5f)
                {
                    _moveHoldSecs += Time.unscaledDeltaTime;
                    if (_moveHoldSecs >= StandMoveHoldSecs)
                    {
                        StandUp(true);
                        return;
                    }
                }
                else
                {
                    _moveHoldSecs = 0f;
                }
            }
            else
            {
                _moveHoldSecs = 0f;
            }

            // Glide and turn freeze while paused, but the stand-up checks above still run.
            if (Time.timeScale <= 0f || coop?.WorldGameplayPaused == true) return;

            // The step is capped at 0.1 s, so a hitch advances the glide by at most 0.4. At 60 fps
            // each frame adds about 0.067, and the glide finishes in about 15 frames.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            _glideT = Mathf.MoveTowards(_glideT, 1f, dt / SitGlideSec);
            float smooth = Mathf.SmoothStep(0f, 1f, _glideT);

            // World anchors are not written during a pending or in-progress shift. Boat anchors
            // are local to the frame, so they are always written.
            if (!_anchorIsWorld || (!GameState.waitingForShift && !CoordSpace.ShiftingThisFrame))
            {
                if (!_anchorIsWorld && _anchorParent != null && ctrl.parent == _anchorParent)
                {
                    ctrl.localPosition = Vector3.Lerp(_glideStartLocal, _anchorLocalPos, smooth);
                }
                else if (_anchorIsWorld)
                {
                    Vector3 target = CoordSpace.RealToLocal(Vector3.Lerp(_glideStartReal, _anchorRealPos, smooth));
                    ctrl.position = target;
                }
            }

            // The turn runs at 720 degrees per second, so a 180 degree flip takes 0.25 s. When the
            // observer mirror exists, it is rotated and the controller copies its local rotation.
            if (Mathf.Abs(_yawTurnRemaining) > 0.01f)
            {
                const float TurnDegPerSec = 720f;
                float step = TurnDegPerSec * dt;
                float applied = Mathf.Sign(_yawTurnRemaining) * Mathf.Min(Mathf.Abs(_yawTurnRemaining), step);
                _yawTurnRemaining -= applied;
                if (Refs.observerMirror != null)
                {
                    Refs.observerMirror.transform.Rotate(0f, applied, 0f, Space.World);
                    ctrl.localRotation = Refs.observerMirror.transform.localRotation;
                }
                else
                {
                    ctrl.Rotate(0f, applied, 0f, Space.World);
                }
            }
        }

        /// <summary>
        /// Drops every scratch reference, then ends any pose, restoring position only when the game
        /// state allows it.
        /// </summary>
        public void Clear()
        {
            ClearCandidateScratch(MaxCandidateFrames);
            StandUp(CanRestoreStandPosition());
        }

        /// <summary>
        /// Only the reference-typed arrays are cleared. The bool and float arrays are overwritten
        /// on each TrySit.
        /// </summary>
        private static void ClearCandidateScratch(int count)
        {
            int safeCount = Mathf.Min(count, MaxCandidateFrames);
            for (int i = 0; i < safeCount; i++)
            {
                CandidateFrames[i] = default;
                CandidateSeatItems[i] = null;
            }
        }

        /// <summary>
        /// Uses the same conditions Tick treats as pose-ending, except those that make a return
        /// meaningless.
        /// </summary>
        private static bool CanRestoreStandPosition()
        {
            var coop = CoopBehaviour.Instance;
            return GameState.playing && !GameState.currentlyLoading && GameState.inBed == null &&
                   !GameState.sleeping && !GameState.recovering && !PlayerSwimming.swimming &&
                   !(coop?.Knockdown?.Down ?? false);
        }

        /// <summary>
        /// The item must still be sittable in the frame it was sat in, and must not have drifted
        /// more than 0.35 from its start. During a world shift the drift check is skipped because
        /// real-coordinate positions may be in flux.
        /// </summary>
        private bool IsSeatItemStillThere()
        {
            if (_seatItem == null) return false;
            bool wasOnBoat = !_anchorIsWorld;
            if (!IsSittableItem(_seatItem, wasOnBoat, _anchorParent, _seatItemFrame))
                return false;
            if (_anchorIsWorld && (GameState.waitingForShift || CoordSpace.ShiftingThisFrame))
                return true;
            Vector3 nowPos = wasOnBoat && _seatItemFrame != null
                ? _seatItemFrame.InverseTransformPoint(_seatItem.transform.position)
                : CoordSpace.LocalToReal(_seatItem.transform.position);
            return (nowPos - _seatItemStartPos).sqrMagnitude <= MaxSeatItemDriftSqr;
        }

        /// <summary>
        /// A host freeze or pause hands restoration to HostPause. Bed, sleep, recovery and client
        /// sleep leave control off. Otherwise the player controllers are re-enabled. Exceptions are
        /// logged.
        /// </summary>
        private void RestorePlayerControl()
        {
            try
            {
                var coop = CoopBehaviour.Instance;
                bool helm = GameState.inBed != null || GameState.sleeping || GameState.recovering ||
                    (SleepSync.Instance != null && SleepSync.Instance.ClientAsleep) ||
                    (coop?.HostPause?.Frozen ?? false);
                var hp = coop?.HostPause;
                if (hp != null && (hp.Frozen || (coop.Pause?.Active ?? false)))
                    hp.RestoreControlWhenReady();
                else if (!helm && Refs.charController != null && Refs.ovrController != null)
                    Refs.SetPlayerControl(true);
            }
            catch (Exception ex) { Plugin.Logger?.LogWarning("[PlayerSit] RestorePlayerControl failed: " + ex.Message); }
        }

        /// <summary>
        /// Pose keys work only in coop play, while playing and not loading, with no cursor or coop
        /// or world menu open and world gameplay not paused.
        /// </summary>
        private static bool EmoteAllowed()
        {
            var coop = CoopBehaviour.Instance;
            return coop != null && coop.PlayingCoop && GameState.playing &&
                   !GameState.currentlyLoading && !GameState.inCursorMenu && !coop.CoopMenuOpen &&
                   coop.GameMenu?.WorldMenuOpen != true && !coop.WorldGameplayPaused;
        }

        // ================= frame resolution =================

        // Returns true only when the controller lives inside the local embarker's hull containers
        // (walkCol physics + worldBoat render). Anything else reads as "not on boat" and the
        // world-anchor path applies.
        private bool TryResolveFrame(Transform ctrl, out Transform physicsFrame, out Transform renderFrame)
        {
            physicsFrame = null;
            renderFrame = null;
            if (GameState.currentBoat == null || ctrl == null || ctrl.parent == null)
                return false;

            var emb = Embarker();
            // The embarker's private current boat must match both the game's current boat and the
            // controller's parent. Otherwise the player is treated as not on board.
            var board = (emb != null ? FieldCurrentBoat?.GetValue(emb) : null) as EmbarkBoat;
            if (board == null || board.worldBoat != GameState.currentBoat || board.walkCol != ctrl.parent)
                return false;

            physicsFrame = board.walkCol;
            renderFrame = board.worldBoat;
            return true;
        }

        /// <summary>
        /// The offset is half the height minus the center, scaled. For example, height 2 and
        /// center.y 0.4 at scale 1 give 0.6. Non-finite results, or results outside 0.35 to 1.2,
        /// fall back to 0.6.
        /// </summary>
        private static float MeasureFeetOffset(CharacterController cc, Transform ctrl)
        {
            // scaled by the controller's vertical scale
            float scale = ctrl != null ? ctrl.lossyScale.y : 1f;
            float feetOffset = (cc.height * 0.5f - cc.center.y) * scale;
            if (float.IsNaN(feetOffset) || float.IsInfinity(feetOffset) || feetOffset < 0.35f || feetOffset > 1.2f)
                return 0.6f;
            return feetOffset;
        }

        // Render-frame gaze for containing-frame selection: render camera forward, falling
        // back to the controller's forward from eye height.
        private static Ray GetRenderGazeRay(
            Transform ctrl,
            Vector3 curUp, bool curOnBoat,
            Transform curPhysicsFrame, Transform curRenderFrame,
            out Vector3 fallbackForwardRender)
        {
            // The fallback forward is the controller's forward carried from the physics frame into
            // the render frame, or Vector3.forward if that is degenerate.
            fallbackForwardRender = curOnBoat && curPhysicsFrame != null && curRenderFrame != null
                ? curRenderFrame.TransformDirection(curPhysicsFrame.InverseTransformDirection(ctrl.forward)).normalized
                : ctrl.forward.normalized;
            if (fallbackForwardRender.sqrMagnitude < 0.0001f) fallbackForwardRender = Vector3.forward;

            // When a render camera is available, its position and forward define the gaze.
            var renderCam = CoopBehaviour.Instance?.Players?.PickRenderCamera();
            if (renderCam != null)
                return new Ray(renderCam.transform.position, renderCam.transform.forward);

            // Without a camera, the eye is 0.8 above the controller, mapped from the physics frame
            // into the render frame when on a boat.
            Vector3 curEye = curOnBoat && curPhysicsFrame != null && curRenderFrame != null
                ? curRenderFrame.TransformPoint(curPhysicsFrame.InverseTransformPoint(ctrl.position + curUp * 0.8f))
                : ctrl.position + Vector3.up * 0.8f;
            return new Ray(curEye, fallbackForwardRender);
        }

        /// <summary>
        /// Carries a render-space ray and feet point into a frame's physics space by passing
        /// through the render frame's local coordinates. For world candidates they pass through
        /// unchanged. lookHoriz tries the ray, then the fallback forward, then the frame forward,
        /// and ends at Vector3.forward, so it is never zero.
        /// </summary>
        private static void MapRayAndFeetToFrame(
            Ray renderRay, Vector3 feetRenderWorld, Vector3 fallbackForwardRender,
            bool onBoat, Transform physicsFrame, Transform renderFrame,
            out Ray frameRay, out Vector3 frameFeet, out Vector3 frameUp, out Vector3 lookHoriz)
        {
            if (onBoat && renderFrame != null && physicsFrame != null)
            {
                frameRay = new Ray(
                    physicsFrame.TransformPoint(renderFrame.InverseTransformPoint(renderRay.origin)),
                    physicsFrame.TransformDirection(
                        renderFrame.InverseTransformDirection(renderRay.direction)).normalized);
                frameFeet = physicsFrame.TransformPoint(
                    renderFrame.InverseTransformPoint(feetRenderWorld));
                frameUp = physicsFrame.up;
                Vector3 fallbackFrame = physicsFrame.TransformDirection(
                    renderFrame.InverseTransformDirection(fallbackForwardRender));
                lookHoriz = ProjectHorizontal(frameRay.direction, frameUp);
                if (lookHoriz.sqrMagnitude < 0.0001f)
                    lookHoriz = ProjectHorizontal(fallbackFrame, frameUp);
                if (lookHoriz.sqrMagnitude < 0.0001f)
                    lookHoriz = ProjectHorizontal(physicsFrame.forward, frameUp);
            }
            else
            {
                frameRay = new Ray(renderRay.origin, renderRay.direction.normalized);
                frameFeet = feetRenderWorld;
                frameUp = Vector3.up;
                lookHoriz = ProjectHorizontal(frameRay.direction, frameUp);
                if (lookHoriz.sqrMagnitude < 0.0001f)
                    lookHoriz = ProjectHorizontal(fallbackForwardRender, frameUp);
            }
            if (lookHoriz.sqrMagnitude < 0.0001f) lookHoriz = Vector3.forward;
            else lookHoriz = lookHoriz.normalized;
        }

        // Lean path: same render-ray → physics-frame mapping as the Sit path, but discards feet/up.
        private static void GetGazeRays(
            Transform ctrl, Vector3 up, bool onBoat, Transform physicsFrame, Transform renderFrame,
            out Ray physicsRay, out Vector3 lookHoriz)
        {
            Ray renderRay = GetRenderGazeRay(
                ctrl, up, onBoat, physicsFrame, renderFrame, out var fallbackForwardRender);
            MapRayAndFeetToFrame(
                renderRay, Vector3.zero, fallbackForwardRender,
                onBoat, physicsFrame, renderFrame,
                out physicsRay, out _, out _, out lookHoriz);
        }

        /// <summary>
        /// Fills the scratch frame list. Slot 0 is the current frame, then the world if on a boat
        /// and the embarker has a world shifter, then each active hull within 45 units of the eye.
        /// Hulls must have a saveable parent, must not be sunk, and must have a walk collider copy.
        /// Only the current frame is returned when frame switching is impossible.
        /// </summary>
        private static int CollectCandidateFrames(
            PlayerEmbarkerNew emb, Vector3 eyeRenderWorld,
            bool curOnBoat, Transform curPhysicsFrame, Transform curRenderFrame)
        {
            int n = 0;
            CandidateFrames[n++] = new CandidateFrame
            {
                OnBoat = curOnBoat,
                PhysicsFrame = curPhysicsFrame,
                RenderFrame = curRenderFrame
            };

            if (emb == null || emb.playerObserver == null || !CanUseEmbarkerMethods)
                return n;

            // A world candidate is offered only when it could actually be reached by disembarking,
            // which TrySwitchFrame also requires.
            if (curOnBoat && emb.shiftingWorld != null && n < MaxCandidateFrames)
            {
                CandidateFrames[n++] = new CandidateFrame
                {
                    OnBoat = false,
                    PhysicsFrame = null,
                    RenderFrame = null
                };
            }

            var hulls = BoatLocator.FindAllBoats();
            for (int i = 0; i < hulls.Count && n < MaxCandidateFrames; i++)
            {
                var hull = hulls[i];
                if (hull == null || (object)hull == curRenderFrame) continue;
                if (!hull.gameObject.activeInHierarchy) continue;
                // Squared distance 2025 means a 45 unit radius.
                if ((hull.position - eyeRenderWorld).sqrMagnitude > NearbyBoatSearchRadiusSqr)
                    continue;
                var parent = hull.parent;
                if (parent == null || parent.GetComponent<SaveableObject>() == null) continue;
                var boatDamage = parent.GetComponent<BoatDamage>();
                if (boatDamage != null && boatDamage.sunk) continue;
                var walkCopy = FindWalkCopy(hull);
                if (walkCopy == null) continue;

                CandidateFrames[n++] = new CandidateFrame
                {
                    OnBoat = true,
                    PhysicsFrame = walkCopy,
                    RenderFrame = hull
                };
            }

            return n;
        }

        /// <summary>
        /// Returns the walk collider of the first direct child embark collider whose walk collider
        /// is active, or null.
        /// </summary>
        private static Transform FindWalkCopy(Transform hull)
        {
            foreach (var cv in hull.GetComponentsInChildren<BoatEmbarkCollider>(true))
            {
                if (cv == null || cv.transform.parent != hull) continue;
                if (cv.walkCollider == null || !cv.walkCollider.gameObject.activeInHierarchy) continue;
                return cv.walkCollider;
            }
            return null;
        }

        // ================= stand-return candidate frame =================

        // Picks a standable floor in the same frame as the seat itself.
        private static Vector3 ComputeSafeStandReturnInTargetFrame(
            Vector3 seatPoint, Vector3 seatForward, Vector3 up,
            CharacterController cc, Transform ctrl,
            bool onBoat, Transform physicsFrame, Transform renderFrame)
        {
            // Builds the seat's forward and right axes in the target frame. They set the four
            // probe directions.
            Vector3 forward = ProjectHorizontal(seatForward, up);
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            Vector3 right = Vector3.Cross(up, forward);
            right = right.sqrMagnitude > 0.0001f ? right.normalized : Vector3.right;
            float seatLine = Vector3.Dot(seatPoint, up);
            float feetOffset = MeasureFeetOffset(cc, ctrl);

            int bestSupport = -1;
            float bestDist = float.MaxValue;
            Vector3 best = Vector3.zero;
            // Eight probes: two radii times back, forward, right and left. Each casts down 1.7
            // from 0.4 above the seat. Nothing ends the search early, so every probe is tried.
            for (int r = 0; r < StandReturnRadii.Length; r++)
            {
                float radius = StandReturnRadii[r];
                for (int d = 0; d < 4; d++)
                {
                    Vector3 dir = d switch
                    {
                        0 => -forward,
                        1 => forward,
                        2 => right,
                        _ => -right
                    };
                    if (!TryRaycastNearestValid(
                            seatPoint + dir * radius + up * LedgeProbeDist,
                            -up, 1.7f,
                            cc, ctrl, onBoat, physicsFrame, renderFrame,
                            false, null, out var hit))
                        continue;
                    // A normal with up dot below 0.65, a slope steeper than about 49 degrees, is
                    // rejected. So is a floor more than 1.25 below or 0.45 above the seat.
                    if (Vector3.Dot(hit.Normal, up) < 0.65f) continue;
                    float relY = Vector3.Dot(hit.Point, up) - seatLine;
                    if (relY < -1.25f || relY > 0.45f) continue;
                    if (!HasStandingHeadroom(hit.Point, cc, ctrl, onBoat, physicsFrame)) continue;
                    // Probes with more nearby floor support are ranked through SitGeometry
                    // together with their height distance.
                    int support = CountFloorSupport(hit.Point, up, cc, ctrl, onBoat, physicsFrame, renderFrame);
                    float dist = Mathf.Abs(relY);
                    if (SitGeometry.IsBetterStandReturn(support, dist, bestSupport, bestDist))
                    {
                        bestSupport = support;
                        bestDist = dist;
                        best = hit.Point;
                    }
                }
            }

            // With no standable spot, the controller returns to standing on the seat point itself.
            if (bestSupport < 0)
                return seatPoint + up * feetOffset;
            return best + up * feetOffset;
        }

        /// <summary>
        /// Counts how many of the frame's four axis directions have flat floor 0.28 away within
        /// 0.12 of the point's height, giving 0 to 4.
        /// </summary>
        private static int CountFloorSupport(
            Vector3 point, Vector3 up, CharacterController cc, Transform ctrl,
            bool onBoat, Transform physicsFrame, Transform renderFrame)
        {
            int supported = 0;
            for (int i = 0; i < 4; i++)
            {
                Vector3 dir = i switch
                {
                    0 => Vector3.forward,
                    1 => Vector3.back,
                    2 => Vector3.right,
                    _ => Vector3.left
                };
                Vector3 candidateDir = ProjectHorizontal(
                    onBoat && physicsFrame != null ? physicsFrame.TransformDirection(dir) : dir,
                    up);
                if (candidateDir.sqrMagnitude < 0.0001f) continue;
                if (!TryRaycastNearestValid(
                        point + candidateDir.normalized * 0.28f + up * 0.25f,
                        -up, 0.55f,
                        cc, ctrl, onBoat, physicsFrame, renderFrame,
                        false, null, out var probe))
                    continue;
                if (Vector3.Dot(probe.Normal, up) < 0.65f) continue;
                if (Mathf.Abs(Vector3.Dot(probe.Point - point, up)) > 0.12f) continue;
                supported++;
            }
            return supported;
        }

        // Moves the embarker onto the target frame (embark or disembark) before the pose begins.
        private static bool TrySwitchFrame(
            PlayerEmbarkerNew emb,
            bool curOnBoat, Transform curPhysicsFrame, Transform curRenderFrame,
            bool targetOnBoat, Transform targetPhysicsFrame, Transform targetRenderFrame,
            Vector3 seatPointInTarget, Vector3 standReturnInTarget,
            CharacterController cc, Transform ctrl, bool wasSitting)
        {
            // Frame switching is refused without an embarker, observer, the reflection handles, a
            // world shifter for disembarking, or both target frames for embarking.
            if (emb == null || emb.playerObserver == null || !CanUseEmbarkerMethods)
                return false;
            if (!targetOnBoat && emb.shiftingWorld == null)
                return false;
            if (targetOnBoat && (targetRenderFrame == null || targetPhysicsFrame == null))
                return false;

            // The observer is placed at the controller's render-space position before the embarker
            // runs, so it embarks or disembarks from where the player actually is.
            Vector3 observerRender = curOnBoat && curPhysicsFrame != null && curRenderFrame != null
                ? curRenderFrame.TransformPoint(curPhysicsFrame.InverseTransformPoint(ctrl.position))
                : ctrl.position;
            ReleaseCrossFrameHands();

            bool switched = false;
            // The controller is disabled during the switch. On success it stays disabled, because
            // the pose takes control next.
            cc.enabled = false;
            try
            {
                emb.playerObserver.position = observerRender;
                if (targetOnBoat)
                {
                    // Embarking writes a new EmbarkBoat into the embarker, teleports to its walk
                    // collider, and runs the embark routine, all through reflection.
                    FieldCurrentBoat.SetValue(emb, new EmbarkBoat(targetRenderFrame, targetPhysicsFrame));
                    MethodTeleportToWalkCol.Invoke(emb, null);
                    MethodPlayerEmbark.Invoke(emb, null);
                    emb.debugOutCurrentBoat = targetRenderFrame;
                    LevelToTargetFrameYaw(emb.playerObserver, ctrl, onBoat: true);
                    // Resolve the embark trigger that contains the target seat (render frame).
                    if (FieldCurrentSmallCol != null)
                    {
                        Vector3 seatRenderWorld = targetRenderFrame.TransformPoint(
                            targetPhysicsFrame.InverseTransformPoint(seatPointInTarget));
                        Vector3 returnRenderWorld = targetRenderFrame.TransformPoint(
                            targetPhysicsFrame.InverseTransformPoint(standReturnInTarget));
                        FieldCurrentSmallCol.SetValue(emb,
                            FindContainingSmallEmbarkCollider(targetRenderFrame, seatRenderWorld, returnRenderWorld));
                    }
                    Physics.SyncTransforms();
                    // Success is judged by the outcome: the controller is parented to the target
                    // walk collider and the game's current boat is the target hull.
                    switched = ctrl.parent == targetPhysicsFrame && GameState.currentBoat == targetRenderFrame;
                }
                else
                {
                    MethodPlayerDisembark.Invoke(emb, null);
                    LevelToTargetFrameYaw(emb.playerObserver, ctrl, onBoat: false);
                    FieldCurrentSmallCol?.SetValue(emb, null);
                    Physics.SyncTransforms();
                    switched = ctrl.parent != null && GameState.currentBoat == null;
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogWarning("[PlayerSit] cross-frame embark switch failed: " + ex.Message);
                switched = false;
            }
            finally
            {
                // On failure the controller is re-enabled, except when already seated, where it
                // was disabled by the pose.
                if (!switched && !wasSitting && cc != null) cc.enabled = true;
            }
            return switched;
        }

        // Re-anchors pitch/roll onto the target frame's up while preserving yaw.
        private static void LevelToTargetFrameYaw(Transform observer, Transform ctrl, bool onBoat)
        {
            if (observer == null || ctrl == null) return;
            // On a boat, only the local forward's horizontal part is kept. Off a boat, the world
            // forward's horizontal part is kept. The controller copies the observer's rotation.
            if (onBoat)
            {
                Vector3 horiz = ProjectHorizontal(observer.localRotation * Vector3.forward, Vector3.up);
                if (horiz.sqrMagnitude < 0.0001f) horiz = Vector3.forward;
                var rot = Quaternion.LookRotation(horiz.normalized, Vector3.up);
                observer.localRotation = rot;
                ctrl.localRotation = rot;
            }
            else
            {
                Vector3 horiz = ProjectHorizontal(observer.forward, Vector3.up);
                if (horiz.sqrMagnitude < 0.0001f) horiz = Vector3.forward;
                var rot = Quaternion.LookRotation(horiz.normalized, Vector3.up);
                observer.rotation = rot;
                ctrl.rotation = rot;
            }
        }

        // Embark trigger on the hull whose bounds contain the seat or the stand-return point; null if none.
        private static Collider FindContainingSmallEmbarkCollider(Transform hull, Vector3 seatRenderWorld, Vector3 returnRenderWorld)
        {
            if (hull == null) return null;
            // Only direct children tagged EmbarkCol count. The first whose world bounds contain
            // either point wins.
            foreach (var cv in hull.GetComponentsInChildren<BoatEmbarkCollider>(true))
            {
                if (cv == null || cv.transform.parent != hull) continue;
                var col = cv.GetComponent<Collider>();
                if (col == null || !col.CompareTag("EmbarkCol")) continue;
                if (!col.bounds.Contains(seatRenderWorld) && !col.bounds.Contains(returnRenderWorld)) continue;
                return col;
            }
            return null;
        }

        // Same full release a cross-frame embark does (clear UI press-state, let go, then drop
        // any foreign held item) so no half-processed click state survives into the pose.
        private static void ReleaseCrossFrameHands()
        {
            // Runs under a local-input interaction context for every pointer. Non-ShipItem held
            // objects are dropped, and both click fields are unactivated, unclicked and cleared.
            // Each pointer's failure is logged without stopping the rest.
            using (InteractionContext.Begin(InteractionSource.LocalInput))
            foreach (var pointer in UnityEngine.Object.FindObjectsOfType<GoPointer>())
            {
                try
                {
                    var held = pointer.GetHeldItem();
                    if (held != null && !(held is ShipItem))
                        pointer.DropItem();

                    foreach (var fieldName in new[] { "clickedButton", "stickyClickedButton" })
                    {
                        var button = ItemComponents.Read<GoPointerButton>(pointer, fieldName);
                        if (button == null) continue;
                        button.OnUnactivate();
                        button.OnUnactivate(pointer);
                        button.Unclick();
                        button.UnStickyClick();
                        ItemComponents.Set(pointer, fieldName, null);
                    }
                }
                catch (Exception ex) { Plugin.Logger?.LogWarning("[PlayerSit] release hands failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// First casts the gaze up to 2.4 units. Failing that, it casts horizontally from three
        /// heights above the feet. Every hit must pass IsLeanWallCandidate.
        /// </summary>
        private static bool FindLeanSurface(
            Ray physicsRay, Vector3 lookHoriz, Vector3 feetWorld, Vector3 up,
            CharacterController cc, Transform ctrl,
            bool onBoat, Transform physicsFrame, Transform renderFrame,
            float minRelY, out SeatHit wallHit)
        {
            if (TryRaycastNearestValid(
                    physicsRay.origin, physicsRay.direction,
                    MaxLeanReach, cc, ctrl,
                    onBoat, physicsFrame, renderFrame, false, null,
                    out wallHit) &&
                IsLeanWallCandidate(wallHit, feetWorld, up, minRelY))
            {
                return true;
            }

            // Retry at lower heights so gaze aimed slightly above a waist-high wall
            // still picks it up.
            float[] probeHeights = { 0.95f, 0.62f, 0.15f };
            for (int i = 0; i < probeHeights.Length; i++)
            {
                // Each lower probe starts 0.1 behind the feet line so a wall touching the player
                // is still hit, and reaches 1.65 forward.
                Vector3 origin = feetWorld + up * probeHeights[i] - lookHoriz * 0.1f;
                if (TryRaycastNearestValid(
                        origin, lookHoriz,
                        MaxSeatDown, cc, ctrl,
                        onBoat, physicsFrame, renderFrame, false, null,
                        out wallHit) &&
                    IsLeanWallCandidate(wallHit, feetWorld, up, minRelY))
                {
                    return true;
                }
            }

            wallHit = default;
            return false;
        }

        /// <summary>
        /// A candidate lies from minRelY to 2.2 above the feet, with a finite height and a normal
        /// within 0.45 of horizontal.
        /// </summary>
        private static bool IsLeanWallCandidate(SeatHit hit, Vector3 feetWorld, Vector3 up, float minRelY)
        {
            float wallRelY = Vector3.Dot(hit.Point - feetWorld, up);
            float heightDiff = Vector3.Dot(hit.Normal, up);
            return !float.IsNaN(wallRelY) && !float.IsInfinity(wallRelY) &&
                   wallRelY >= minRelY && wallRelY <= 2.2f &&
                   Mathf.Abs(heightDiff) <= 0.45f;
        }

        // ================= math / probe helpers =================

        private static Vector3 ProjectHorizontal(Vector3 vec, Vector3 up)
        {
            // Returns a unit vector, or zero when the input is nearly parallel to up. Callers test
            // sqrMagnitude against 0.0001.
            Vector3 proj = Vector3.ProjectOnPlane(vec, up);
            return proj.sqrMagnitude > 1e-6f ? proj.normalized : Vector3.zero;
        }

        // Gaze probe used by containing-frame selection: a direct floor hit, or a short
        // drop just past a steep hit when nothing blocks the line of sight to it.
        private static bool ProbeGazeSeatInFrame(
            Ray physicsRay, Vector3 feetWorld, Vector3 up,
            CharacterController cc, Transform ctrl,
            bool onBoat, Transform physicsFrame, Transform renderFrame,
            out Vector3 seatPoint, out ShipItem seatItem,
            out float lookDist, out float blockerDist)
        {
            // Defaults keep infinite distances so a failed probe ranks below any successful one.
            seatPoint = feetWorld;
            seatItem = null;
            lookDist = float.PositiveInfinity;
            blockerDist = float.PositiveInfinity;

            if (!TryRaycastNearestValid(
                    physicsRay.origin, physicsRay.direction,
                    MaxSeatReach, cc, ctrl,
                    onBoat, physicsFrame, renderFrame, true, null,
                    out var hit))
            {
                return false;
            }

            // blockerDist records the first valid hit even when it yields no seat.
            blockerDist = hit.Distance;
            float normalUp = Vector3.Dot(hit.Normal, up);
            // A floor-like hit, up dot of at least 0.65, is the seat if its height and headroom
            // are valid. There is no fallback in that case.
            if (normalUp >= 0.65f)
            {
                if (ValidateCandidate(hit.Point, feetWorld, up, cc, ctrl,
                        onBoat, physicsFrame, renderFrame))
                {
                    seatPoint = hit.Point;
                    seatItem = hit.Item;
                    lookDist = hit.Distance;
                    return true;
                }
                return false;
            }

            float hitRelY = Vector3.Dot(hit.Point - feetWorld, up);
            // A wall-like face within the height window is tried for a seat just past its top. The
            // floor there is probed 0.14 beyond the hit, from 0.65 up, down 0.9.
            if (normalUp >= -0.15f && hitRelY >= -MaxSeatDown && hitRelY <= MaxSeatUp)
            {
                Vector3 lookHoriz = ProjectHorizontal(physicsRay.direction, up);
                if (lookHoriz.sqrMagnitude < 0.0001f)
                    lookHoriz = ProjectHorizontal(-hit.Normal, up);
                if (lookHoriz.sqrMagnitude > 0.0001f &&
                    TryRaycastNearestValid(
                        hit.Point + lookHoriz.normalized * 0.14f + up * 0.65f,
                        -up, 0.9f, cc, ctrl, onBoat, physicsFrame, renderFrame,
                        true, null, out var fallback) &&
                    Vector3.Dot(fallback.Normal, up) >= 0.65f &&
                    ValidateCandidate(fallback.Point, feetWorld, up,
                        cc, ctrl, onBoat, physicsFrame, renderFrame))
                {
                    // Line of sight runs from the ray origin to 0.18 above the fallback point,
                    // stopping 0.05 short and ignoring the seat item itself. The seat is accepted
                    // only if nothing blocks it or the span is 0.08 or less.
                    Vector3 fallbackDelta = fallback.Point + up * 0.18f - physicsRay.origin;
                    float fallbackLen = fallbackDelta.magnitude;
                    if (!(fallbackLen > EdgePullback &&
                          TryRaycastNearestValid(
                              physicsRay.origin, fallbackDelta / fallbackLen,
                              fallbackLen - 0.05f, cc, ctrl, onBoat, physicsFrame, renderFrame,
                              true, fallback.Item, out _)))
                    {
                        seatPoint = fallback.Point;
                        seatItem = fallback.Item;
                        lookDist = hit.Distance;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A point passes when it lies from 1.65 below to 1.45 above the feet and has seated
        /// headroom.
        /// </summary>
        private static bool ValidateCandidate(
            Vector3 candidate, Vector3 feetWorld, Vector3 up,
            CharacterController cc, Transform ctrl,
            bool onBoat, Transform physicsFrame, Transform renderFrame)
        {
            float relY = Vector3.Dot(candidate - feetWorld, up);
            if (relY < -MaxSeatDown || relY > MaxSeatUp) return false;
            return HasSeatedHeadroom(candidate, up, cc, ctrl, onBoat, physicsFrame, renderFrame);
        }

        /// <summary>
        /// Floor is probed 0.4 ahead of and behind the seat, casting down 1.25 from 0.15 up. A
        /// miss, or a floor more than 0.22 below the seat, counts as a drop. Walls are sphere-cast
        /// 0.42 each way at 0.4 up, ignoring the seat item.
        /// </summary>
        private static void ProbeSurroundings(
            Vector3 seatPoint, Vector3 lookHoriz, Vector3 up,
            CharacterController cc, Transform ctrl,
            bool onBoat, Transform physicsFrame, Transform renderFrame, ShipItem seatItem,
            out bool dropForward, out bool dropBack,
            out bool wallForward, out bool wallBack)
        {
            float seatRelY = Vector3.Dot(seatPoint, up);

            dropForward = !TryRaycastNearestValid(
                    seatPoint + lookHoriz * LedgeProbeDist + up * 0.15f, -up, 1.25f,
                    cc, ctrl, onBoat, physicsFrame, renderFrame, true, null, out var forwardDown) ||
                Vector3.Dot(forwardDown.Point, up) < seatRelY - LedgeDropThreshold;

            dropBack = !TryRaycastNearestValid(
                    seatPoint - lookHoriz * LedgeProbeDist + up * 0.15f, -up, 1.25f,
                    cc, ctrl, onBoat, physicsFrame, renderFrame, true, null, out var backDown) ||
                Vector3.Dot(backDown.Point, up) < seatRelY - LedgeDropThreshold;

            Vector3 wallOrigin = seatPoint + up * LedgeProbeDist;
            wallForward = TrySphereCastBlocked(wallOrigin, 0.12f, lookHoriz, WallProbeDist,
                cc, ctrl, onBoat, physicsFrame, renderFrame, true, seatItem);
            wallBack = TrySphereCastBlocked(wallOrigin, 0.12f, -lookHoriz, WallProbeDist,
                cc, ctrl, onBoat, physicsFrame, renderFrame, true, seatItem);
        }

        /// <summary>
        /// Clear means a 0.16 sphere can rise 0.65 from 0.22 above the point. Items are not
        /// considered.
        /// </summary>
        private static bool HasSeatedHeadroom(
            Vector3 seatPoint, Vector3 up, CharacterController cc, Transform ctrl,
            bool onBoat, Transform physicsFrame, Transform renderFrame)
        {
            return !TrySphereCastBlocked(seatPoint + up * 0.22f, 0.16f, up, 0.65f,
                cc, ctrl, onBoat, physicsFrame, renderFrame, false, null);
        }

        private static bool HasStandingHeadroom(Vector3 floorPoint, CharacterController cc, Transform ctrl, bool onBoat, Transform physicsFrame)
        {
            Vector3 up = onBoat && physicsFrame != null ? physicsFrame.up : Vector3.up;
            // Clear height is the scaled controller height minus 0.3, clamped to 0.8 to 1.6.
            // Height 2 gives 1.6. The sphere starts 0.25 above the floor.
            float habitable = Mathf.Clamp(cc.height * (ctrl != null ? ctrl.lossyScale.y : 1f) - 0.3f, 0.8f, 1.6f);
            return !TrySphereCastBlocked(floorPoint + up * SitGlideSec, 0.16f, up, habitable,
                cc, ctrl, onBoat, physicsFrame, null, false, null);
        }

        /// <summary>
        /// Looks for a ShipItem among the collider's parents, then falls back to the owning item
        /// rigidbody's ShipItem.
        /// </summary>
        private static ShipItem ResolveShipItem(Collider col)
        {
            if (col == null) return null;
            var item = col.GetComponentInParent<ShipItem>();
            if (item != null) return item;
            var body = col.GetComponentInParent<ItemRigidbody>();
            return body != null ? body.GetShipItem() : null;
        }

        /// <summary>
        /// Rejects inactive or held items, three layers, items a remote player holds, and items in
        /// a stove, inventory slot or box. The item must belong to the same boat frame, or to no
        /// boat for world seats.
        /// </summary>
        private static bool IsSittableItem(ShipItem item, bool onBoat, Transform physicsFrame, Transform renderFrame)
        {
            if (item == null || !item.gameObject.activeInHierarchy || item.held != null) return false;
            switch (item.gameObject.layer)
            {
                case 2:
                case 5:
                case 26:
                    return false;
            }
            if (ItemSync.Instance != null && ItemSync.Instance.HeldByRemotePlayer(item)) return false;
            var body = item.itemRigidbodyC;
            if (body != null)
            {
                if (body.inStove) return false;
                if (body.GetCurrentInventorySlot() != null) return false;
                if (body.GetCurrentBox() != null) return false;
            }
            if (onBoat)
                return item.currentActualBoat == renderFrame ||
                       (physicsFrame != null && item.currentWalkCol == physicsFrame);
            return item.currentActualBoat == null;
        }

        /// <summary>
        /// Ignores triggers, the controller and its children, and anything under the embarker. Item
        /// hits are valid only when items are included, the item is not ignored, and it is
        /// sittable. Other surfaces are judged by SitGeometry from layer, buttons and frame
        /// membership.
        /// </summary>
        private static bool IsValidPhysicsHit(
            Collider col, CharacterController cc, Transform ctrl,
            bool onBoat, Transform physicsFrame, Transform renderFrame,
            bool includeItems, ShipItem ignoreItem,
            out ShipItem item)
        {
            item = null;
            if (col == null || col.isTrigger) return false;
            if (col == (Collider)cc) return false;
            if (ctrl != null && col.transform.IsChildOf(ctrl)) return false;
            if (col.GetComponentInParent<PlayerEmbarkerNew>() != null) return false;

            item = ResolveShipItem(col);
            if (item != null)
            {
                if (!includeItems || item == ignoreItem) return false;
                return IsSittableItem(item, onBoat, physicsFrame, renderFrame);
            }

            bool hasNonDockBtn, hasDockPushCol;
            InspectButtons(col.transform, out hasNonDockBtn, out hasDockPushCol);
            // On a boat, surfaces under the physics frame are ours. Off a boat, boat-tagged
            // parents mark another vessel.
            bool onMyPhysicsFrame = onBoat && physicsFrame != null && col.transform.IsChildOf(physicsFrame);
            bool onOtherBoat = !onBoat && IsBoatTagged(col.transform);
            return SitGeometry.IsValidNonItemSurface(
                col.gameObject.layer, hasNonDockBtn, hasDockPushCol,
                onBoat, onMyPhysicsFrame, onOtherBoat);
        }

        /// <summary>
        /// Walks up the parents. Any non-dock button stops the walk, while dock push colliders only
        /// set their flag.
        /// </summary>
        private static void InspectButtons(Transform t, out bool hasNonDockButton, out bool hasDockPushCol)
        {
            hasNonDockButton = false;
            hasDockPushCol = false;
            for (; t != null; t = t.parent)
            {
                var btn = t.GetComponent<GoPointerButton>();
                if (btn == null) continue;
                if (btn is DockPushCol) hasDockPushCol = true;
                else { hasNonDockButton = true; return; }
            }
        }

        // Visual ShipItem pass: rejects the controller, its own hierarchy and the embarker,
        // then accepts only sittable ShipItems.
        private static bool IsValidVisualItemHit(
            Collider col, CharacterController cc, Transform ctrl,
            bool onBoat, Transform physicsFrame, Transform renderFrame,
            ShipItem ignoreItem, out ShipItem item)
        {
            item = null;
            if (col == null) return false;
            if (col == (Collider)cc) return false;
            if (ctrl != null && col.transform.IsChildOf(ctrl)) return false;
            if (col.GetComponentInParent<PlayerEmbarkerNew>() != null) return false;
            item = col.GetComponentInParent<ShipItem>();
            if (item == null || item == ignoreItem) return false;
            return IsSittableItem(item, onBoat, physicsFrame, renderFrame);
        }

        /// <summary>
        /// True if the transform or any parent carries either boat tag.
        /// </summary>
        private static bool IsBoatTagged(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.CompareTag("Boat") || t.CompareTag("WalkColBoat")) return true;
            return false;
        }

        // Engine ray (physics frame) → render-frame ray for the visual ShipItem pass.
        private static void ToRenderRay(
            Vector3 physicsOrigin, Vector3 physicsDir,
            bool onBoat, Transform physicsFrame, Transform renderFrame,
            out Vector3 renderOrigin, out Vector3 renderDir)
        {
            if (onBoat && physicsFrame != null && renderFrame != null)
            {
                renderOrigin = renderFrame.TransformPoint(physicsFrame.InverseTransformPoint(physicsOrigin));
                renderDir = renderFrame.TransformDirection(
                    physicsFrame.InverseTransformDirection(physicsDir)).normalized;
            }
            else
            {
                renderOrigin = physicsOrigin;
                renderDir = physicsDir.normalized;
            }
        }

        // @physicsOrigin/@physicsDir are always in the physics frame. The visual pass re-casts
        // in the render frame to catch ShipItems and converts the hit back to physics.
        private static bool TryRaycastNearestValid(
            Vector3 physicsOrigin, Vector3 physicsDir, float maxDistance,
            CharacterController cc, Transform ctrl,
            bool onBoat, Transform physicsFrame, Transform renderFrame,
            bool includeItems, ShipItem ignoreItem,
            out SeatHit best)
        {
            best = default;
            // Zero-length rays and near-zero directions return no hit.
            if (maxDistance <= 0.001f || physicsDir.sqrMagnitude < 1e-6f) return false;
            Vector3 physicsDirN = physicsDir.normalized;
            float bestDistance = float.MaxValue;
            bool found = false;

            // The physics pass ignores triggers and keeps the nearest valid hit.
            int count = Physics.RaycastNonAlloc(physicsOrigin, physicsDirN, ProbeHits, maxDistance, -604161, QueryTriggerInteraction.Ignore);
            var hits = count >= ProbeHits.Length
                ? Physics.RaycastAll(physicsOrigin, physicsDirN, maxDistance, -604161, QueryTriggerInteraction.Ignore)
                : ProbeHits;
            if (!ReferenceEquals(hits, ProbeHits)) count = hits?.Length ?? 0;
            for (int i = 0; i < count; i++)
            {
                if (!IsValidPhysicsHit(hits[i].collider, cc, ctrl, onBoat, physicsFrame, renderFrame,
                        includeItems, ignoreItem, out var item)) continue;
                if (hits[i].distance < bestDistance)
                {
                    bestDistance = hits[i].distance;
                    best = new SeatHit
                    {
                        Point = hits[i].point,
                        Normal = hits[i].normal,
                        Distance = hits[i].distance,
                        Item = item
                    };
                    found = true;
                }
            }

            // The item pass re-casts through the render frame with trigger colliders included. It
            // reuses ProbeHits, so it must run only after the physics loop has finished reading
            // it.
            if (includeItems)
            {
                ToRenderRay(physicsOrigin, physicsDirN, onBoat, physicsFrame, renderFrame,
                    out var renderOrigin, out var renderDir);
                int visualCount = Physics.RaycastNonAlloc(renderOrigin, renderDir, ProbeHits, maxDistance, -604165, QueryTriggerInteraction.Collide);
                var visualHits = visualCount >= ProbeHits.Length
                    ? Physics.RaycastAll(renderOrigin, renderDir, maxDistance, -604165, QueryTriggerInteraction.Collide)
                    : ProbeHits;
                if (!ReferenceEquals(visualHits, ProbeHits)) visualCount = visualHits?.Length ?? 0;
                for (int i = 0; i < visualCount; i++)
                {
                    if (!IsValidVisualItemHit(visualHits[i].collider, cc, ctrl, onBoat, physicsFrame, renderFrame,
                            ignoreItem, out var item)) continue;
                    // A visual item hit replaces the physics hit only when it is nearer.
                    if (visualHits[i].distance >= bestDistance) continue;

                    bestDistance = visualHits[i].distance;
                    Vector3 hitPoint = visualHits[i].point;
                    Vector3 hitNormal = visualHits[i].normal;
                    // The visual point and normal are converted back into the physics frame so
                    // callers get one consistent space.
                    if (onBoat && physicsFrame != null && renderFrame != null)
                    {
                        hitPoint = physicsFrame.TransformPoint(renderFrame.InverseTransformPoint(hitPoint));
                        hitNormal = physicsFrame.TransformDirection(
                            renderFrame.InverseTransformDirection(hitNormal)).normalized;
                    }

                    best = new SeatHit
                    {
                        Point = hitPoint,
                        Normal = hitNormal,
                        Distance = visualHits[i].distance,
                        Item = item
                    };
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Returns true at the first valid obstruction, checking the physics pass first and then
        /// the render-frame item pass. It has the same early exits and buffer reuse as
        /// TryRaycastNearestValid.
        /// </summary>
        private static bool TrySphereCastBlocked(
            Vector3 physicsOrigin, float radius, Vector3 physicsDir, float maxDistance,
            CharacterController cc, Transform ctrl,
            bool onBoat, Transform physicsFrame, Transform renderFrame,
            bool includeItems, ShipItem ignoreItem)
        {
            if (maxDistance <= 0.001f || physicsDir.sqrMagnitude < 1e-6f) return false;
            Vector3 physicsDirN = physicsDir.normalized;
            int count = Physics.SphereCastNonAlloc(physicsOrigin, radius, physicsDirN, ProbeHits, maxDistance, -604161, QueryTriggerInteraction.Ignore);
            var hits = count >= ProbeHits.Length
                ? Physics.SphereCastAll(physicsOrigin, radius, physicsDirN, maxDistance, -604161, QueryTriggerInteraction.Ignore)
                : ProbeHits;
            if (!ReferenceEquals(hits, ProbeHits)) count = hits?.Length ?? 0;
            for (int i = 0; i < count; i++)
            {
                if (IsValidPhysicsHit(hits[i].collider, cc, ctrl, onBoat, physicsFrame, renderFrame,
                        includeItems, ignoreItem, out _)) return true;
            }
            // Visual ShipItem sphere-cast pass (mirrors the visual raycast pass).
            if (includeItems)
            {
                ToRenderRay(physicsOrigin, physicsDirN, onBoat, physicsFrame, renderFrame,
                    out var renderOrigin, out var renderDir);
                int visualCount = Physics.SphereCastNonAlloc(renderOrigin, radius, renderDir, ProbeHits, maxDistance, -604165, QueryTriggerInteraction.Collide);
                var visualHits = visualCount >= ProbeHits.Length
                    ? Physics.SphereCastAll(renderOrigin, radius, renderDir, maxDistance, -604165, QueryTriggerInteraction.Collide)
                    : ProbeHits;
                if (!ReferenceEquals(visualHits, ProbeHits)) visualCount = visualHits?.Length ?? 0;
                for (int i = 0; i < visualCount; i++)
                {
                    if (IsValidVisualItemHit(visualHits[i].collider, cc, ctrl, onBoat, physicsFrame, renderFrame,
                            ignoreItem, out _)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Describes one candidate frame. OnBoat false with null frames is the world; otherwise
        /// PhysicsFrame is a walk collider and RenderFrame its hull.
        /// </summary>
        private struct CandidateFrame
        {
            public bool OnBoat;
            public Transform PhysicsFrame;
            public Transform RenderFrame;
        }

        /// <summary>
        /// Holds the nearest valid hit, expressed in the physics frame. Item is set when the hit
        /// belongs to a sittable ShipItem.
        /// </summary>
        private struct SeatHit
        {
            public Vector3 Point;
            public Vector3 Normal;
            public float Distance;
            public ShipItem Item;
        }
    }
}
