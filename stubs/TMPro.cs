// Stand-in for TextMesh Pro text components: they keep text and colour, nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;

        public void ForceMeshUpdate() { }
    }

    /// <summary>Text on a UI canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>Text in world space.</summary>
    public class TextMeshPro : TMP_Text
    {
    }
}
