/*
 * A single clickable word of a book page, built from a prefab through a Zenject factory.
 * Initialize sets the text, language and indices and wires the word button. Clicks on the word or
 * its add button, and hover changes, are broadcast through EventManager. The word also carries a
 * list of typed metadata and remembers its colour during temporary highlights. As an IMeasurer it
 * gives measured sizes and its page-area rectangle from WordMeasure.
 */
using System;
using System.Collections.Generic;
using SytaRen.Extensions;
using SytaRen.TransferModel.Book;
using Zenject;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen {

    [ExecuteInEditMode]
    public class Word : MonoBehaviour, IMeasurer {

        #region Class instantiation
        public class Factory : PlaceholderFactory<Word> {
            /// <summary>
            /// Instantiates the prefab from Resources through the injected container, so the new
            /// word's [Inject] members, such as EventManager, get filled.
            /// </summary>
            public class Custom : IFactory<Word> {
                [Inject] public DiContainer Container { get; set; }
                public Word Create() {
                    var component = Container.InstantiatePrefabResourceForComponent<Word>("Instantiate/General/BookWord");
                    return component;
                }
            }
        }
        #endregion Class instantiation

        [SerializeField] private Button wordButton = null;
        [SerializeField] private Button addButton = null;
        /// <summary>
        /// -1 marks a word without an index, which HasIndex tests for.
        /// </summary>
        [SerializeField] private int tokenIndex = -1;
        [SerializeField] private int wordIndex = -1;
        [SerializeField] private string language = null;
        [SerializeField] private WordMeta wordMeta;

        public RectTransform HighLight { get; set; } = null;

        private TMP_TextMeasured _label;

        public class OnWordHoverEvent : UnityEngine.Events.UnityEvent<bool> { }
        private Color? previousColor = null;

        private static readonly System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(@"[^\w-]|_");

        /// <summary>
        /// Removes every character that is not a letter, digit or hyphen, underscores included.
        /// Replace drops all occurrences of a character at once. Example: "don't!" becomes "dont",
        /// and "well-known," becomes "well-known".
        /// </summary>
        public static string CleanWord(string dirty) {
            var withoutPunctuation = dirty;
            foreach (var c in dirty) {
                if (!char.IsLetterOrDigit(c) && c != '-') {
                    withoutPunctuation = withoutPunctuation.Replace(c.ToString(), "");
                }
            }
            return withoutPunctuation;
        }

        [Inject] public EventManager EventManager { private get; set; }

        /// <summary>
        /// Cached on first use. GetComponent runs again while the cached value is null.
        /// </summary>
        public TMP_TextMeasured Label {
            get {
                if (_label == null) {
                    _label = GetComponent<TMP_TextMeasured>();
                }
                return _label;
            }
        }

        /// <summary>
        /// Prepends to a singly linked list, so duplicates are kept and the newest value for a type
        /// comes first.
        /// </summary>
        public void AddMeta(Type type, string value) {
          var tempNext = wordMeta;
          wordMeta = new WordMeta {
            Key = type,
            Value = value,
            Next = tempNext
          };
        }

        /// <summary>
        /// Returns the most recently added value for the type, or null if there is none. Example:
        /// adding (T, "a") and then (T, "b") gives "b".
        /// </summary>
        public string GetMeta(Type type) {
          WordMeta iter = wordMeta;
          while (iter != null) {
            if (iter.Key == type) return iter.Value;
            iter = iter.Next;
          }
          return null;
        }

        /// <summary>
        /// Yields newest first, including older values that GetMeta hides.
        /// </summary>
        public IEnumerable<(Type key, string value)> GetMetas() {
          WordMeta iter = wordMeta;
          while (iter != null)
          {
            yield return (iter.Key, iter.Value);
            iter = iter.Next;
          }
        }

        public bool IsBold {
            get { return Label.IsBold(); }
            set { Label.SetBold(value); }
        }

        public bool IsItalic {
            get { return Label.IsItalic(); }
            set { Label.SetItalic(value); }
        }

        public TMPro.TMP_FontAsset Font {
            get { return Label.font; }
            set { Label.font = value; }
        }

        public int FontSize {
            // Rounded because TMP font sizes are floats.
            get { return Mathf.RoundToInt(Label.fontSize); }
            set { Label.fontSize = value; }
        }

        public Vector2 PreferredSize {
            get { return ((IMeasurer)this).Label.GetPreferredValuesOptimizedForNonAutoSize(GetRawText()); }
        }

        public WordMeasure WordMeasure { get; set; }

        void Start() {
            addButton.onClick.AddListener(OnAddClicked);
        }

        /// <summary>
        /// For example, Initialize("Hello", "en", 0, 3) names the object "Word Hello (en)".
        /// </summary>
        public void Initialize(string labelText, string language, int tokenIndex, int index) {
            SetText(labelText, language);
            SetIndex(tokenIndex, index);
            gameObject.name = "Word " + labelText + " (" + language + ")";
        }

        public void SetFont(string fontName) {
            Label.SetFontResource(fontName);
        }

        /// <summary>
        /// Wires the word button so that clicks report the index set here.
        /// </summary>
        public void SetIndex(int tokenIndex, int wordIndex) {
            this.tokenIndex = tokenIndex;
            this.wordIndex = wordIndex;
            wordButton.onClick.AddListener(OnWordClicked);
        }
        public int GetTokenIndex() {
            return tokenIndex;
        }

        public int GetIndex() {
            return wordIndex;
        }

        public bool HasIndex() {
            return GetIndex() >= 0;
        }

        public int GetCharacterIndex(Vector2 screenPos) {
            // No camera is passed, and only visible characters are considered.
            return TMPro.TMP_TextUtilities.FindNearestCharacter(Label, screenPos, null, true);
        }

        public LibraryExtensions.SimpleTextMeasure MeasureText(string str) {
            return Label.MeasureText(str);
        }

        public string GetText() {
            return CleanWord(Label.GetVisibleText());
        }

        public string GetLanguage() {
            return language;
        }

        public string GetRawText() {
            return Label.GetVisibleText();
        }

        /// <summary>
        /// Only the first call saves the colour, so chained highlights still revert to the
        /// original. Example: white, then SetColor red, then SetColor blue, then RevertColor gives
        /// white.
        /// </summary>
        public void SetColor(Color color) {
            if (!previousColor.HasValue) {
                previousColor = Label.color;
            }
            Label.color = color;
        }

        /// <summary>
        /// Clears the saved colour, so the next SetColor saves the current colour again.
        /// </summary>
        public void RevertColor() {
            if (previousColor.HasValue) {
                Label.color = previousColor.Value;
                previousColor = null;
            }
        }

        public void ToggleAdd(bool isOn) {
            addButton.gameObject.SetActive(isOn);
        }

        private void SetText(string labelText, string language) {
            Label.text = labelText;
            this.language = language;
        }

        public override string ToString() {
            return string.Format("Word[text={0} raw={1} index={2}]", GetText(), GetRawText(), GetIndex());
        }

        public void OnHoverReceived(bool isHover) {
            EventManager.TriggerEvent(EventManager.Event.OnWordHover, this, isHover);
        }

        private void OnWordClicked() {
            EventManager.TriggerEvent(EventManager.Event.OnWordClicked, this, GetIndex());
        }

        private void OnAddClicked() {
            EventManager.TriggerEvent(EventManager.Event.OnWordAddClicked, this, GetIndex());
        }

        T IMeasurer.SecureComponent<T>() {
            return this.SecureComponent<T>();
        }

        public Rect GetWordPageAreaPosition() {
            // Makes sure WordMeasure has character widths before its clean offset and width are
            // read.
            UpdateCharacterWidths();
            var rt = GetComponent<RectTransform>();
            // Starts from the anchored position and size, then shifts x and replaces the width
            // with WordMeasure's clean values. These use the left margin (margin.x) and the right
            // margin (margin.z).
            Rect position = new Rect(rt.anchoredPosition.x, rt.anchoredPosition.y, rt.rect.width, rt.rect.height);
            position.x += WordMeasure.GetCleanOffset(Label.margin.x);
            position.width = WordMeasure.GetCleanWidth(Label.margin.x, Label.margin.z);

            return position;
        }

        /// <summary>
        /// Requires WordMeasure to be set. Widths are computed only when they are missing or empty.
        /// </summary>
        public void UpdateCharacterWidths() {
            if (WordMeasure.CharacterWidths == null || WordMeasure.CharacterWidths.Count == 0) {
                // update preferred values (due to text remaining the same but position suddenly changing
                Label.GetPreferredValuesOptimizedForNonAutoSize(WordMeasure.WordRaw);
                WordMeasure.CharacterWidths = Label.GetSizesAfterCalculatingPreferred(WordMeasure.WordRaw);
            }
        }

        /// <summary>
        /// Explicit interface member that maps IMeasurer.gameObject to the component's own
        /// GameObject.
        /// </summary>
        GameObject IMeasurer.gameObject {
            get => base.gameObject;
        }
    }
}
