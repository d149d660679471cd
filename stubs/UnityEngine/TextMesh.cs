// Stand-in for the Unity engine: a 3D text label. It holds its text and draws nothing.
namespace UnityEngine
{
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }
}
