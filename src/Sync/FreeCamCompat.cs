using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Whether a free-camera or photo-mode mod has taken the view away from the player's head, so
    /// that what the camera sees is not where the player stands. Such mods either move the
    /// player's own camera off the body or switch it off for a camera of their own; both show in
    /// the scene, whichever mod did it.
    /// </summary>
    internal static class FreeCamCompat
    {
        /// <summary>The camera that renders is not the one on the player's head.</summary>
        public static bool IsFreeCameraOn
        {
            get
            {
                Camera view = Camera.main;
                Transform player = CoopBehaviour.Instance?.Players?.LocalPlayer;
                return view != null && player != null && !view.transform.IsChildOf(player);
            }
        }

        /// <summary>The player's own camera is switched off, so another one shows the world.</summary>
        public static bool IsPhotoModeOpen
        {
            get
            {
                Transform player = CoopBehaviour.Instance?.Players?.LocalPlayer;
                Camera own = player != null ? player.GetComponentInChildren<Camera>(true) : null;
                return own != null && !own.isActiveAndEnabled;
            }
        }
    }
}
