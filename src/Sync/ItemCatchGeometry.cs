/*
 * Stateless geometry for catching a moving item, with every vector passed as separate float parts.
 * EvaluateCandidate measures the item (point b, velocity v, coming from a) against a reach point
 * in front of eye e. It rejects the item or returns a score that rises with a poorer view and a
 * larger miss. IsApproachingReach is a looser early check out to 3.8 units.
 * ClampBigCatchLocalOffset bounds the hold offset of a big catch. Any input that isn't finite is
 * rejected or replaced.
 */
using System;

namespace SailwindCoop.Sync
{
    public static class ItemCatchGeometry
    {
        public const float MinSpeedMps = 1.8f;
        public const float MaxSpeedMps = 40f;
        public const float CatchWindowSeconds = 0.28f;
        public const float OwnReleaseGraceSeconds = 0.35f;

        public const float SmallCatchRadius = 1.65f;
        public const float BigCatchRadius = 1.95f;

        public const float MaxEyeDistanceSmall = 2.45f;
        public const float MaxEyeDistanceBig = 2.85f;

        public const float ReachForwardOffset = 0.65f;
        public const float ReachDownOffset = 0.25f;

        public const float MinViewDot = 0.42f;
        public const float ApproachNotifyDistance = 3.8f;

        public static bool EvaluateCandidate(
            float ex, float ey, float ez,
            float fx, float fy, float fz,
            float ux, float uy, float uz,
            float ax, float ay, float az,
            float bx, float by, float bz,
            float vx, float vy, float vz,
            bool isBig,
            bool recentlyReleasedBySelf,
            float sinceReleaseSec,
            out float score)
        {
            // score stays infinite on every rejection path.
            score = float.PositiveInfinity;
            if (!Finite(ex) || !Finite(ey) || !Finite(ez)
                || !Finite(fx) || !Finite(fy) || !Finite(fz)
                || !Finite(ux) || !Finite(uy) || !Finite(uz)
                || !Finite(ax) || !Finite(ay) || !Finite(az)
                || !Finite(bx) || !Finite(by) || !Finite(bz)
                || !Finite(vx) || !Finite(vy) || !Finite(vz)
                || !Finite(sinceReleaseSec))
            {
                return false;
            }

            float flen2 = fx * fx + fy * fy + fz * fz;
            // A zero forward vector rejects the item, while a zero up vector falls back to world
            // +Y below.
            if (flen2 < 1.0e-6f) return false;
            float flen = 1f / (float)Math.Sqrt(flen2);
            fx *= flen; fy *= flen; fz *= flen;

            float ulen2 = ux * ux + uy * uy + uz * uz;
            if (ulen2 > 1.0e-6f)
            {
                float ulen = 1f / (float)Math.Sqrt(ulen2);
                ux *= ulen; uy *= ulen; uz *= ulen;
            }
            else
            {
                ux = 0f; uy = 1f; uz = 0f;
            }

            float speed2 = vx * vx + vy * vy + vz * vz;
            // Comparing squared speeds keeps the 1.8–40 m/s window without a square root.
            if (speed2 < MinSpeedMps * MinSpeedMps || speed2 > MaxSpeedMps * MaxSpeedMps) return false;
            float speed = (float)Math.Sqrt(speed2);

            float eyeDirX = bx - ex;
            float eyeDirY = by - ey;
            float eyeDirZ = bz - ez;
            float eyeDist = (float)Math.Sqrt(eyeDirX * eyeDirX + eyeDirY * eyeDirY + eyeDirZ * eyeDirZ);

            float maxEye = isBig ? MaxEyeDistanceBig : MaxEyeDistanceSmall;
            if (eyeDist > maxEye) return false;

            // An item this player released is ignored for 0.35 s. Until 1.2 s it is also ignored
            // while it moves away from the eye within 60° (cosine above 0.5).
            if (recentlyReleasedBySelf)
            {
                if (sinceReleaseSec < OwnReleaseGraceSeconds) return false;
                if (sinceReleaseSec < 1.2f && eyeDist > 0.0001f)
                {
                    float awayDot = (vx * eyeDirX + vy * eyeDirY + vz * eyeDirZ) / (speed * eyeDist);
                    if (awayDot > 0.5f) return false;
                }
            }

            // The look-ahead is capped so the item moves at most 0.45 in it. At 20 m/s, 0.05 s
            // would cover 1.0, so dt becomes 0.0225.
            float dt = 0.05f;
            float travel = speed * dt;
            if (travel > 0.45f) dt = 0.45f / speed;

            float fx2 = bx + vx * dt;
            float fy2 = by + vy * dt;
            float fz2 = bz + vz * dt;

            // The reach point sits 0.65 forward and 0.25 down from the eye.
            float px = ex - ux * ReachDownOffset + fx * ReachForwardOffset;
            float py = ey - uy * ReachDownOffset + fy * ReachForwardOffset;
            float pz = ez - uz * ReachDownOffset + fz * ReachForwardOffset;

            // The closest point is found on the segment from a to the advanced b. The projection
            // is clamped to 0..1, and a degenerate segment just uses a.
            float segX = fx2 - ax;
            float segY = fy2 - ay;
            float segZ = fz2 - az;
            float segLen2 = segX * segX + segY * segY + segZ * segZ;
            float tBest = segLen2 > 1.0e-8f
                ? Clamp01(((px - ax) * segX + (py - ay) * segY + (pz - az) * segZ) / segLen2)
                : 0f;

            float closestX = ax + segX * tBest;
            float closestY = ay + segY * tBest;
            float closestZ = az + segZ * tBest;

            float cx = closestX - px, cy = closestY - py, cz = closestZ - pz;
            float dBest = (float)Math.Sqrt(cx * cx + cy * cy + cz * cz);

            float radius = isBig ? BigCatchRadius : SmallCatchRadius;
            if (dBest > radius) return false;

            // The better of the view angles to b and to the closest point is kept. An item sitting
            // on the eye counts as straight ahead.
            float viewDotEqbob = eyeDist > 0.0001f
                ? (fx * eyeDirX + fy * eyeDirY + fz * eyeDirZ) / eyeDist
                : 1f;

            float closestEyeX = closestX - ex, closestEyeY = closestY - ey, closestEyeZ = closestZ - ez;
            float closestEyeLen = (float)Math.Sqrt(closestEyeX * closestEyeX + closestEyeY * closestEyeY + closestEyeZ * closestEyeZ);
            float viewDotClosest = closestEyeLen > 0.0001f
                ? (fx * closestEyeX + fy * closestEyeY + fz * closestEyeZ) / closestEyeLen
                : 1f;

            float viewDot = Math.Max(viewDotEqbob, viewDotClosest);
            // A poor view is still allowed when the item is within 0.75 of the eye and not behind
            // it.
            if (viewDot < MinViewDot)
            {
                if (!(eyeDist < 0.75f && viewDot >= 0f)) return false;
            }

            float toBobX = bx - px, toBobY = by - py, toBobZ = bz - pz;
            float toBob = (float)Math.Sqrt(toBobX * toBobX + toBobY * toBobY + toBobZ * toBobZ);
            // An item more than 1.05 from the reach point is rejected when it is heading toward
            // that point with a cosine above 0.65.
            if (toBob > 1.05f)
            {
                float towardDot = (vx * toBobX + vy * toBobY + vz * toBobZ) / (speed * toBob);
                if (towardDot > ReachForwardOffset) return false;
            }

            // For example, viewDot 0.9 and dBest 1.0 give 0.1*2 + 1.0*0.65 = 0.85.
            score = (1f - Math.Max(0f, viewDot)) * 2f + dBest * 0.65f;
            return true;
        }

