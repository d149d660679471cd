using System;

namespace SailwindCoop.Sync
{
    // Pure, Unity-free math for Deck/Ledge sitting, so it can be unit-tested
    // without loading the game or Unity
    public static class SitGeometry
    {
        // Desired seated eye heights above deck/ledge surface
        public const float SeatedEyeDeck = 0.72f;
        public const float SeatedEyeLedge = 0.76f;
        public const float PelvisClearance = 0.11f;
        public const float LeanRailStandoff = 0.34f;
        public const float LeanBackStandoff = 0.28f;

        public const int SeatMask = -604165;
        public const int PhysicsSeatMask = -604161;
        public const float CrossFrameOcclusionSlack = 0.08f;

        public enum LeanMode : byte { None, Back, Rail }

        // Returns None if hitRelY isn't in the plausible hip to chest window
        // or the surface isn't close to vertical; prefers Rail when the hit
        // is at most hip height, there's a drop beyond it and no wall above
        // the rail. Otherwise falls back to Back, flipped
        public static LeanMode ChooseLeanMode(
            float hitRelY,
            float normalDotUp,
            bool dropBeyond,
            bool wallAboveRail,
            out bool flipToBack)
        {
            // NaN and infinite heights are rejected first; an absolute normalDotUp above 0.45
            // means the surface is too far from vertical to lean on.
            if (float.IsNaN(hitRelY) || float.IsInfinity(hitRelY) ||
                hitRelY < 0.35f || hitRelY > 2.2f ||
                System.Math.Abs(normalDotUp) > 0.45f)
            {
                flipToBack = false;
                return LeanMode.None;
            }

            // Rail needs the hit at or below 1.25 with open space beyond it; any other valid hit
            // becomes Back.
            if (hitRelY <= 1.25f && dropBeyond && !wallAboveRail)
            {
                flipToBack = false;
                return LeanMode.Rail;
            }

            flipToBack = true;
            return LeanMode.Back;
        }

        // Always hip-anchored, no surface measurement needed: the head dips
        // 0.05-0.09m depending on the lean
        public static float ComputeLeanHeadHeight(float initialHeight, LeanMode mode)
        {
            float dip = mode == LeanMode.Rail ? 0.09f : 0.05f;
            // The result never goes below -0.25: initial 0.3 with Rail gives 0.21, and initial
            // -0.22 with Back clamps to -0.25.
            return Math.Max(-0.25f, initialHeight - dip);
        }

        /// <summary>
        /// Alcohol of 10 or less gives 0, 50 gives 0.5, and 90 or more saturates at 1.
        /// </summary>
        public static float NormalizeDrunkFactor(byte alcohol) =>
            alcohol > 10 ? Math.Min(1f, (alcohol - 10f) / 80f) : 0f;

        // Nothing near a heat source; otherwise the stronger of the rain
        // ramp and the night ramp scaled by latitude, wetness or light rain
        public static float ComputeColdBreathFactor(
            float nightFactor,
            float rainIntensity,
            float latitudeZ,
            float wetFactor,
            bool nearHeatSource)
        {
            if (nearHeatSource)
                return 0f;

            float night = Clamp01(nightFactor);
            float rain = float.IsNaN(rainIntensity) || float.IsInfinity(rainIntensity)
                ? 0f
                : Math.Max(0f, rainIntensity);
            float wet = Clamp01(wetFactor);

            // Heavy rain alone reaches at most 0.85: rain of 4 gives 0, 6.25 gives 0.425, and 8.5
            // or more gives 0.85.
            float dry = InverseLerp(4f, 8.5f, rain) * 0.85f;

            float miles = 0f;
            if (night > 0.45f)
            {
                // Night ramp runs from 0 at 0.45 to 1 at full night; night 0.725 with latitude 31
                // gives 0.5 * 0.5 = 0.25.
                float nightRamp = (night - 0.45f) / 0.55f;
                float highLatitude = float.IsNaN(latitudeZ) || float.IsInfinity(latitudeZ)
                    ? 0f
                    : InverseLerp(26f, 36f, latitudeZ);
                float boatDry = wet * 0.65f;
                float springRain = InverseLerp(1f, 4.5f, rain) * 0.5f;
                // Only the strongest modifier counts: wetness caps at 0.65 and light rain at 0.5,
                // while latitude alone can reach 1.
                float bonusModifier = Math.Max(highLatitude, Math.Max(boatDry, springRain));
                miles = nightRamp * bonusModifier;
            }

            return Clamp01(Math.Max(dry, miles));
        }

        private static float Clamp01(float value) =>
            float.IsNaN(value) ? 0f : Math.Max(0f, Math.Min(1f, value));

        /// <summary>
        /// An empty or reversed range yields 0 instead of dividing by zero.
        /// </summary>
        private static float InverseLerp(float a, float b, float value) =>
            b <= a ? 0f : Clamp01((value - a) / (b - a));

