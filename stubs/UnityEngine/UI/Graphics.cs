// Stand-in for UnityEngine.UI (not Unity): Graphic, MaskableGraphic, Image, Text, Shadow, Outline.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public bool raycastTarget { get; set; } = true;
        [field: SerializeField] public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public void SetAllDirty() { }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [field: SerializeField] public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Type type { get; set; }
        [field: SerializeField] public float fillAmount { get; set; } = 1f;
        [field: SerializeField] public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        [field: SerializeField] public string text { get; set; } = "";
        [field: SerializeField] public Font font { get; set; }
        [field: SerializeField] public int fontSize { get; set; } = 14;
        [field: SerializeField] public FontStyle fontStyle { get; set; }
        [field: SerializeField] public TextAnchor alignment { get; set; }
        [field: SerializeField] public bool supportRichText { get; set; } = true;
        [field: SerializeField] public bool resizeTextForBestFit { get; set; }
        [field: SerializeField] public int resizeTextMinSize { get; set; } = 10;
        [field: SerializeField] public int resizeTextMaxSize { get; set; } = 40;
        [field: SerializeField] public HorizontalWrapMode horizontalOverflow { get; set; }
        [field: SerializeField] public VerticalWrapMode verticalOverflow { get; set; }
        [field: SerializeField] public float lineSpacing { get; set; } = 1f;
    }

    public class Shadow : MonoBehaviour
    {
        [field: SerializeField] public Color effectColor { get; set; } = new(0f, 0f, 0f, 0.5f);
        [field: SerializeField] public Vector2 effectDistance { get; set; } = new(1f, -1f);
        [field: SerializeField] public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow { }
}
