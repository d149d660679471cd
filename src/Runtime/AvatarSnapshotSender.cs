using System;
using SailwindCoop.Net;
using UnityEngine;

namespace SailwindCoop.Runtime
{
    // Sends the ride snapshot from LateUpdate, after motion controllers have posed the body and
    // before voice reads spatial speaker positions.
    [DefaultExecutionOrder(10000)]
    internal sealed class AvatarSnapshotSender : MonoBehaviour
    {
        internal CoopBehaviour Owner;

        private void LateUpdate()
        {
            // Nothing is sent while there is no session and no role.
            if (Owner == null || !Owner.isActiveAndEnabled) return;
            if (Owner.Net != null && Owner.Net.State == LinkState.Idle &&
                Owner.Net.Role == Role.None)
                return;
            // The pose can only be trusted once the final bone transforms are current.
            try { Owner.Belts?.LatePlace(); }
            catch (Exception ex)
            { Plugin.Logger.ReportError("[Coop] Updating remote belts failed", ex, ref _beltFailures); }
            // Each stage has its own try block, so a failing belt update does not stop the pose
            // send, and a failing pose send does not stop the voice update.
            try
            {
                Owner.Players.SendLocalPose(Time.unscaledDeltaTime);
            }
            catch (Exception ex)
            {
                Plugin.Logger.ReportError("[Coop] Sending avatar snapshot failed", ex, ref _failures);
            }
            // Runs after the pose send so the speakers take this frame's positions.
            try { Owner.Voice?.LatePlaceSpeakers(); }
            catch (Exception ex)
            { Plugin.Logger.ReportError("[Coop] Updating voice speakers failed", ex, ref _voiceFailures); }
        }
        /// <summary>
        /// Each stage keeps its own repeat state for error reports.
        /// </summary>
        private CoopLog.Repeat _failures;
        private CoopLog.Repeat _beltFailures;
        private CoopLog.Repeat _voiceFailures;
    }
}
