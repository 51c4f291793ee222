/*
 * A Unity asset that gives a word a coloured highlight by copying an Image prefab into the word's
 * parent and linking it back to the word.
 */
using SytaRen.TransferModel.Basic;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Help {

    [CreateAssetMenu(fileName = "BookWordHighlighter", menuName = "Book Word Highlighter")]
    public class BookWordHighlighter : ScriptableObject, IBookWordHighlighter {

        public Image HighlightPrefab;

        public void SetBackgroundColor(Word word, Color color, JsonRect rect) {
            Image highlight = Instantiate(HighlightPrefab, word.transform.parent);
            // Taking the word's sibling index pushes the word one slot later, so the highlight is
            // drawn before the word, behind it in UI order.
            highlight.transform.SetSiblingIndex(word.transform.GetSiblingIndex());
            highlight.color = color;
            // The word keeps a reference to the highlight's RectTransform.
            word.HighLight = highlight.rectTransform;
        }
    }
}
