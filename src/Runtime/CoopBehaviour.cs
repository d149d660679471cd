using UnityEngine;

namespace SailwindCoop.Runtime
{
    /// <summary>
    /// The one object that runs co-op: it creates, ticks and clears every co-op part.
    /// </summary>
    public sealed class CoopBehaviour : MonoBehaviour
    {
        public static CoopBehaviour Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            // Before gameplay reads input, so a key that ends a capture is not also played.
            CoopKeybinds.Tick();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
