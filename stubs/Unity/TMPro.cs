// Stand-in for TextMesh Pro's text, input field and font types: plain, lets the plug-in run; not
// the package. Text and settings are stored and read back; nothing is laid out or drawn.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514,
        Left = 4097,
        Right = 4100,
        MidlineLeft = 8193,
        MidlineRight = 8196
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    public enum FontStyles
    {
        Normal = 0
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public abstract class TMP_Text : Graphic
    {
        private string m_Text = "";
        private float m_FontSize = 36f;
        private TMP_FontAsset m_Font;
        private FontStyles m_FontStyle = FontStyles.Normal;
        private TextAlignmentOptions m_Alignment = TextAlignmentOptions.TopLeft;
        private TextOverflowModes m_OverflowMode = TextOverflowModes.Overflow;
        private bool m_EnableWordWrapping = true;
        private bool m_RichText = true;

        public string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public float fontSize { get { return m_FontSize; } set { m_FontSize = value; } }
        public TMP_FontAsset font { get { return m_Font; } set { m_Font = value; } }
        public FontStyles fontStyle { get { return m_FontStyle; } set { m_FontStyle = value; } }
        public TextAlignmentOptions alignment { get { return m_Alignment; } set { m_Alignment = value; } }
        public TextOverflowModes overflowMode { get { return m_OverflowMode; } set { m_OverflowMode = value; } }
        public bool enableWordWrapping { get { return m_EnableWordWrapping; } set { m_EnableWordWrapping = value; } }
        public bool richText { get { return m_RichText; } set { m_RichText = value; } }

        // The colour's alpha.
        public float alpha
        {
            get { return color.a; }
            set { Color c = color; color = new Color(c.r, c.g, c.b, value); }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
            public SubmitEvent()
            {
            }
        }

        private string m_Text = "";
        private int m_CharacterLimit;
        private bool m_IsFocused;
        private TMP_Text m_TextComponent;
        private Graphic m_Placeholder;
        private OnChangeEvent m_OnValueChanged;
        private SubmitEvent m_OnSubmit;
        private SubmitEvent m_OnEndEdit;

        public TMP_Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; UpdateLabel(); } }
        public bool isFocused { get { return m_IsFocused; } }

        // A copy made by Instantiate gets events of its own, as listeners added at run time are
        // not copied by the engine.
        public OnChangeEvent onValueChanged
        {
            get
            {
                if (m_OnValueChanged == null || !ReferenceEquals(m_OnValueChanged.m_Owner, this)) m_OnValueChanged = new OnChangeEvent { m_Owner = this };
                return m_OnValueChanged;
            }
            set { m_OnValueChanged = value; if (value != null) value.m_Owner = this; }
        }

        public SubmitEvent onSubmit
        {
            get
            {
                if (m_OnSubmit == null || !ReferenceEquals(m_OnSubmit.m_Owner, this)) m_OnSubmit = new SubmitEvent { m_Owner = this };
                return m_OnSubmit;
            }
            set { m_OnSubmit = value; if (value != null) value.m_Owner = this; }
        }

        public SubmitEvent onEndEdit
        {
            get
            {
                if (m_OnEndEdit == null || !ReferenceEquals(m_OnEndEdit.m_Owner, this)) m_OnEndEdit = new SubmitEvent { m_Owner = this };
                return m_OnEndEdit;
            }
            set { m_OnEndEdit = value; if (value != null) value.m_Owner = this; }
        }

        // Above 0, longer text is cut to this many characters.
        public int characterLimit
        {
            get { return m_CharacterLimit; }
            set
            {
                m_CharacterLimit = System.Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) text = m_Text.Substring(0, m_CharacterLimit);
            }
        }

        // A change shows in the text component and raises onValueChanged.
        public string text
        {
            get { return m_Text; }
            set
            {
                string v = value ?? "";
                if (m_CharacterLimit > 0 && v.Length > m_CharacterLimit) v = v.Substring(0, m_CharacterLimit);
                if (v == m_Text) return;
                m_Text = v;
                UpdateLabel();
                onValueChanged.Invoke(m_Text);
            }
        }

        // Focus for typing; a field that is off or not interactable takes none.
        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !interactable) return;
            m_IsFocused = true;
        }

        // Leaving the field ends the edit: onEndEdit gets the text.
        public void DeactivateInputField()
        {
            if (!m_IsFocused) return;
            m_IsFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        private void OnDisable()
        {
            DeactivateInputField();
        }

        // The text component shows the text; the placeholder shows while it is empty.
        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }
    }
}
