// Stand-in for TextMesh Pro (namespace TMPro, shipped with the engine): the world-space label
// component the mod's idle-point markers add; a plain holder of the members the mod sets.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514 }
    public enum TextWrappingModes { NoWrap = 0 }

    public class TextMeshPro : MonoBehaviour
    {
        public string text { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public TextWrappingModes textWrappingMode { get; set; }
        public float fontSize { get; set; }
    }
}
