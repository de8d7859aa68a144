// Stand-in for TextMeshPro (TMPro): text components hold their text, colour and sprite asset; the input field
// holds its text and focus and fires its events. Nothing is drawn.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_SpriteAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_SpriteAsset m_spriteAsset;
        public virtual string text { get { return m_text; } set { m_text = value; } }
        public TMP_SpriteAsset spriteAsset { get { return m_spriteAsset; } set { m_spriteAsset = value; } }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected string m_Text = "";
        [System.NonSerialized] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [System.NonSerialized] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [System.NonSerialized] SelectionEvent m_OnSelect = new SelectionEvent();

        public TMP_Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; } }
        public SubmitEvent onEndEdit { get { return m_OnEndEdit; } set { m_OnEndEdit = value; } }
        public SelectionEvent onSelect { get { return m_OnSelect; } set { m_OnSelect = value; } }
        public bool isFocused { get; private set; }

        /// <summary>Setting it shows it in textComponent and fires onValueChanged when it changes.</summary>
        public string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? "";
                // Unlike TextMeshPro, the new value is stored without applying the field's
                // character limit or character validation.
                if (m_Text == value) return;
                m_Text = value;
                if (m_TextComponent != null) m_TextComponent.text = value;
                m_OnValueChanged.Invoke(value);
            }
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            // Focus is set at once here; TextMeshPro's field activates on its next update, so
            // isFocused stays false there until then.
            isFocused = true;
        }

        /// <summary>Ends editing: fires onEndEdit when the field had focus.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            m_OnSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }
    }
}
