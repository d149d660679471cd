// Stand-in for the Unity engine: the physics scene's transform syncing. With autoSyncTransforms
// off, moved colliders reach the physics scene at the next SyncTransforms (or simulation step).
namespace UnityEngine
{
    public static partial class Physics
    {
        /// <summary>Off, as in a new Unity project.</summary>
        public static bool autoSyncTransforms { get; set; }

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>The frame of the last SyncTransforms; collider queries use poses as of then.</summary>
        internal static int SyncedFrame { get; private set; } = -1;

        public static void SyncTransforms() => SyncedFrame = Time.frameCount;
    }
}