        public static bool IsApproachingReach(
            float ex, float ey, float ez,
            float fx, float fy, float fz,
            float bx, float by, float bz,
            float vx, float vy, float vz,
            out float eyeDist)
        {
            // eyeDist stays infinite on early rejections. After it is computed, it is returned
            // even if the later checks fail.
            eyeDist = float.PositiveInfinity;
            if (!Finite(ex) || !Finite(ey) || !Finite(ez)
                || !Finite(fx) || !Finite(fy) || !Finite(fz)
                || !Finite(bx) || !Finite(by) || !Finite(bz)
                || !Finite(vx) || !Finite(vy) || !Finite(vz))
            {
                return false;
            }

            float flen2 = fx * fx + fy * fy + fz * fz;
            if (flen2 < 1.0e-6f) return false;
            float flen = 1f / (float)Math.Sqrt(flen2);
            fx *= flen; fy *= flen; fz *= flen;

            float speed2 = vx * vx + vy * vy + vz * vz;
            if (speed2 < MinSpeedMps * MinSpeedMps || speed2 > MaxSpeedMps * MaxSpeedMps) return false;
            float speed = (float)Math.Sqrt(speed2);

            float dx = bx - ex, dy = by - ey, dz = bz - ez;
            eyeDist = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (eyeDist <= 0.1f || eyeDist > ApproachNotifyDistance) return false;

            float viewDot = (fx * dx + fy * dy + fz * dz) / eyeDist;
            if (viewDot < MinViewDot) return false;

            // This is positive when the velocity points back toward the eye, and it must exceed
            // 0.2.
            float towardDot = -(vx * dx + vy * dy + vz * dz) / (speed * eyeDist);
            return towardDot > 0.2f;
        }

        public static void ClampBigCatchLocalOffset(float lx, float ly, float lz, float holdDistance,
            out float cx, out float cy, out float cz)
        {
            // A missing or non-positive hold distance falls back to 1.15, which gives a z range of
            // 0.9775–1.6. With 2, the range becomes 1.7–2.3.
            float ref_ = Finite(holdDistance) && holdDistance > 0f ? holdDistance : 1.15f;
            float minZ = Math.Max(0.95f, ref_ * 0.85f);
            float maxZ = Math.Max(1.6f, ref_ * 1.15f);

            cx = Finite(lx) ? Clamp(lx, -0.35f, 0.35f) : 0f;
            cy = Finite(ly) ? Clamp(ly, -0.45f, 0.20f) : 0f;
            // A non-finite z snaps to the near limit, while non-finite x and y go to 0.
            cz = Finite(lz) ? Clamp(lz, minZ, maxZ) : minZ;
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        private static float Clamp(float v, float min, float max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }
    }
}
