// Stands in for TMP_InputField of TextMesh Pro (TMPro): the text, its settings and its events.
// Nobody types here; selecting the field tells onSelect and leaving it tells onEndEdit.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            IntegerNumber,
            Password
        }

        public enum InputType
        {
            Standard,
            Password
        }

        public enum CharacterValidation
        {
            None,
            Alphanumeric
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public class SelectionEvent : UnityEvent<string>
        {
        }

        private string current = string.Empty;

        /// <summary>
        /// Setting a different text shows it in the text component and tells onValueChanged.
        /// </summary>
        public string text
        {
            get { return current; }
            set
            {
                string newText = value ?? string.Empty;
                if (newText == current)
                {
                    return;
                }
                current = newText;
                if (textComponent != null)
                {
                    textComponent.text = newText;
                }
                onValueChanged.Invoke(newText);
            }
        }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public SelectionEvent onSelect { get; set; } = new SelectionEvent();

        public ContentType contentType { get; set; }

        public InputType inputType { get; set; }

        public CharacterValidation characterValidation { get; set; }

        /// <summary>
        /// Single-line fields are all that is made here.
        /// </summary>
        public bool multiLine
        {
            get { return false; }
        }

        public TMP_Text textComponent { get; set; }

        public Graphic placeholder { get; set; }

        public RectTransform textViewport { get; set; }

        public Scrollbar verticalScrollbar { get; set; }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(current);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            onEndEdit.Invoke(current);
            base.OnDeselect(eventData);
        }
    }
}
