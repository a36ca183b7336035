// Stand-in for Unity's UI controls (UnityEngine.UI Selectable, Button, Toggle, Slider, Scrollbar, ScrollRect, layout groups): plain state, no rendering.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        // The one selected control (the event system's current selection).
        private static Selectable s_Selected;

        static Selectable()
        {
            Engine.OnReset += () => s_Selected = null;
        }

        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;

        public bool interactable
        {
            get => m_Interactable;
            set => m_Interactable = value;
        }

        public Graphic targetGraphic
        {
            get => m_TargetGraphic;
            set => m_TargetGraphic = value;
        }

        // As the editor wires it: the Image on the same object unless another graphic is set.
        public Image image
        {
            // Unity's getter is only targetGraphic as Image, with no lookup; this stub falls back
            // to the object's Image when no target graphic is set.
            get => (m_TargetGraphic != null ? m_TargetGraphic : GetComponent<Image>()) as Image;
            set => m_TargetGraphic = value;
        }

        protected bool IsSelected => s_Selected == this;

        public virtual void Select()
        {
            s_Selected = this;
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get => m_OnClick;
            set => m_OnClick = value;
        }
    }

    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] private bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn != value)
                {
                    m_IsOn = value;
                    onValueChanged.Invoke(value);
                }
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            m_IsOn = value;
        }
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField] private float m_Value;
        /// <summary>
        /// These are plain fields here, so changing minValue or maxValue leaves the stored value
        /// unclamped until it is next set, while Unity's properties re-clamp it at once.
        /// </summary>
        public float minValue = 0f;
        public float maxValue = 1f;
        public SliderEvent onValueChanged = new SliderEvent();

        public float value
        {
            get => m_Value;
            set
            {
                float v = Clamped(value);
                if (v != m_Value)
                {
                    m_Value = v;
                    onValueChanged.Invoke(v);
                }
            }
        }

        public void SetValueWithoutNotify(float value)
        {
            m_Value = Clamped(value);
        }

        private float Clamped(float v)
        {
            return Mathf.Clamp(v, minValue, maxValue);
        }
    }

    public class Scrollbar : Selectable
    {
        [SerializeField] private float m_Value;

        public float value
        {
            get => m_Value;
            // There is no onValueChanged here, unlike Unity's Scrollbar.
            set => m_Value = Mathf.Clamp01(value);
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public Scrollbar horizontalScrollbar;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : UIBehaviour
    {
        [SerializeField] private RectOffset m_Padding = new RectOffset();

        public RectOffset padding
        {
            get => m_Padding;
            set => m_Padding = value;
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}
