// Stand-in for TextMeshPro (TMPro), used only to build and run this repo here.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, Justified }
    public class TMP_FontAsset : ScriptableObject { }

    // Plain text state; nothing is measured or rendered.
    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36;
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
    }
    public class TextMeshProUGUI : TMP_Text { }
}
