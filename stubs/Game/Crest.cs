// Stand-in for the Crest ocean that the game ships (its Crest namespace, in the game's assemblies):
// the ocean object and the helper that samples the water height under a point. The stand-in water
// is a plain flat surface: at the ocean object's height (its sea level), or at 0 without one.
using UnityEngine;

namespace Crest
{
    /// <summary>The ocean of the scene; Instance is null while no ocean exists.</summary>
    public class OceanRenderer : MonoBehaviour
    {
        public static OceanRenderer Instance { get; private set; }

        /// <summary>The height of the still water: the ocean object's height.</summary>
        public float SeaLevel => transform.position.y;

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    /// <summary>Samples the water height at one point, set by Init and read by Sample.</summary>
    public class SampleHeightHelper
    {
        private Vector3 _queryPos;

        /// <summary>
        /// Sets the point to sample. minLength (the smallest wave length that matters) and
        /// allowMultipleCallsPerFrame change nothing on flat water.
        /// </summary>
        public void Init(Vector3 queryPos, float minLength = 0f, bool allowMultipleCallsPerFrame = false, Object requester = null)
        {
            _queryPos = queryPos;
        }

        /// <summary>The water height at the point; always available on the flat stand-in water.</summary>
        public bool Sample(out float height)
        {
            OceanRenderer ocean = OceanRenderer.Instance;
            height = ocean != null ? ocean.SeaLevel : 0f;
            return true;
        }
    }
}
