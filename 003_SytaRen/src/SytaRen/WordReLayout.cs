using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Zenject;

using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Basic;
using SytaRen.Help;
using SytaRen.Extensions;

namespace SytaRen
{
    public class WordMeta {
        public Type Key;
        public string Value;
        public WordMeta Next;
    }

    public class WordReLayoutGroup : MonoBehaviour, ITextSettings {

        private const float WORD_PADDING_HORIZONTAL = 0.24f;
        private const float WORD_PADDING_VERTICAL = 0.2f;

        [SerializeField]
        private RectTransform pageRoot = null;

        private PageLayout layout = null;
        private Rect posInParent;

        private int lastChildCount = -1;

        private Image img = null;

        [Inject] public Word.Factory WordFactory { private get; set; }

        private List<WordMeasure> knownWords = new List<WordMeasure>();
        private int currentWordIndex;

        private void Start() {
            if (layout != null)
            {
                posInParent = GetPositionInParentIfFull();
            }
        }

        private void Update() {
        }

        #region ITextSettings

        public string Font { get; set; }

        public int FontSize { get; set; }

        public bool IsBold { get; set; }

        public bool IsItalic { get; set; }

        #endregion

        public void SetPageLayout( PageLayout layout
                                 , string language
                                 // To be able to to consider the words before and after
                                 // the current page for highlighting boundary words.
                                 , PageLayout previousPage
                                 , PageLayout nextPage
                                 , List<IWordHighlighter> wordHighlighters
                                 )
        {
            this.layout = layout;

            // Reset the text page surface layout
            // by allowing for frame-size at the bounce-back animation
            // after flipping the newspaper pages.
            var repRes = this.layout.Parent.Resoultion;
            var rt = GetComponent<RectTransform>();
            // The page is stretched so its rect fills the recorded resolution minus a fixed frame;
            // for example, a width of 1920 and a rect width of 1646.8 give scaleX = 1.
            var scaleX = (repRes[0] - 273.19995f) / rt.rect.width;
            var scaleY = (repRes[1] - 207.35999f) / rt.rect.height;
            rt.localScale = new Vector3(scaleX, scaleY, 1);
            // Top-left pivot, so the scaling grows the page right and down from its top-left
            // corner.
            rt.pivot = new Vector2(0, 1);

            // The list is rebuilt on every call and filled only when there is at least one
            // highlighter; otherwise it stays empty and currentWordIndex keeps its old value,
            // which is harmless since no highlighter reads it.
            knownWords.Clear();
            if (wordHighlighters.Count > 0) {
                // Only words with WordIndex >= 0 are collected, matching the check in the loop
                // below, so currentWordIndex stays in step with knownWords.
                if (previousPage != null) knownWords.AddRange(previousPage.Words.Where(w => w.WordIndex >= 0));
                // Words of the previous page come first, so this is the position of the current
                // page's first indexed word in knownWords; highlighters can look back across the
                // page boundary from here.
                currentWordIndex = knownWords.Count;

                knownWords.AddRange(layout.Words.Where(w => w.WordIndex >= 0));

                if (nextPage != null) knownWords.AddRange(nextPage.Words.Where(w => w.WordIndex >= 0));
            }

            foreach (var wm in layout.Words)
            {
                var word = WordFactory.Create();
                word.transform.SetParent(transform, false);
                word.gameObject.SetActive(true);
                word.Initialize(wm.WordRaw, language, wm.TokenIndex, wm.WordIndex);

                word.SetFont(this.Font);
                word.IsBold = wm.IsBold;
                word.IsItalic = wm.IsItalic;
                word.WordMeasure = wm;

                // Apply the font-size per word.
                // Recalculating the text-field is too costly.
                if (wm.FontSize > 0) {
                    word.FontSize = wm.FontSize;
                    word.Label.margin = new Vector4(
                        WORD_PADDING_HORIZONTAL * wm.FontSize,
                        WORD_PADDING_VERTICAL * wm.FontSize,
                        WORD_PADDING_HORIZONTAL * wm.FontSize,
                        WORD_PADDING_VERTICAL * wm.FontSize);
                }

                // Skip anything without an Id,
                // this might be the stuff around the text page
                // like header, footer, ...
                if (wm.WordIndex >= 0) {
                    // Apply the highlight to the word if needed.
                    foreach (var hl in wordHighlighters) {
                        // Each highlighter gets the whole list plus the index of this word, and
                        // may set word.HighLight, which ApplyWordPosition then positions.
                        hl.HighLightWord(knownWords, currentWordIndex, word, wm.Rect);
                    }
                    // Advances only for indexed words, so after the loop it points at the first
                    // word of the next page in knownWords.
                    currentWordIndex++;
                }

                // Positioning runs after highlighting, because the highlight rectangle is placed
                // only when a highlighter has created one.
                ApplyWordPosition(word, wm, word.GetComponent<RectTransform>());
            }

            if (!string.IsNullOrEmpty(this.layout.ImageKey)) {
                img = new GameObject("ReplayImage")
                    .SecureComponent<Image>();
                img.transform.SetParent(transform, false);
                // First sibling, so the image draws behind all words.
                img.transform.SetAsFirstSibling();
                img.gameObject.SetActive(true);
                img.preserveAspect = true;
                // The image starts fully transparent; the page itself never raises the alpha, so
                // whatever uses GetImage has to.
                img.color = new Color(1, 1, 1, 0);

                if (layout.ImageRect == null
                    || layout.ImageRect.Width == 0
                    || layout.ImageRect.Height == 0)
                {
                    // With no usable ImageRect, the image fills the right part of the page from
                    // 53.75% of the width when there are words, and the whole page when there are
                    // none.
                    if (layout.Words.Any()) {
                        img.rectTransform.anchorMin = new Vector2(0.5375f, 0);
                        img.rectTransform.anchorMax = Vector2.one;
                        img.rectTransform.pivot = new Vector2(0.5f, 0);
                    } else {
                        // If there were no words, but an image to layout, then
                        // let it use the whole page.
                        img.rectTransform.anchorMin = new Vector2(0, 0);
                        img.rectTransform.anchorMax = Vector2.one;
                    }

                    img.rectTransform.offsetMin = new Vector2(0, 0);
                    img.rectTransform.offsetMax = new Vector2(0, 0);
                } else {
                    SetImagePos(img);
                }
            }
        }

