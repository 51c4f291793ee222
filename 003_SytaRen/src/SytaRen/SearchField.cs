using SmartLocalization;
using SytaRen;
using TMPro;
using SytaRen.Extensions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace SytaRen {

    /// <summary>
    /// Use a <c>TMP_InputField</c> to display the search bar, and use this class to toggle the magnifying
    /// icon and the delete button when the text of the field changes.
    /// </summary>
    public class SearchField : MonoBehaviour {

        [SerializeField] private TMP_InputField input = null;

        [SerializeField] private Image searchIcon = null;
        [SerializeField] private Button deleteButton = null;
        public class OnSubmitEvent : UnityEvent { }
        private OnSubmitEvent submitEvent;

        public string Text {
            // Surrounding whitespace is dropped, so a query of only spaces reads as empty, but the
            // field itself keeps the untrimmed text.
            get { return input.text.Trim(); }
            set { input.text = value; }
        }

        void Awake() {
            // The event is created in Awake so that onSubmit is non-null for listeners that
            // subscribe before Start runs.
            submitEvent = new OnSubmitEvent();
        }

        void Start () {
            input.SetPlaceholder(LanguageManager.Instance.GetTextValue("search.placeholder"));
            onValueChanged.AddListener(ControlButtons);
            deleteButton.onClick.AddListener(ClearSearch);
        }

        void Update () {

        }

        public void ClearSearch() {
            // Clearing an already empty field is skipped so focus is not pulled back into it for
            // nothing.
            if (!input.text.Equals(string.Empty)) {
                input.text = string.Empty;
                input.Select();
            }
        }

        public TMP_InputField GetInputField() {
            return input;
        }

        /// <summary>
        /// To be called from Unity Inspector on TMP Input Field Component
        /// </summary>
        public void OnEndEdit() {
            // End-edit also fires when focus is lost; submit is raised only while Return is held,
            // so clicking elsewhere does not search.
            if (Input.GetKey(KeyCode.Return)) {
                submitEvent.Invoke();
            }
        }

        public TMP_InputField.OnChangeEvent onValueChanged {
            get { return input.onValueChanged; }
        }
        public OnSubmitEvent onSubmit {
            get { return submitEvent; }
        }

        private void ControlButtons(string newString) {
            // The icon and the delete button are shown exclusively: the icon only for empty text,
            // the button only for non-empty text.
            searchIcon.gameObject.SetActive(newString.Length == 0);
            deleteButton.gameObject.SetActive(newString.Length > 0);
        }

        private void OnEnable() {
          
        }
    }
}
