// Stand-in for Unity's UI graphics (UnityEngine.UI Graphic, Image, Text; UnityEngine Canvas, CanvasGroup, Sprite): plain state, no rendering.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class Sprite : Object
    {
    }

    [UnityEngine.Internal.UsesRectTransform]
    public class Canvas : Behaviour
    {
    }

    [UnityEngine.Internal.UsesRectTransform]
    public class CanvasGroup : Behaviour
    {
        private float m_Alpha = 1f;

        public float alpha
        {
            get => m_Alpha;
            set => m_Alpha = Mathf.Clamp01(value);
        }

        public bool interactable = true;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;

        public virtual Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] private Sprite m_Sprite;

        public Sprite sprite
        {
            get => m_Sprite;
            set => m_Sprite = value;
        }

        // Without pixel data a sprite has no native size here: the rect keeps its size.
        public void SetNativeSize()
        {
        }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = "";

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }
    }
}