        public Image GetImage()
        {
            return img;
        }

        public IEnumerable<Word> GetWords()
        {
            return this.GetChildren<Word>().OrderBy(w => w.GetIndex());
        }

        private void SetImagePos(Image img)
        {
            if (img != null)
            {
                if (layout.ImageRect != null)
                {
                    SetChildImagePos(img.rectTransform, layout.ImageRect);
                }
            }
        }
        /// <summary>
        /// This changes wm.Rect in place for size-32 words and undoes it at the end, so the stored
        /// measure returns to its value; an exception in between would leave it shifted.
        /// </summary>
        private void ApplyWordPosition(Word word, WordMeasure wm, RectTransform rt)
        {
            // Hacky: The text likes to shrink to what it has, so I need to correct its items
            // immediately.
            if (wm.FontSize == 32) {
                // Shifts Y by the gap between a fixed height of 76.8 and the measured height; a
                // height of 60 moves it down by 16.8.
                wm.Rect.Y -= 76.799995f - wm.Rect.Height;
            }
            SetChildPos(rt, wm.Rect);

            if (word.HighLight != null)
            {
                var margin = word.GetComponent<TMP_TextMeasured>().margin;
                var posHighlightRect = new JsonRect();

                word.UpdateCharacterWidths();

                // The highlight uses the word's rect minus the label margins, so it covers the
                // glyphs and not the padding; character widths must be updated first for the clean
                // offset and width.
                posHighlightRect.X = wm.Rect.X + wm.GetCleanOffset(margin.x);
                posHighlightRect.Y = wm.Rect.Y - margin.y;
                posHighlightRect.Width = wm.GetCleanWidth(margin.x, margin.z);
                posHighlightRect.Height = wm.Rect.Height - (margin.y + margin.w);

                SetChildPos(word.HighLight, posHighlightRect);
            }

            // Hacky: Moving back the text afterwards.
            if (wm.FontSize == 32) {
                wm.Rect.Y += 76.799995f - wm.Rect.Height;
            }
        }
        /// <summary>
        /// JsonRect Y is the top edge, so the height is subtracted to get the bottom; X is shifted
        /// by a fixed 137 to match the page origin.
        /// </summary>
        private void SetChildPos(RectTransform rect, JsonRect globalRect)
        {
            // Set the anchors and the pivot to bottom-left.
            // This way children will be rendered relative to their
            // parent position, making comparing their
            // Vector2 outputs with their JsonRect against
            // each other feasible.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0, 0);

            // Sizes are relative to the pivot.
            rect.sizeDelta = new Vector2(
                globalRect.Width,
                globalRect.Height
                );

            // This is always left/bottom,
            // depending on the pivot.
            rect.anchoredPosition = new Vector2(
                globalRect.X - 137,
                globalRect.Y
                - globalRect.Height
                );

            return;
        }
        /// <summary>
        /// Unlike words, the image rect's Y is used as its bottom edge, offset by 77 rather than by
        /// its height.
        /// </summary>
        private void SetChildImagePos(RectTransform rect, JsonRect globalRect)
        {
            // Set the anchors and the pivot to bottom-left.
            // This way children will be rendered relative to their
            // parent position, making comparing their
            // Vector2 outputs with their JsonRect against
            // each other feasible.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0, 0);

            // Sizes are relative to the pivot.
            rect.sizeDelta = new Vector2(
                globalRect.Width,
                globalRect.Height
                );

            // This is always left/bottom,
            // depending on the pivot.
            rect.anchoredPosition = new Vector2(
                globalRect.X - 137f,
                globalRect.Y - 77f
                );

            return;
        }

        /// <summary>
        /// Rect in recorded-resolution pixels covered by the anchors of pageRoot's parent; only
        /// computed in Start when a layout is already set.
        /// </summary>
        private Rect GetPositionInParentIfFull()
        {
            var pageRoot = this.pageRoot.transform.parent.GetComponent<RectTransform>();

            float resX = layout.Parent.Resoultion[0];
            float resY = layout.Parent.Resoultion[1];

            Rect rect = Rect.MinMaxRect(
                pageRoot.anchorMin.x * resX,
                pageRoot.anchorMin.y * resY,
                resX * pageRoot.anchorMax.x,
                resY * pageRoot.anchorMax.y
            );

            return rect;
        }
    }
}
