/*
 * Shows books in a sortable table that loads page by page, with a toggle column for selection.
 * Start builds the columns and wires the table events once, and the public setters call it first
 * so the component is set up whatever Unity's call order. SetBooks gives the books to a
 * BookSelectorLazyLoader. Each refresh clears the rows, passes the table's current sorting to the
 * loader and loads page 0. Later pages load as scroll progress reaches the loaded fraction, while
 * a spacer row stands in for rows not yet loaded. Selection is a set of book ids kept apart from
 * the rows, published through OnSelectionChanged.
 */
using SytaRen.Audio;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Planning;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Zenject;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Events;
using SytaRen.Extensions;
using SytaRen.Table;
using SmartLocalization;

namespace SytaRen.Screen.Wizard
{
    public class GuiWizBookSelector : MonoBehaviour
    {
        [Inject] public EventManager EventManager { private get; set; }

        public class OnSelectionChangedEvent : UnityEvent<IEnumerable<BookInfo>> { }

        public class OnBookHoverEvent : UnityEvent<BookInfo> { }

        /// <summary>
        /// Text gives what a cell shows, and SortKey gives the value stored as the cell tag for
        /// sorting. A null Comparer means the table's default ordering.
        /// </summary>
        public struct ColumnSelector<T>
        {
            public Func<T, string> Text { get; set; }
            public Func<T, IComparable> SortKey { get; set; }
            public IComparer<IComparable> Comparer { get; set; }

            /// <summary>
            /// With only a text function, the displayed string also serves as the sort key.
            /// </summary>
            public ColumnSelector(Func<T, string> text)
                : this(text, text, null) { }

            /// <summary>
            /// With only a sort key, the cell shows the key's ToString while the tag keeps the
            /// original comparable value.
            /// </summary>
            public ColumnSelector(Func<T, IComparable> sortKey)
                : this(b => sortKey(b).ToString(), sortKey, null) { }

            public ColumnSelector(Func<T, string> text, Func<T, IComparable> sortKey, IComparer<IComparable> comparer)
            {
                Text = text;
                SortKey = sortKey;
                Comparer = comparer;
            }
        }

        public OnSelectionChangedEvent OnSelectionChanged { get; set; } = new OnSelectionChangedEvent();
        public OnBookHoverEvent OnBookHover { get; set; } = new OnBookHoverEvent();

        [SerializeField]
        TableView table = null;
        [SerializeField]
        Image loadingAnimation = null;
        GameObject spacerObject = null;

        BookSelectorLazyLoader loader = null;
        List<ColumnSelector<BookInfo>> columns;
        /// <summary>
        /// Number of loader pages already added as rows; RefreshBookTable resets it to 0.
        /// </summary>
        int pagesLoaded = 0;

        Action<BookInfo> onBookSelected = null;
        /// <summary>
        /// Ids of selected books; kept apart from the rows, so selection survives refreshes,
        /// re-sorting and paging.
        /// </summary>
        HashSet<long> bookSelected = null;

        /// <summary>
        /// Makes Start run its setup once, although public methods call it before Unity might.
        /// </summary>
        bool started = false;
        IEnumerable<BookInfo> books;
        public delegate ReadingSettings ReadingSettingsController();
        /// <summary>
        /// When set, supplies the reading settings used when a book is opened for browsing.
        /// </summary>
        ReadingSettingsController controller = null;

        private void Start()
        {
            if (!started)
            {
                //Start constructing the book table
                columns = CreateColumnSelectors();

                loader = new BookSelectorLazyLoader();

                // Index 4 is the toggle column, the last of the five columns built in
                // CreateColumnSelectors.
                table.SetHeaders(LanguageManager.Instance.GetTextArray("wizard.reading.books.columns"));
                table.SetHeadersSortable(true);
                table.SetCustomSortingByTag(3);
                table.SetHeaderToggle(4);
                table.SortByColumn(4, false);

                InitializeBookTable();

                table.OnScroll.AddListener(v => CheckForLoadMore());

                //One listener for hovering over any row
                table.OnTableHover.AddListener(OnTableHover);
                //Latched into the default only-sort handler
                table.OnSort.AddListener((c, a) => RefreshBookTable());
                //Header toggle selects or unselects all accessible books
                table.OnHeaderToggleClicked.AddListener(OnHeaderToggleClicked);

                // The spacer goes at row 100000 so it stays below every book row; it ignores
                // sorting and hover, and its height stands in for unloaded books.
                spacerObject = new GameObject("TableSpacer");
                TableLayoutElement tle = spacerObject.SecureComponent<TableLayoutElement>();
                tle.ignoreHoverBackground = true;
                tle.ignoreSorting = true;
                table.AddInCell(100000, 0, 1, -1, spacerObject);


                // The rotation starts once and then hides; the loading start and stop methods only
                // switch its visibility.
                AnimationUtils.StartRotateAnimation(loadingAnimation.rectTransform, 0.5f, DG.Tweening.Ease.Linear);

                StopLoadingAnimation();

                started = true;
            }
        }

