/*
 * Builds and caches book pages on demand from a token stream. Page layouts (token bounds, word
 * positions and carried-over formatting tags) are measured into a BookLayout first, and Page
 * objects are then created from those layouts under a UI container. Layouts have to be measured in
 * order, because each page starts at the token after the previous page's last token and takes its
 * open tags and next word index from earlier pages. A BookLayout (from CreateLayoutMeasures,
 * SetLayoutMeasures or AddPageLayouts) and a token source (from SetTokens) must be in place before
 * pages or words are requested. The end of the book is detected while laying out the last measured
 * page, and no loading goes past it after that.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using Zenject;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Extensions;
using SytaRen.Utilities.BBCode;
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using SytaRen.Books;
using SytaRen.Help;
using SytaRen.Utilities;

namespace SytaRen
{
    public class PageLoader : MonoBehaviour, ITextSettings
    {
        [Inject] public EventManager EventManager { private get; set; }
		[Inject] public Services.Configuration Configuration { private get; set; }
        [Inject] public IErrorLogger ExceptionLogger { private get; set; }
		[Inject] public Page.Factory PageFactory { private get; set; }
        [Inject] public WordLayoutGroup WordLayoutGroup { private get; set; }

        /// <summary>
        /// CheckForLoad uses this count to lay out pages curPage+1 up to curPage+STAY_AHEAD-1. For
        /// example, a value of 3 would measure two pages ahead of the current one.
        /// </summary>
        public static readonly int STAY_AHEAD = 0;

        [SerializeField] private RectTransform uiPageArea = null;

        /// <summary>
        /// Handle to let us call something on actual pages loaded, used for loading images
        /// </summary>
        public class OnPageLoadedEvent : UnityEvent<int> { }
        /// <summary>
        /// Raised with the page index at the end of LoadPage, after the page is built and hidden.
        /// Subclasses can hook in here to see every page that is created, including pages created
        /// indirectly.
        /// </summary>
        public OnPageLoadedEvent OnPageLoaded { get; } = new OnPageLoadedEvent();

        /// <summary>
        /// Indices of pages measured by LoadPageLayout in this instance, as opposed to layouts
        /// brought in through SetLayoutMeasures or AddPageLayouts.
        /// </summary>
        private HashSet<int> layoutedNow;
        /// <summary>
        /// Live Page objects by page index. A page can have a measured layout without having an
        /// entry here.
        /// </summary>
        private Dictionary<int, Page> pages;
        /// <summary>
        /// Set once laying out finds no token after the last measured page. It stops LoadPages and
        /// makes LoadPage refuse indices beyond the last page.
        /// </summary>
        private bool endFound = false;

        private BookLayout layoutMeasures;
        private ITokenLoader tokenLoader;
        private IImageResolver imageResolver;
        private string language;
        internal List<IWordHighlighter> wordHighlighters;

        private string _font;
        public string Font
        {
            get { return _font; }
            // The font is also passed to the word layout and to the current BookLayout, so
            // layoutMeasures must already be set before Font is assigned.
            set
            {
                _font = value;
                WordLayoutGroup.Font = value;
                GetLayoutMeasures().Font = value;
            }
        }
        public int FontSize
        {
            get;
            set;
        }
        public Rect PagePosition { get; internal set; }

        private bool isStarted = false;

        protected virtual void Awake()
        {
            layoutedNow = new HashSet<int>();
            pages = new Dictionary<int, Page>();
        }

        protected virtual void Start()
        {
            // Init calls Start directly so the loader can be used before Unity's own Start runs,
            // and the flag makes the later engine call do nothing. Awake is run again here, which
            // re-creates the page collections empty, along with any state that overriding Awake
            // methods create.
            if(!isStarted)
            {
                Awake();
                isStarted = true;
                // CheckForLoad runs before every page change, so layouts can be measured ahead of
                // the visible page.
                EventManager.SubscribeTo<int>(EventManager.Event.OnPrePageChange, CheckForLoad);
            }
        }

        public void Init(RectTransform pageContainer)
        {
            Start();
            uiPageArea = pageContainer;
            WordLayoutGroup.Initialize();
        }

        public virtual void ClearPages()
        {
            // The keys are copied first because DestroyPage removes entries from the dictionary
            // being iterated.
            foreach(var i in pages.Keys.ToArray())
            {
                DestroyPage(i);
            }
        }

        public void SetTokens(ITokenLoader tokenLoader, IImageResolver imageResolver, string language)
        {
            // Check for new end
            endFound = false;
            this.tokenLoader = tokenLoader;
            this.imageResolver = imageResolver;
            this.language = language;
        }

        public bool HasTokens()
        {
            return tokenLoader != null;
        }

        public bool HasPage(int index)
        {
            return pages.ContainsKey(index);
        }

        public int GetLastPageIndex()
        {
            return layoutMeasures.GetLastPage();
        }

        /// <summary>
        /// Makes sure the page object exists, measuring any layouts it needs first. If the layout
        /// is known, the page is built directly. If the index is past the last measured page, pages
        /// are measured forward one at a time until the index or the book end is reached.
        /// Otherwise, layouts from page 0 up to the index are measured, and LoadPageLayout skips
        /// the ones already present. Example: with layouts 0–3 measured and index 6, pages 4, 5 and
        /// 6 are laid out before LoadPage(6).
        /// </summary>
        public virtual Page GetPage(int index)
        {
            if(!HasPage(index))
            {
                if(layoutMeasures.GetPageLayout(index) != null)
                {
                    // We already have the layout data, just load page from data.
                    LoadPage(index);
                }
                else if(index > layoutMeasures.GetLastPage())
                {
                    // We need to page through.
                    while (layoutMeasures.GetLastPage() < index && !endFound)
                    {
                        LoadPageLayout(layoutMeasures.GetLastPage() + 1);
                    }
                }
                else if(tokenLoader[0] != null)
                {
                    // We're all the way back, gotten it from the start.
                    for (int p = 0; p <= index; p++)
                    {
                        LoadPageLayout(p);
                    }
                }

                // LoadPage returns without creating a page when the index lies beyond a found end,
                // and the check below then reports the miss.
                LoadPage(index);
            }

            // A miss is logged to the console and to the error logger, and null is returned
            // instead of an exception being thrown.
            if(!HasPage(index))
            {
                var s = string.Format("GetPage({0}), pages=[{1}] layoutedPages=[{2}], targetExists={3}, tokenLoader={4}", index, pages.Keys.BuildString(), layoutMeasures.data.Keys.BuildString(), HasPage(index), tokenLoader.GetType().Name);
                Debug.LogWarningFormat(s);
                ExceptionLogger.LogError("PageLoaderPageMiss", s, LogType.Error, false);
            }
            return pages.TryGetWithDefault(index, null);
        }

        /// <summary>
        /// The previous page's layout must already exist unless pageIndex is 0, because the start
        /// token and the first word index are both derived from it.
        /// </summary>
        private void LoadPageLayout(int pageIndex)
        {
            if(layoutMeasures.data.ContainsKey(pageIndex))
            {
                // No need to layout what we already have.
                return;
            }

            var firstToken = GetNextToken(pageIndex);

            var tags = BBToken.Tokens.None;
            PageLayout prevPage;
            // The tags open at the page start are the previous page's stored end tags when it has
            // them. Otherwise they are rebuilt by applying each scope the token loader reports as
            // open at the previous page's first token. Page 0 starts with no tags.
            if(layoutMeasures.data.TryGetValue(pageIndex - 1, out prevPage))
            {
                if(!prevPage.EndTokens.HasValue)
                {
                    foreach(var t in tokenLoader.GetOpenScopes(prevPage.TokenBounds.First))
                    {
                        tags = BBToken.ApplyToken(tags, t);
                    }
                }
                else
                {
                    tags = (BBToken.Tokens)prevPage.EndTokens.Value;
                }
            }

            int firstWordIndex = GetNextWordIndex(pageIndex);
            var pageLayout = WordLayoutGroup.LoadPageData(tokenLoader, imageResolver, firstToken, firstWordIndex, language, layoutMeasures, PagePosition, tags, pageIndex);
            layoutMeasures.AddPageMeasures(pageIndex, pageLayout);
            layoutedNow.Add(pageIndex);
            // The end check only runs when this page is now the last measured one. If the token
            // right after its last bound does not exist, the book ends here. Example: bounds (120,
            // 245) with no token 246 set endFound.
            if (pageIndex == GetLastPageIndex())
            {
                int next = layoutMeasures.GetPageLayout(pageIndex).TokenBounds.Second + 1;
                endFound = tokenLoader[next] == null;
            }
            if(endFound)
            {
                pageLayout.IsLastPage = true;
                Debug.Log("All Pages Loaded");
            }
        }

        public virtual void CollectCustomData(DataCollector data)
        {
            data["Started"] = isStarted;
            data["EndFound"] = endFound;
            data["Language"] = language;
            data["ImageResolver"] = imageResolver?.GetType()?.Name;
            data["LayoutedPages"] = layoutedNow != null ? string.Join(", ", layoutedNow.ToArray()) : null;
            data["LayoutMeasures"] = layoutMeasures?.data?.Count;
            data["TokenLoader"] = tokenLoader?.GetType()?.Name;
        }

        /// <summary>
        /// Words before the first loaded page are not searched, because this method only loads
        /// forward. Beyond the last loaded page, it loads one page at a time until the word is
        /// covered or the last page is reached.
        /// </summary>
        public Word GetWord(int wordIndex)
        {
            var firstPageToken = GetLoadedPages().Min(p => p.Value.FirstIndex, -1);
            var lastPageToken = GetLoadedPages().Max(p => p.Value.LastIndex, -1);
            if (firstPageToken > wordIndex)
            {
                Debug.LogWarningFormat("Trying to get loaded Word (index={0}) which is before the first loaded page.", wordIndex);
                return null;
            }
            // The loop also runs when no page is loaded yet, in which case loading starts from
            // page 0.
            while (lastPageToken < wordIndex && (GetLoadedPages().IsEmpty() || !IsLastPage(GetLoadedPages().Max(p => p.Key))))
            {
                LoadPages(1);
                lastPageToken = GetLoadedPages().MaxBy(kv => kv.Key).Value.LastIndex;
            }
            if (lastPageToken < wordIndex)
            {
                Debug.LogWarningFormat("Trying to get loaded Word (index={0}) which is after book end.", wordIndex);
                return null;
            }

            // A page covers the word when the word lies within its FirstIndex..LastIndex range. A
            // null Value means no loaded page matched.
            var lookTokenPage = GetLoadedPages().FirstOrDefault(kv => kv.Value.FirstIndex <= wordIndex && kv.Value.LastIndex >= wordIndex);
            if (lookTokenPage.Value != null)
            {
                return lookTokenPage.Value.GetWord(wordIndex);
            }
            Debug.LogWarningFormat("Unable to find WordIndex {0} even after loading.", wordIndex);
            return null;
        }
        public IEnumerable<KeyValuePair<int, Page>> GetLoadedPages()
        {
            // This is the live dictionary, not a copy, so callers see later loads and removals.
            return pages;
        }

		public BookLayout GetLayoutMeasures()
		{
            return layoutMeasures;
        }
        public BookLayout CreateLayoutMeasures()
        {
            // Replaces any existing layout data with an empty layout tied to the current screen
            // size and layout version.
            layoutMeasures = CreateNewBookLayout();
            return GetLayoutMeasures();
        }

        public void SetLayoutMeasures(BookLayout layout)
        {
            layoutMeasures = layout;
        }

        public void AddPageLayouts(BookLayout layout)
        {
            if (layoutMeasures != null)
            {
                // Only page indices not yet measured are merged in. For indices already present,
                // the existing layout is kept and the incoming one is ignored.
                var newLayouts = layout.data.Where(kv => !layoutMeasures.data.ContainsKey(kv.Key));
                layoutMeasures.data.AddRange(newLayouts);
            }
            else
            {
                SetLayoutMeasures(layout);
            }
        }

        public bool IsLastPage(int pageIndex)
        {
            // Returns true only once the end is known. Before that, no page counts as last, not
            // even the highest measured one.
            return endFound && layoutMeasures.GetLastPage() == pageIndex;
        }

        protected void DestroyPage(int pageIndex)
        {
			// The page must be loaded, because the dictionary indexer throws for a missing key.
			Destroy(pages[pageIndex].gameObject);
			pages.Remove(pageIndex);
		}
        private bool IsLayoutedNow(int pageIndex)
        {
            return layoutedNow.Contains(pageIndex);
        }

        private BookLayout CreateNewBookLayout()
        {
            var layout = new BookLayout();
            // Stores the screen size the measurements are made at, together with the configured
            // layout version.
            layout.Resoultion = new short[] { (short)UnityEngine.Screen.width, (short)UnityEngine.Screen.height };
            layout.LayoutVersion = Configuration.LAYOUT_VERSION;
            return layout;
        }

        private int GetMaxPage()
        {
            if (pages.Count == 0) return -1;
            return pages.Keys.Max();
        }
		
        private IEnumerator AsyncLoadPages(int amount)
		{
            // All pages are loaded synchronously in the coroutine's first step, and the coroutine
            // then yields for one frame.
            LoadPages(amount);
            yield return null;
        }

        private void LoadPages(int amount)
        {
            for (int i = 0; i < amount; i++)
            {
                LoadNextPage();
                // Stops early once the end is known, so amount is an upper bound on the pages
                // loaded.
                if (endFound) return;
            }
        }

        private void LoadNextPage()
        {
            int nextPage = pages.Count == 0 ? 0 : pages.Keys.Max() + 1; // 1 + ultima pagina carregada
            // Loading continues after the highest loaded index, so gaps below it are not filled.
            LoadPage(nextPage);
        }

        /// <summary>
        /// Measures the layout for this index and, while the end is still unknown, the layout for
        /// the next page too, because Page.LoadPageData receives both neighbouring layouts.
        /// </summary>
        private void LoadPage(int pageIndex)
        {
            if(HasPage(pageIndex))
            {
                // No reason to load what's already loaded.
                return;
            }
            // The pages.Count > 0 condition still lets the first page load when the end was
            // already found.
            if(pageIndex > GetLastPageIndex() && pages.Count > 0 && endFound)
            {
                // No reason to try to go further than end of book.
                return;
            }
            // Only one page past the measured layouts can be reached. For example, with layouts
            // 0–4, page 5 gets measured but page 7 is refused with a warning.
            if (layoutMeasures.GetPageLayout(pageIndex) == null && pageIndex > 0 && layoutMeasures.GetPageLayout(pageIndex - 1) == null)
            {
                Debug.LogWarningFormat("Unable to load page which is not immediately next. Last page = {0}. Requested page = {1}", layoutMeasures.data.Keys.Max(p => p, -1), pageIndex);
                return;
            }

            if(layoutMeasures.GetPageLayout(pageIndex) == null)
            {
                LoadPageLayout(pageIndex);
            }
            if(!endFound)
            {
                if(layoutMeasures.GetPageLayout(pageIndex + 1) == null)
                {
                    LoadPageLayout(pageIndex + 1);
                }
            }

            Page page = PageFactory.Create();
            page.Font = Font;
            page.name = string.Format("Page{0}", pageIndex);
            page.transform.SetParent(uiPageArea.transform, false);
            pages.Add(pageIndex, page);
            var pageLayout = layoutMeasures.GetPageLayout(pageIndex);
            if(pageLayout != null)
            {
                var prev = layoutMeasures.GetPageLayout(pageIndex - 1);
                var next = layoutMeasures.GetPageLayout(pageIndex + 1);
                page.LoadPageData(pageLayout, imageResolver, language, prev, next, wordHighlighters);
                if(next != null && next.ImageKey != null)
                {
                    // Starts fetching the next page's image early, with an empty callback, so it
                    // is already requested when that page is shown.
                    imageResolver.GetImageAsync(next.ImageKey, delegate { }); // preload
                }
            }
            else
            {
                throw new System.Exception("Angry");
            }
            // New pages start hidden, and the caller decides when to show them.
            page.Hide();
            OnPageLoaded.Invoke(pageIndex);
        }

        private void LoadPages(int amount, bool immediately)
		{
			if(endFound)
			{
				return;
			}
			if(immediately)
			{
                LoadPages(amount);
            }
			else
			{
				StartCoroutine(AsyncLoadPages(amount));
			}
        }

        private int GetNextToken(int pageIndex)
        {
            // A page starts at the token after the previous page's last token; for example,
            // previous bounds (0, 57) give 58. Page 0 starts at 0, and -1 is returned when the
            // previous layout is missing.
            if(pageIndex == 0)
            {
                return 0;
            }
            var prevLayout = layoutMeasures.GetPageLayout(pageIndex - 1);
            if(prevLayout != null)
            {
                return layoutMeasures.GetPageLayout(pageIndex - 1).TokenBounds.Second + 1;
            }
            else
            {
                Debug.LogWarningFormat("Previous page before {0} not found, so unable to get next token index. Pages available: [{1}]", pageIndex, layoutMeasures.data.Keys.BuildString());
                return -1;
            }
        }

        private bool CanLayoutFromData(PageLayout pageLayout)
        {
            return pageLayout.TokenBounds.First >= 0 &&
                   pageLayout.TokenBounds.Second > 0 &&
                   pageLayout.Words.All(w => w.Rect.All(f => f > 0.0f));
        }

        /// <summary>
        /// Get next valid Word index from available page layouts
        /// </summary>
        /// <param name="pageIndex">Index of page that will be loaded</param>
        /// <returns></returns>
        private int GetNextWordIndex(int pageIndex)
        {
            // Walks backwards to the nearest earlier page that has words, since pages without
            // words yield -1 here. Example: for page 3, if page 2 has no words and page 1's
            // highest WordIndex is 120, the result is 121. Every earlier page needs a layout for
            // this walk to work.
            while(pageIndex > 0)
            {
                --pageIndex;
                var wordIndex = layoutMeasures.GetPageLayout(pageIndex).Words.Max(w => w.WordIndex, -1);
                if(wordIndex != -1)
                {
                    return wordIndex + 1;
                }
            }
            return 0; // Next loaded page is the first, so let's start at zero.
        }

        private void CheckForLoad(MonoBehaviour source, int curPage)
        {
            // The GuiBook on the event source is compared by its layout instance, so only the
            // loader sharing that book's layout reacts to the event.
            if (source.GetComponent<Screen.GuiBook>().GetLayoutMeasures() != GetLayoutMeasures())//Is not me?
                return;
            for (int nLoadTwice = 1; nLoadTwice < STAY_AHEAD; nLoadTwice++)
            {
                // Only layouts are measured ahead here; no Page objects are built.
                if (!layoutMeasures.data.ContainsKey(curPage + nLoadTwice))//Load pages ahead.
                    LoadPageLayout(curPage + nLoadTwice);
            }
        }

        public class Factory : PlaceholderFactory<RectTransform, PageLoader>
        {
            public class Custom : IFactory<RectTransform, PageLoader>
            {
                [Inject] public DiContainer Container { private get; set; }
                public PageLoader Create(RectTransform target)
                {
                    // Instantiates the loader prefab from the Resources path through the
                    // container, so its injected members are filled, then attaches it to the
                    // target container through Init.
                    var obj = Container.InstantiatePrefabResourceForComponent<PageLoader>("Instantiate/General/PageLoader");
                    obj.Init(target);
                    return obj;
                }
            }
        }
    }
}