        // Picks which way to face and whether to sit at ledge height, from
        // whether each side drops off and whether each side has a wall
        public static void ChooseSeatFacing(
            bool dropForward, bool dropBack,
            bool wallForward, bool wallBack,
            out bool flipToBack, out bool onLedge)
        {
            // Face the one side that drops with no wall; forward is taken only when the back does
            // not also drop.
            if (dropForward && !wallForward && !dropBack)
            {
                flipToBack = false;
                onLedge = true;
                return;
            }
            if (dropBack && !wallBack && (!dropForward || wallForward))
            {
                flipToBack = true;
                onLedge = true;
                return;
            }
            // Reached with both sides dropping only when both are open or the back is walled,
            // giving a forward-facing ledge seat.
            if (dropForward && dropBack)
            {
                onLedge = true;
                flipToBack = wallForward && !wallBack;
                return;
            }

            // No usable drop, so sit at deck height, turning away only from a forward-only wall.
            onLedge = false;
            flipToBack = wallForward && !wallBack;
        }

        // Chooses the seated head height from the surface eye height minus
        // the feet offset, capped below the standing height and clamped to
        // an absolute floor.
        public static float ComputeSeatedHeadHeight(
            float initialHeight, float feetOffset, bool onLedge)
        {
            float surfaceTop = onLedge ? SeatedEyeLedge : SeatedEyeDeck;
            // Feet offsets outside the open range 0.25 to 1.5 fall back to 0.6.
            float feet = (feetOffset > 0.25f && feetOffset < 1.5f) ? feetOffset : 0.6f;
            float derived = surfaceTop - feet;

            const float sitEyeHeightBias = 0.62f;
            float fromComputed = initialHeight - sitEyeHeightBias;

            float floor = -0.6f;
            // Initial 1.0 on deck with feet 0.6 gives derived 0.12, fromComputed 0.38 and ceiling
            // 0.55, so 0.12. Raising the ceiling to the floor keeps the result at or above -0.6.
            float ceiling = initialHeight - 0.45f;
            if (ceiling < floor)
                ceiling = floor;
            return Math.Max(floor, Math.Min(ceiling, Math.Min(derived, fromComputed)));
        }

        // A surface with a non-dock button is never a seat, nor is layer 2
        // without a dock push collider; on a boat the surface must be on the
        // boat's walk collider; off a boat layer 8 and boat-tagged surfaces
        // are excluded.
        public static bool IsValidNonItemSurface(
            int layer, bool hasNonDockButton, bool hasDockPushCol,
            bool onBoat, bool inBoatWalkCol, bool isBoatTagged)
        {
            if (hasNonDockButton) return false;
            if (layer == 2 && !hasDockPushCol) return false;
            if (onBoat) return inBoatWalkCol;
            return layer != 8 && !isBoatTagged;
        }

        // Among candidates that have a seat, picks the closest one that no
        // other candidate's blocker occludes by more than the slack.
        // Returns -1 if there is none.
        public static int ChooseBestCrossFrameCandidate(
            int count, bool[] hasSeat, float[] seatLookDist, float[] blockerDist)
        {
            if (count <= 0 || hasSeat == null || seatLookDist == null ||
                blockerDist == null)
            {
                return -1;
            }

            // Only the first n entries are read, n being the smallest of count and the three
            // lengths, so mismatched arrays never index out of range.
            int n = Math.Min(count, Math.Min(hasSeat.Length,
                Math.Min(seatLookDist.Length, blockerDist.Length)));
            int best = -1;
            float bestDist = float.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                if (!hasSeat[i]) continue;
                float seatDist = seatLookDist[i];
                if (float.IsNaN(seatDist) || float.IsInfinity(seatDist) ||
                    seatDist <= 0f)
                {
                    continue;
                }
                bool occluded = false;
                // Any other candidate's blocker, even one without a seat, occludes this seat when
                // more than 0.08 closer; invalid blocker distances are ignored.
                for (int j = 0; j < n; j++)
                {
                    if (j == i) continue;
                    float dist = blockerDist[j];
                    if (float.IsNaN(dist) || float.IsInfinity(dist) || dist <= 0f)
                    {
                        continue;
                    }
                    if (dist + CrossFrameOcclusionSlack < seatDist)
                    {
                        occluded = true;
                        break;
                    }
                }
                if (occluded) continue;
                // Seats within 0.0001 of the best count as ties and keep the lower index.
                if (best < 0 || seatDist < bestDist - 0.0001f)
                {
                    bestDist = seatDist;
                    best = i;
                }
            }
            return best;
        }

        // Tiebreaker for the stand-instead-of-sit search: strictly more
        // supporting rays wins, and among ties the one with the smaller
        // relative height error wins.
        public static bool IsBetterStandReturn(
            int supportCount, float absRelY,
            int bestSupportCount, float bestAbsRelY)
        {
            // A negative best support count means nothing has been recorded yet.
            if (bestSupportCount < 0) return true;
            if (supportCount != bestSupportCount) return supportCount > bestSupportCount;
            // Height errors within 0.0001 count as ties and keep the current best.
            return absRelY < bestAbsRelY - 0.0001f;
        }

        public static float ComputeSitDrop(float hipHeight)
        {
            // Unreadable or implausibly low hip heights fall back to a standard 0.78m drop
            if (float.IsNaN(hipHeight) || float.IsInfinity(hipHeight) || hipHeight <= 0.35f)
                return 0.78f;
            // Hip 1.0 gives 0.89; hip 0.4 gives 0.29, raised to 0.35; tall hips cap at 1.2.
            return Math.Max(0.35f, Math.Min(1.2f, hipHeight - PelvisClearance));
        }
    }
}
