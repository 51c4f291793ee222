using System.Collections.Generic;
using System.Linq;
using SytaRen.Books;
using SytaRen.Extensions;
using SytaRen.Help;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;
using SytaRen.Unity;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using Zenject;

namespace SytaRen {
    /// <summary>
    /// Primary object for rendering a screen of text. Uses a <c>WordReLayoutGroup</c> and
    /// <c>Image</c> objects to display and draw content. Words can be queried through
    /// <c>this.GetWord()</c> as these are managed internal to the page.
    /// </summary>
    public class Page : MonoBehaviour, ITextSettings {
        [SerializeField]
        private RectTransform imageContainer = null;
        [SerializeField]
        private UnityEngine.UI.Image image = null;
        [SerializeField]
        private WordReLayoutGroup relayoutArea = null;

        [Header("Image anchor half")]
        [SerializeField]
        private Vector2 halfMin = Vector2.zero;

        [SerializeField]
        private Vector2 halfMax = Vector2.one;

        [Header("Image anchor full")]
        [SerializeField]
        private Vector2 fullMin = Vector2.zero;

        [SerializeField]
        private Vector2 fullMax = Vector2.one;

        [SerializeField]
        private int firstToken = -1;

        [SerializeField]
        private int lastToken = -1;

        private bool isStarted = false;
        private List<Word> words = new List<Word>();
        private PageLayout layoutMeasures;

        [Inject]
        public IUnityRunner Runner { private get; set; }

        [Inject]
        public DRASATORRaygun DRASATORRaygun { private get; set; }

        /// <summary>
        /// Get the <c>Image</c> component of this page.
        /// </summary>
        /// <value>Returns the <c>Image</c> of this page.</value>
        public UnityEngine.UI.Image Image => image;

        /// <summary>
        /// Get the <c>RectTransform</c> container of the <c>Image</c>.
        /// </summary>
        /// <value>Returns the <c>RectTransform</c> container of the <c>Image</c>.</value>
        public RectTransform ImageContainer => imageContainer;

        /// <summary>
        /// Text style settings for this page. Gets from <c>this.relayoutArea</c>.
        /// <para>
        /// <b>Note:</b> Because this property may be changed, you should not keep a reference to 
        /// the value and instead should keep a reference to this object for future usage.
        /// </para>
        /// </summary>
        /// <value>Gets or sets the font of the internal layout area.</value>
        public string Font {
            get {
                return relayoutArea.Font;
            }
            set {
                GetAllTextAreas().ForEach(a => a.Font = value);
            }
        }

        /// <summary>
        /// Text style settings for this page. This is a convenience accessor method for reading
        /// layout information from <c>this.relayoutArea</c>.
        /// <para>
        /// <b>Note:</b> Because this property may be changed, you should not keep a reference to 
        /// the value and instead should keep a reference to this object for future usage.
        /// </para>
        /// </summary>
        /// <value>Gets or sets the default font size of the internal layout area.</value>
        public int FontSize {
            get {
                return relayoutArea.FontSize;
            }
            set {
                GetAllTextAreas().ForEach(a => a.FontSize = value);
            }
        }

        /// <summary>
        /// Gets the smallest Word.GetIndex() from words with a valid <c>Word.Index</c>. Returns
        /// <c>-1</c> if there are no <c>Word</c> objects.
        /// </summary>
        public int FirstIndex {
            get {
                if (!words.Any(w => w.HasIndex())) {
                    return -1;
                }

                // The empty check also covers words that have no index, so Min always has a
                // value.
                return words.Where(w => w.HasIndex())
                    .Min(w => w.GetIndex());
            }
        }

        /// <summary>
        /// Gets the largest Word.GetIndex() from words with a valid <c>Word.Index</c>. Returns
        /// <c>-1</c> if there are no <c>Word</c> objects.
        /// </summary>
        public int LastIndex {
            get {
                if (!words.Any(w => w.HasIndex())) {
                    return -1;
                }

                return words.Where(w => w.HasIndex())
                    .Max(w => w.GetIndex());
            }
        }

