// Stand-in for Unity's UGUI assembly (UnityEngine.UI.dll): the graphic components keep their
// values in memory; nothing is drawn. The text setter is a real, non-inlined virtual method so
// that Harmony can patch it as in the game.
using System.Runtime.CompilerServices;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        string _text = string.Empty;

        public virtual string text
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => _text;
            [MethodImpl(MethodImplOptions.NoInlining)] set => _text = value ?? string.Empty;
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}
