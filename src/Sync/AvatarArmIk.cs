using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// The hand targets of one remote avatar's arms, in avatar-root local space, so they ride along
    /// with the avatar. Whatever poses a held item after animation (AvatarBodyEffects for a
    /// spyglass or quadrant at the eye) sets them; the arm pose reads them later in the same frame.
    /// </summary>
    internal sealed class AvatarArmIk
    {
        private struct Target
        {
            internal bool Active;
            internal Vector3 RootLocalPos;
            internal bool Persist;
            internal int Frame;
        }

        private Target _right;
        private Target _left;

        /// <summary>
        /// Sets or releases one hand's target. A target that does not persist counts only in the
        /// frame it was set: callers that pose an item every frame never release it, so the hand
        /// goes back to its animation the first frame they stop. A persisting target stays until
        /// it is released.
        /// </summary>
        public void SetTarget(bool rightHand, bool active, Vector3 rootLocalPos, bool persist)
        {
            var target = new Target
            {
                Active = active,
                RootLocalPos = rootLocalPos,
                Persist = persist,
                Frame = Time.frameCount,
            };
            if (rightHand) _right = target;
            else _left = target;
        }

        /// <summary>The hand's target in avatar-root local space; false when the hand follows its animation.</summary>
        internal bool TryGetTarget(bool rightHand, out Vector3 rootLocalPos)
        {
            Target target = rightHand ? _right : _left;
            bool live = target.Active && (target.Persist || target.Frame == Time.frameCount);
            rootLocalPos = live ? target.RootLocalPos : Vector3.zero;
            return live;
        }
    }
}
