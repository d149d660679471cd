// Stand-in for the Unity engine: cameras. A camera holds its place in the scene and draws nothing;
// Camera.main is the first enabled camera tagged "MainCamera", as in Unity. Each frame, after
// LateUpdate, every enabled camera that draws to the screen renders: onPreCull, then onPostRender,
// are called for it, as around Unity's culling and drawing (a camera rendered by hand calls them too).
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>Called for each camera before it culls the scene.</summary>
        public static CameraCallback onPreCull;

        /// <summary>Called for each camera after it has drawn the scene.</summary>
        public static CameraCallback onPostRender;

        /// <summary>The frame's render: every enabled camera that draws to the screen.</summary>
        internal static void RenderFrame()
        {
            foreach (Camera camera in Object.FindObjectsOfType<Camera>())
                if (camera.isActiveAndEnabled && camera.targetTexture == null) camera.Draw();
        }

        /// <summary>One render of this camera: nothing is drawn between the two callbacks.</summary>
        private void Draw()
        {
            onPreCull?.Invoke(this);
            onPostRender?.Invoke(this);
        }

        /// <summary>The first enabled camera tagged "MainCamera" in an active object, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Object.FindObjectsOfType<Camera>())
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }
    }
}
