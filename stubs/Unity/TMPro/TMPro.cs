// Stand-in for TextMesh Pro (TMPro): texts, input fields and dropdowns as plain state, no rendering.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    // What a text's layout pass made of it.
    public class TMP_TextInfo
    {
        /// <summary>
        /// This is the only field here, whereas TextMesh Pro's text info also holds per-character,
        /// word, line and mesh data.
        /// </summary>
        public TMP_Text textComponent;
    }

    public class TMP_Text : MaskableGraphic
    {
        // Texts changed this frame: their mesh is rebuilt (and OnPreRenderText raised) once the frame ends.
        private static readonly List<TMP_Text> s_Dirty = new List<TMP_Text>();

        static TMP_Text()
        {
            Engine.OnFrameEnd += Rebuild;
            Engine.OnReset += () => s_Dirty.Clear();
        }

        [SerializeField] private string m_text = "";
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private FontStyles m_fontStyle = FontStyles.Normal;

        public readonly TMP_TextInfo textInfo = new TMP_TextInfo();

        public event Action<TMP_TextInfo> OnPreRenderText;

        public virtual string text
        {
            get => m_text;
            set
            {
                m_text = value ?? "";
                SetDirty();
            }
        }

        public float fontSize
        {
            get => m_fontSize;
            set
            {
                m_fontSize = value;
                SetDirty();
            }
        }

        public FontStyles fontStyle
        {
            get => m_fontStyle;
            set
            {
                m_fontStyle = value;
                SetDirty();
            }
        }

        private void SetDirty()
        {
            if (!s_Dirty.Contains(this))
            {
                s_Dirty.Add(this);
            }
        }

        private static void Rebuild()
        {
            foreach (TMP_Text t in s_Dirty.ToArray())
            {
                if (t == null)
                {
                    s_Dirty.Remove(t);
                }
                else if (t.isActiveAndEnabled)
                {
                    s_Dirty.Remove(t);
                    t.textInfo.textComponent = t;
                    t.OnPreRenderText?.Invoke(t.textInfo);
                }
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        [SerializeField] private string m_Text = "";
        public ContentType contentType = ContentType.Standard;

        public string text
        {
            get => m_Text;
            // Setting text here raises no event; in TextMesh Pro the setter sends onValueChanged,
            // which this stub does not have.
            set => m_Text = value ?? "";
        }

        // Focused while it is the selected control.
        public bool isFocused => IsSelected && isActiveAndEnabled;
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public string text = "";

            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField] private int m_Value;
        public List<OptionData> options = new List<OptionData>();
        public DropdownEvent onValueChanged = new DropdownEvent();
        public RectTransform template;

        public int value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input)
        {
            Set(input, false);
        }

        // As in TextMesh Pro: ignored without options or when unchanged, clamped to the options.
        private void Set(int input, bool notify)
        {
            if (options.Count == 0 || input == m_Value)
            {
                return;
            }
            m_Value = Mathf.Clamp(input, 0, options.Count - 1);
            if (notify)
            {
                onValueChanged.Invoke(m_Value);
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
        }

        public void AddOptions(List<string> optionList)
        {
            foreach (string s in optionList)
            {
                options.Add(new OptionData(s));
            }
        }
    }
}
