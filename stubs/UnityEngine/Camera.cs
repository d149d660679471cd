// Stand-in for the Unity engine: cameras. A camera holds its place in the scene and draws nothing;
// Camera.main is the first enabled camera tagged "MainCamera", as in Unity.
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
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