        /// <summary>
        /// Gets the smallest Word <c>Word.GetTokenIndex()</c>. Returns <c>-1</c> if there are no
        /// <c>Word</c> objects.
        /// </summary>
        public int FirstTokenIndex {
            get {
                if (words.Count() == 0) {
                    return -1;
                }

                // The token index is read from every word, unlike FirstIndex, which only uses
                // indexed words.
                return words.Min(w => w.GetTokenIndex());
            }
        }

        /// <summary>
        /// Gets the largest Word <c>Word.GetTokenIndex()</c>. Returns <c>-1</c> if there are no
        /// <c>Word</c> objects.
        /// </summary>
        public int LastTokenIndex {
            get {
                if (words.Count() == 0) {
                    return -1;
                }

                return words.Max(w => w.GetTokenIndex());
            }
        }

        private void Awake() {
        }

        private void Start() {
            if (!isStarted) {
                Awake();
                image.gameObject.SetActive(false);
                isStarted = true;
            }
        }

        /// <summary>
        /// Lifecycle hook for hiding this page. It deactivates this object by calling
        /// <c>GameObject.SetActive(false)</c>.
        /// </summary>
        public void Hide() {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Lifecycle hook for showing this page. It activates this object by calling
        /// <c>GameObject.SetActive(true)</c>.
        /// </summary>
        public void Show() {
            gameObject.SetActive(true);
            TryStorePageImage();            
        }

        /// <summary>
        /// Lifecycle hook for setting the <c>Page</c>'s <c>Image</c> and text.
        /// </summary>
        /// <param name="layout">
        /// <c>PageLayout</c> for determining this page's Sprite and word layout.
        /// </param>
        /// <param name="imageResolver">
        /// <c>IImageResolver</c> for retrieving a Sprite based off of a key string.
        /// </param>
        /// <param name="language">
        /// The name of the language of the text.
        /// </param>
        /// <param name="previousPage">
        /// The page layout that comes before this.
        /// </param>
        /// <param name="nextPage">
        /// The page layout that comes after this.
        /// </param>
        /// <returns>
        /// Returns the last token index of the layout plus one.
        /// </returns>
        public int LoadPageData(PageLayout layout, IImageResolver imageResolver, string language,
            PageLayout previousPage, PageLayout nextPage, List<IWordHighlighter> wordHighlighters) {

            // Start is called here because data can be loaded before Unity has run Start, and the
            // isStarted flag keeps the setup from running twice.
            Start();
            // The image is hidden until the async sprite arrives.
            image.color = new Color(1, 1, 1, 0);
            this.layoutMeasures = layout;
            LoadTokens(layout, imageResolver, language, previousPage, nextPage, wordHighlighters);
            // Words are appended and never cleared, so loading the same page twice duplicates
            // entries.
            words.AddRange(relayoutArea.GetWords());

            // Body text gives the image half of the page, and with no body text it takes the full
            // page.
            if (HasMainText()) {
                ImageContainer.anchorMin = halfMin;
                ImageContainer.anchorMax = halfMax;
            }
            else {
                ImageContainer.anchorMin = fullMin;
                ImageContainer.anchorMax = fullMax;
            }

            firstToken = layoutMeasures.TokenBounds.First;
            lastToken = layoutMeasures.TokenBounds.Second;

            // This is the first token of the next page, so the caller can chain page loads.
            return layout.TokenBounds.Second + 1;
        }

        /// <summary>
        /// Retrieves a <c>Word</c> instance with the provided index.
        /// </summary>
        /// <param name="index"><c>int</c> index of the requested <c>Word</c>.</param>
        /// <returns>Returns the requested <c>Word</c> instance.</returns>
        public Word GetWord(int index) {
            Word found = words.FirstOrDefault((w) => w.GetIndex() == index);
            const string message = "GetWord with index {0} is not within {1} to {2}";
            // A lookup counts as failed when the index is outside the page's index range or no
            // word matches. The full word list is sent to error tracking and logged, and null is
            // still returned to the caller.
            if ((index < FirstIndex || index > LastIndex) || !found) {
                var str = string.Format(message, index, FirstIndex, LastIndex);
                var data = new DataCollector();
                using (data.Prefix("Words")) {
                    for (int i = 0; i < words.Count; i++) {
                        Word word = words[i];
                        using (data.Prefix(i)) {
                            data["TokenIndex"] = word.GetTokenIndex();
                            data["WordIndex"] = word.GetIndex();
                            data["Word"] = word.GetText();
                            data["Raw"] = word.GetRawText();
                        }
                    }
                }
                data.Message = str;
                DRASATORRaygun.Send(data);
                // This flag is set after the report is sent, so it has no effect on the message
                // just sent.
                DRASATORRaygun.HideLogError = 1;
                Debug.LogError(str);
                Debug.Log(words.BuildString("\n"));
            }

            return found;
        }

        /// <summary>
        /// Retrieves all of the internally managed <c>Word</c> instances.
        /// </summary>
        /// <returns>Returns all internally managed <c>Word</c> instances</returns>
        public IEnumerable<Word> GetWords() {
            return words;
        }

        /// <summary>
        /// Determines whether the page has main text.
        /// </summary>
        /// <returns><c>true</c> if this instance has main text, <c>false</c> otherwise.</returns>
        public bool HasMainText() {
            // Size 50 marks main body text. The fresh relayout words are checked too, because the
            // cached list can lag behind the layout area.
            return words.Any(w => w.FontSize == 50)
                || relayoutArea.GetWords().Any(w => w.FontSize == 50);
        }

        private void SetImage(
            string name,
            PageLayout page,
            UnityEngine.UI.Image img,
            Sprite sprite
        ) {
            if (sprite != null) {
                if (!img.IsDestroyed()) {
                    img.gameObject.SetActive(true);
                    img.SetSprite(sprite, true);
                    // The image stays transparent until the layout holds a stored rect;
                    // TryStorePageImage turns it white.
                    img.color = new Color(1, 1, 1, page.ImageRect != null ? 1 : 0);
                    // The callback may arrive after the page was destroyed, and Unity's overloaded
                    // null check catches that case.
                    if (this != null) {
                        TryStorePageImage();
                    }
                }
            } else {
                // A null sprite is replaced by the missing-image sprite through a recursive call.
                // This assumes GetMissingSprite never returns null, otherwise the recursion would
                // not end.
                SetImage("ASSET:Sprites/missing", page, img, DRASATORUtils.GetMissingSprite());
            }
        }

        /// <summary>
        /// Gets the layout measures of this page.
        /// </summary>
        /// <returns>Returns the <c>PageLayout</c> this page was loaded with.</returns>
        public PageLayout GetLayoutMeasures() {
            return layoutMeasures;
        }

        private void LoadTokens(
            PageLayout layout,
            IImageResolver imageResolver,
            string language,
            PageLayout previousPage,
            PageLayout nextPage,
            List<IWordHighlighter> wordHighlighters
        ) {
            this.relayoutArea.SetPageLayout(layout, language, previousPage, nextPage, wordHighlighters);
            if (layout.ImageKey != null) {
                // The callback ignores the resolved name and targets the layout area's image, not
                // this page's Image field.
                imageResolver.GetImageAsync(layout.ImageKey, (n, s) => SetImage(n, layout, relayoutArea.GetImage(), s));
            }
        }

        /// <summary>
        /// Sizes the text-area image to fit beside the page's body text and records its rect in the
        /// layout. It runs from Show and from SetImage, and it bails out without changes until a
        /// sprite exists and the layout has an image key. Once ImageRect is set, later calls return
        /// early, so the placement is computed at most once per layout.
        /// </summary>
        private void TryStorePageImage() {
            UnityEngine.UI.Image x = relayoutArea.GetImage();
            if (x == null || x.sprite == null) {
                return;
            }

            x.color = Color.white;
            var pl = GetLayoutMeasures();
            // A non-null ImageRect means the placement was already stored, so this guard keeps it
            // from being recomputed on a later Show.
            if (pl == null || string.IsNullOrEmpty(pl.ImageKey) || pl.ImageRect != null) {
                return;
            }

            var paneRect = imageContainer.GetGUIPosition();
            // Words with font size 32 are taken as the text that shares the pane with the image;
            // their rects are joined so the image can be fitted around them.
            var set = pl.Words.Where(w => w.FontSize == 32).ToList();
            if (set.Count > 0) {
                RectTransform rt = x.GetComponent<RectTransform>();
                // When every word is size 32, the bottom-left anchor is pinned to the container's
                // corner before measuring.
                if (set.Count == pl.Words.Count) {
                    rt.anchorMin = Vector2.zero;
                }
                var sum = new JsonRect(set.First().Rect);
                foreach (var word in set) {
                    sum.Join(word.Rect);
                }
                var txtRect = x.GetGUIPosition();
                var availHeight = paneRect.height - txtRect.height;
                // The image is shrunk only when the pane height left over after the image is
                // smaller than the text block. For example, a 600 pane, a 400 image and 250 of
                // text leave 200, which is less than 250, so the scalar is (600 - 250) / 400 =
                // 0.875 and the image becomes 350 tall.
                if (availHeight < sum.Height) {
                    var txtParentRect = relayoutArea.GetGUIPosition();
                    var scalar = (paneRect.height - sum.Height) / txtRect.height;
                    Vector2 origSize = txtRect.size;
                    Vector2 size = origSize * scalar;
                    Debug.Log(size);
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.zero;
                    rt.pivot = new Vector2(0, 0);
                    rt.sizeDelta = size;
                    // The shrunken image stays horizontally centred on its old footprint, with
                    // half the lost width added to the left offset, and sits flush with the top of
                    // the pane.
                    rt.anchoredPosition = new Vector2(
                        txtRect.xMin - txtParentRect.xMin + (origSize.x - size.x) * 0.5f,
                        paneRect.height - size.y
                    );

                } else {
                    // When the text fits, the bottom edge is raised by half the text height, which
                    // leaves room for the words under the image.
                    rt.offsetMin = rt.offsetMin + new Vector2(0, sum.Height * 0.5f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                }

                var rect = x.GetGUIPosition();
                // Near-zero rects come from layouts that have not been measured yet, so they are
                // not saved; a later call can still store a real rect.
                if (rect.width > 0.1f && rect.height > 0.1f) {
                    pl.ImageRect = rect.ToJsonRect();
                }
            } else {
                RectTransform rt = x.GetComponent<RectTransform>();
                rt.pivot = new Vector2(0.5f, 0.5f);
                var rect = x.GetGUIPosition();
                if (rect.width > 0.1f && rect.height > 0.1f) {
                    pl.ImageRect = rect.ToJsonRect();
                }
            }
        }

        private Rect GetImageRect() {
            if (Image.sprite == null) {
                return new Rect();
            }
            return Image.GetGUIPosition();
        }

        /// <summary>
        /// Style setters go through this list so that all text areas stay in sync.
        /// </summary>
        private IEnumerable<ITextSettings> GetAllTextAreas() {
            return new ITextSettings[] { relayoutArea };
        }
        public class Factory : PlaceholderFactory<Page> {

            public class Custom : IFactory<Page> {

                [Inject]
                public DiContainer Container { private get; set; }
                public Page Create() {
                    // Loaded from Resources, so the prefab must exist at this path.
                    return Container.InstantiatePrefabResourceForComponent<Page>("Instantiate/General/Page");
                }
            }
        }
    }
}