        void Update()
        {

        }

        void OnDisable()
        {
            //Stop any highlight dialogs
            OnBookHover.Invoke(null);
        }

        public void SetToggleLimit(int maxOn)
        {
            Start();
            table.GetColumnToggleGroup(4).SetToggleLimit(maxOn);
        }

        public void SetBooks(IEnumerable<BookInfo> books, IEnumerable<long> selectedBooks = null, Action<BookInfo> onBookSelected = null)
        {
            Start();
            this.books = books;
            this.onBookSelected = onBookSelected;

            // Replaces the previous selection before the loader is reinitialized and the table
            // rebuilt.
            bookSelected.Clear();
            bookSelected.AddRange(selectedBooks);
            loader.Initialize(books, columns.ToArray());
            RefreshBookTable();
        }

        public void SetReadingSettingsController(ReadingSettingsController controller)
        {
            this.controller = controller;
        }

        public IEnumerable<long> GetToggledBookIds()
        {
            return bookSelected;
        }

        public IEnumerable<BookInfo> GetToggledBooks()
        {
            // Ids with no matching book are dropped; order follows the hash set.
            return GetToggledBookIds().Select(i => books.FirstOrDefault(b => b.Id == i)).Where(b => b != null);
        }

        public void SetFilter(IBookFilter filter)
        {
            Start();
            // Every filter change rebuilds the table from the first page.
            filter.OnFilterChanged.AddListener(RefreshBookTable);
            loader.AddFilter(filter);
        }

        public void ClearSelection()
        {
            // The id set is cleared first, so the event below reports an empty selection.
            bookSelected.Clear();
            table.ToggleRowsByTags<BookInfo>(4, false, null);
            OnSelectionChanged.Invoke(GetToggledBooks());
        }

        public void ToggleBook(BookInfo book, bool isOn = true)
        {
            // Only rows already loaded can be toggled; columns.Count - 1 is the toggle column.
            table.ToggleRowsByTags<BookInfo>(columns.Count - 1, isOn, new List<BookInfo> { book });
        }


        void StartLoadingAnimation()
        {
            loadingAnimation.gameObject.SetActive(true);
        }

        void StopLoadingAnimation()
        {
            loadingAnimation.gameObject.SetActive(false);
        }

        List<ColumnSelector<BookInfo>> CreateColumnSelectors()
        {
            var columns = new List<ColumnSelector<BookInfo>>();

            //Title
            columns.Add(new ColumnSelector<BookInfo>(b => b.Metadata?.Title));

            //Lix
            columns.Add(new ColumnSelector<BookInfo>(b => b.GetLixInt()));

            //Difficult - Complexity
            columns.Add(new ColumnSelector<BookInfo>(b => b.Metadata?.WordCount ?? 0));

            //Level - Default Sound Words
            columns.Add(new ColumnSelector<BookInfo>(b => $"{b.GetWordTypePercent("wordtype.defaultsound"):0}%", 
                b => b.GetWordTypePercent("wordtype.defaultsound"), null));

            //Toggle
            columns.Add(new ColumnSelector<BookInfo>(null, BookInfoToBoolNullable, new BoolNullableComparer()));

            return columns;
        }

        IComparable BookInfoToBoolNullable(BookInfo book)
        {
            if (!book.IsAccessible)
            {
                return null;
            }

            // Read from bookSelected when the key is computed, so the tag reflects the selection
            // at the time the row is written.
            return bookSelected.Contains(book.Id);
        }

        void CheckForLoadMore()
        {
            // Both are fractions of the whole list. Example: 250 books, page size 50 and 2 pages
            // loaded give pct 0.4, so scrolling to 40% or more loads a third page.
            float progress = table.GetScrollProgress();
            float pct = GetPctLoaded();

            UnityDebug.LogMethod(new Tuple<float, float>(progress, pct));

            if (progress >= pct && pct < 1f)
            {
                StartLoadingAnimation();
                LoadMoreBooks();
                // Rechecks after half a second, so a fast scroll past several pages keeps loading
                // until the loaded fraction passes the scroll position or everything is loaded.
                StartCoroutine(CoroutineCheckForLoadMore());
            }
            else
            {
                StopLoadingAnimation();
            }
        }

        IEnumerator CoroutineCheckForLoadMore()
        {
            //Wait a bit for rendering and animation
            yield return new WaitForSeconds(0.5f);
            CheckForLoadMore();
            yield return 0;
        }

        void LoadMoreBooks()
        {
            // An empty page leaves pagesLoaded unchanged, so it is requested again on the next
            // check.
            var newBooks = loader.GetBooks(pagesLoaded);

            if (newBooks.Count() > 0)
            {
                pagesLoaded++;

                AddBooks(newBooks, bookSelected);
            }

            UpdateLoadingIconSize();
        }

