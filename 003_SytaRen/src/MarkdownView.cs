/*
 * Renders Markdown into a LayoutGroup by cutting it into text runs and image tokens. Each piece is
 * built by its injected factory and parented to the layout in document order.
 */
using SytaRen;
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class MarkdownView : MonoBehaviour {

    [SerializeField] private LayoutGroup layout = null;
    [SerializeField] private Image image;

    #region DI
    [Inject] public MarkdownImageFactory ImageFactory { private get; set; }
    [Inject] public MarkdownTextFactory TextFactory { private get; set; }
    #endregion

    #region Unity
    private Button.ButtonClickedEvent myOnClick {
        get {
            return this.SecureComponent<Button>().onClick;
        }
    }
    #endregion

    public void SetBoxColor(Color color) {
        // The Unity null check makes the call a no-op on a destroyed view.
        if (this != null && image != null) {
            image.color = color;
        }
    }

    public RectTransform GetLayout() {
        return layout.GetComponent<RectTransform>();
    }

    public void SetText(string markdown) {
        gameObject.SetActive(true);
        // Old elements are removed and the scroll position is reset before new children are added.
        layout.ClearLayouted();
        ResetScroll(layout);
        foreach (MonoBehaviour mb in SplitMarkdownElements(markdown)) {
            mb.transform.SetParent(layout.transform, false);
        }
    }

    private void ResetScroll(LayoutGroup layout) {
        ScrollRect scroll = layout.GetComponentInParent<ScrollRect>();
        // Only views placed inside a ScrollRect are scrolled.
        if (scroll != null) {
            AnimationUtils.SetScrollPosition(layout.GetComponent<RectTransform>(), 0f);
        }
    }

    /// <summary>
    /// Elements are created lazily, as SetText's loop pulls them.
    /// </summary>
    private IEnumerable<MonoBehaviour> SplitMarkdownElements(string markdown) {
        const string imagePattern = @"!\[.*\]\(.+\)";

        // Images are found first and the gaps between them become text: "Hi ![a](x.png) bye"
        // yields text "Hi ", image "![a](x.png)" and text " bye".
        MatchCollection matches = Regex.Matches(markdown, imagePattern);
        int newStart = 0;
        foreach (Match m in matches) {
            // Skips empty text when an image starts the string or directly follows another image.
            if (m.Index > newStart) {
                yield return TextFactory.Create(markdown.Substring(newStart, m.Index - newStart));
            }
            yield return ImageFactory.Create(m.Value);
            newStart = m.Index + m.Length;
        }
        if (newStart < markdown.Length) {
            yield return TextFactory.Create(markdown.Substring(newStart, markdown.Length - newStart));
        }
    }
}
