// Stand-in for TextMeshPro as the game's IL2CPP build exposes it (Il2CppTMPro): a text label that keeps its settings.
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { Center = 514, Top = 258 }
    public enum TextOverflowModes { Overflow = 0 }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Center;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
    }
}