        void RefreshBookTable()
        {
            table.ResetScroll();
            // The spacer row is kept, so it does not need re-adding after each refresh.
            table.Clear((TableLayoutElement tle) => tle.gameObject != spacerObject);
            pagesLoaded = 0;
            loader.SetSorting(table.GetCurrentSorting(), table.GetCurrentSecondarySorting());
            LoadMoreBooks();
        }

        void InitializeBookTable()
        {
            bookSelected = new HashSet<long>();
            table.Clear();
        }

        void AddBooks(IEnumerable<BookInfo> books, IEnumerable<long> selected)
        {
            foreach (var b in books)
            {
                var finalBook = b;
                Action onclick = () => BookClicked(finalBook);

                //Add new row
                int newRow = table.GetEmptyRow();
                //In order to identify the row when clicked, assign the book object as the tag
                //of a placeholder empty object in that cell
                table.AddInCell(newRow, 0, new GameObject("RowTag"), tag: finalBook);

                // Stops before the toggle column, which gets a toggle instead of text.
                for (int i = 0; i < columns.Count - 1; i++)
                {
                    table.WriteInCell(newRow, i, columns[i].Text(b), onclick, tag: columns[i].SortKey(b));
                }

                // Inaccessible books get no toggle and their text is dimmed to half opacity, but
                // clicking them still opens the book.
                if (b.IsAccessible)
                {
                    bool on = selected != null ? selected.Contains(finalBook.Id) : false;
                    table.AddToggleInCell(newRow, columns.Count - 1, on, o => OnBookToggleChanged(finalBook, o), tag: finalBook);
                }
                else
                {
                    //Copyrighted, we want to make it look grayed out
                    table.GetElementsInRow<TMP_Text>(newRow).ForEach(t => t.alpha = 0.5f);
                }
            }


        }

        void OnBookToggleChanged(BookInfo book, bool isOn)
        {
            OnBookTogglesChanged(new BookInfo[] { book }, isOn);
        }

        void OnBookTogglesChanged(IEnumerable<BookInfo> books, bool isOn)
        {
            foreach (var book in books)
            {
                if (isOn)
                {
                    bookSelected.Add(book.Id);
                }
                else
                {
                    bookSelected.Remove(book.Id);
                }
            }

            OnSelectionChanged.Invoke(GetToggledBooks());
        }

        public void Resort()
        {
            table.Resort();
        }

        void BookClicked(BookInfo book)
        {
            var args = new GuiBook.BookStartArgs()
            {
                BookInfo = book,
                DisplayMode = GuiBook.DisplayMode.Browse,
                ReadingSettings = new ReadingSettings(),
                StartPage = 0,
                PlannedReadingId = null
            };

            if (controller != null)
            {
                // The controller's settings replace the default; for inaccessible books the end
                // rule is then overwritten on that same object.
                args.ReadingSettings = controller();
            }

            // Inaccessible books open as a preview that ends on page 9, watermarked with the name
            // of the first bundle.
            if (!book.IsAccessible)
            {
                args.StartPage = 0;
                args.ReadingSettings.EndRule = ReadingSettings.TerminationRule.Page;
                args.ReadingSettings.EndValue = 9;
                args.Watermark = book.BookBundles.First()?.Name;
            }

            // A selection callback replaces the default push transition to the book screen.
            if (onBookSelected != null)
            {
                onBookSelected(book);
            }
            else
            {
                var transition = Screen.Transition.ScreenTransition.CreatePushTransition<GuiBook, GuiBook.BookStartArgs>(args);
                EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this, transition);
            }
        }

        float GetPctLoaded()
        {
            int total = loader.GetBookCount();
            // With no books it reports everything loaded, so no loading is started.
            if (total == 0)
                return 1;

            float loaded = pagesLoaded * loader.GetPageSize();
            // Capped at 1 because the last page may be short: 3 pages of 50 with 120 books gives
            // 150/120.
            return Mathf.Min(1, loaded / total);
        }

        void UpdateLoadingIconSize()
        {
            if (spacerObject == null) return;
            int loaded = loader.GetPageSize() * pagesLoaded;
            int total = loader.GetBookCount();

            spacerObject.gameObject.SetActive(loaded < total);
            if (loaded < total)
            {
                // 30 units per unloaded book: 120 books with 50 loaded gives a height of 2100.
                spacerObject.SecureComponent<LayoutElement>().preferredHeight = 30 * (total - loaded);
            }
        }

        void OnTableHover(int curRow, int curCol, int lastRow, int lastCol)
        {
            // Both indices negative means the pointer has left the table, which clears the hover.
            if (curRow < 0 && curCol < 0)
            {
                OnBookHover.Invoke(null);
            }
            else
            {
                OnBookHover.Invoke(table.GetTagOfRow<BookInfo>(curRow));
            }
        }

        void OnHeaderToggleClicked(int col, bool isOn)
        {
            // Only the toggle column's header counts; each accessible book the loader returns is
            // updated and the selection is published once.
            if (col == (columns.Count - 1))
            {
                OnBookTogglesChanged(loader.GetBooks().Where(b => b.IsAccessible), isOn);
            }
        }
    }
}
