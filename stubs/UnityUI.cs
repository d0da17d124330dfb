// Stand-in for Unity's UI, TextMeshPro and Input System packages, not the packages themselves: the
// components hold what is set, and the mouse button is pressed by the host for one frame.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { MidlineLeft = 513 }

    public sealed class TMP_FontAsset : UnityEngine.Object { }

    public sealed class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public UnityEngine.Vector4 margin { get; set; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl
    {
        /// <summary>Set by the host; the player loop clears it when the frame ends.</summary>
        public bool wasPressedThisFrame { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl();
    }
}
