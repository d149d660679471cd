using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Converts between this game's scene positions, which the floating origin shifts, and real
    /// positions, which are the same in every game of the session. Messages carry real positions.
    /// </summary>
    public static class CoordSpace
    {
        private static int _seenFrame = -1;
        private static Vector3 _seenOffset;
        private static int _shiftFrame = -1;

        /// <summary>A world is in play, so scene positions mean something.</summary>
        public static bool Ready => GameState.playing && !GameState.currentlyLoading;

        /// <summary>
        /// The origin moved during this frame, so positions taken before it and after it differ by
        /// the shift. Found by watching the offset; a shift is reported from the first frame it is
        /// looked for after it happened.
        /// </summary>
        public static bool ShiftingThisFrame
        {
            get
            {
                Vector3 offset = Offset();
                int frame = Time.frameCount;
                if (_seenFrame >= 0 && offset != _seenOffset) _shiftFrame = frame;
                _seenOffset = offset;
                _seenFrame = frame;
                return _shiftFrame == frame;
            }
        }

        public static Vector3 LocalToReal(Vector3 local)
        {
            // Without the game's manager there is no floating origin, and scene positions are real.
            FloatingOriginManager origin = FloatingOriginManager.instance;
            return origin != null ? origin.ShiftingPosToRealPos(local) : local;
        }

        public static Vector3 RealToLocal(Vector3 real)
        {
            FloatingOriginManager origin = FloatingOriginManager.instance;
            return origin != null ? origin.RealPosToShiftingPos(real) : real;
        }

        private static Vector3 Offset() => LocalToReal(Vector3.zero);
    }
}
