// Stand-in for TextMeshPro (TMPro), which can't be had here: text components as plain state that
// nothing draws; a host reads the text back.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public sealed class TMP_FontAsset : Object
    {
    }

    public enum TextWrappingModes
    {
        NoWrap
    }

    public enum TextAlignmentOptions
    {
        TopLeft
    }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize;
        public TextWrappingModes textWrappingMode;
        public TextAlignmentOptions alignment;
        public bool richText = true;
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }

    public sealed class TMP_InputField : MonoBehaviour
    {
    }
}
