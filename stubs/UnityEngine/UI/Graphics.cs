// Stand-in for UnityEngine.UI (not Unity): Graphic, MaskableGraphic, Image, Text, Shadow, Outline.
namespace UnityEngine.UI
{
    /// <summary>
    /// Unity's Graphic derives from UIBehaviour and builds and draws a mesh, but this stub only
    /// stores settings.
    /// </summary>
    public abstract class Graphic : MonoBehaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        [field: SerializeField] public Sprite sprite { get; set; }
    }

    public class Text : MaskableGraphic
    {
        [field: SerializeField] public string text { get; set; } = "";
        [field: SerializeField] public Font font { get; set; }
        [field: SerializeField] public int fontSize { get; set; } = 14;
        [field: SerializeField] public TextAnchor alignment { get; set; }
        [field: SerializeField] public bool supportRichText { get; set; } = true;
        [field: SerializeField] public bool resizeTextForBestFit { get; set; }
        [field: SerializeField] public int resizeTextMinSize { get; set; } = 10;
        [field: SerializeField] public int resizeTextMaxSize { get; set; } = 40;
    }

    public class Shadow : MonoBehaviour
    {
        [field: SerializeField] public Color effectColor { get; set; } = new(0f, 0f, 0f, 0.5f);
    }

    public class Outline : Shadow { }
}
