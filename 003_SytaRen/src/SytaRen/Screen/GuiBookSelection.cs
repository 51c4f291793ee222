/*
 * Lists the books in a NextReadingBundle and starts reading the one chosen. Initialize stores the
 * bundle, drops deleted books, works out the start rule, builds one hidden item per book under the
 * table, and sorts the items by the dropdown choice. The start rule decides whether each item
 * shows Play, Resume or both. Play opens GuiBook at the page from GetStartPage, and Resume opens
 * it at the stored progress page. Sorting reorders the books list and the items' sibling order,
 * but not storyItems. So storyItems, and the index given to SelectBook, stay in creation order.
 */
namespace SytaRen.Screen
{
    using SytaRen.DI.Factories;
    using SytaRen.Extensions;
    using SytaRen.Screen.Transition;
    using SytaRen.Services;
    using SytaRen.TransferModel.Book;
    using SytaRen.TransferModel.Planning;
    using Planning = SytaRen.TransferModel.Planning;
    using SytaRen.TransferModel.User;
    using SytaRen.Utilities.Extensions;
    using SytaRen.Unity;
    using SytaRen.Utilities;
    using System.Collections.Generic;
    using System.Linq;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using Zenject;

    public class GuiBookSelection : GuiScreen, IInitializable<NextReadingBundle>
    {
        [SerializeField] private GuiTeacherHeader header = null;

        // Sorting
        [SerializeField] private TMP_Dropdown ddSortBy = null;

        //Books
        [SerializeField] private LayoutGroup tableStories = null;

        private Paginator paginator = null;

        /// <summary>
        /// Starts as an empty array so Show and SortBooks work before any bundle arrives.
        /// </summary>
        private BookItem[] storyItems = new BookItem[0];
        private List<BookInfo> books;

        private Planning.ReadingSettings.FromRule readFromRule;
        private NextReadingBundle bundle = null;
        /// <summary>
        /// SortBooks indexes this array with the dropdown value: 0 sorts by title and 1 by the Lix
        /// comparer.
        /// </summary>
        private IComparer<BookInfo>[] bookSorters;
        
        [ScreenTransition]
        public static ScreenTransition TransitionSelectBook(NextReadingBundle readingBundle, BookInfo book, int page)
        {
            // A null bundle leaves ReadingSettings and PlannedReadingId null.
            var bookStartArgs = new GuiBook.BookStartArgs
            {
                BookInfo = book,
                DisplayMode = GuiBook.DisplayMode.Read,
                StartPage = page,
                ReadingSettings = readingBundle?.GetReadingSettings(),
                PlannedReadingId = readingBundle?.PlannedReading?.Id
            };
            return ScreenTransition.CreatePushTransition<GuiBook, GuiBook.BookStartArgs>(bookStartArgs);
        }

        [ScreenTransition]
        public static ScreenTransition TransitionCalibrate()
        {
            return ScreenTransition.CreatePushTransition<GuiCalibration>();
        }

        [Inject] public ILoginManager Login { private get; set; }
        [Inject] public BookItemFactory BookItemFactory { private get; set; }
        [Inject] public IUnityRunner Runner { private get; set; }

        private void Awake()
        {
            // ResetBooks calls Awake again, and this guard keeps the comparers from being rebuilt;
            // the paginator is fetched again on each call.
            if (bookSorters == null)
            {
                bookSorters = new IComparer<BookInfo>[] { new DRASATORUtils.BookInfoTitleComparer(), new DRASATORUtils.BookInfoLixComparer() };
            }
            paginator = tableStories.GetComponent<Paginator>();
        }

        private void Start()
        {
            ddSortBy.SetOptions(SmartLocalization.LanguageManager.Instance.GetTextArray("bookselect.sortby"), true);
            ddSortBy.onValueChanged.AddListener(SortBooks);
        }

        public override float Hide(bool immediately)
        {
            gameObject.SetActive(false);
            return 0f;
        }

        public override float Show(bool reset, bool refresh, IEnumerable<IGuiScreen> subscreens)
        {
            gameObject.SetActive(true);

            var currentUser = Login.CurrentUser;
            header.SetTitle(SmartLocalization.LanguageManager.Instance.GetTextValueFormatted(
                "bookselect.header", currentUser.GetNamePossessive()));

            // The back control is shown only to teachers.
            header.ToggleBack(Controller, currentUser.IsTeacher);

            if (reset)
            {
                // Setting the dropdown value raises onValueChanged when the value changes, which
                // re-sorts by title.
                ddSortBy.value = 0; //default sort mode - title
                tableStories.GetComponent<Paginator>().SetPage(0);
                // Skips null slots, which ResetBooks leaves until InstantiateBooks fills them.
                storyItems.Where(i => i != null).ForEach(i => i.Reset());
            }
            return 0f;
        }

        public override string GetScreenNameKey()
        {
            return "screen.bookselect";
        }

        public override GuiMenu.MenuOption[] GetMenuOptions()
        {
            return new[] { GuiMenu.MenuOption.Calibrate, GuiMenu.MenuOption.DisplayArea, GuiMenu.MenuOption.Logout, GuiMenu.MenuOption.Exit };
        }

        public void Initialize(NextReadingBundle bundle)
        {
            // this == null uses Unity's equality, which holds for a destroyed component, so a late
            // call does nothing.
            if (bundle == null || this == null)
            {
                return;
            }

            this.bundle = bundle;
            AddBooksAvailable(bundle.BookOptions);
        }

        public NextReadingBundle GetReadingBundle()
        {
            return bundle;
        }

        public void ResetBooks()
        {
            // Calls Awake so the paginator and sorters exist even when Initialize comes before
            // Unity's own Awake. The new array has one null slot per book.
            Awake();

            tableStories.transform.Clear();
            paginator.Clear();

            storyItems = new BookItem[books?.Count ?? 0];
        }

        public IEnumerable<BookInfo> GetBookOptions()
        {
            // Returns a copy, so callers cannot change the list; it needs a bundle to have been
            // set.
            return books.ToList();
        }

        public void SelectBook(int index, Planning.ReadingSettings.FromRule playMode)
        {
            // The index is in creation order, not the displayed order. Out-of-range indexes are
            // ignored, and only the Free and Continue rules start a book.
            if (index >= storyItems.Length || index < 0)
            {
                return;
            }

            var book = storyItems[index].GetBookInfo();
            switch (playMode)
            {
                case Planning.ReadingSettings.FromRule.Free:
                    OnPlayClicked(book);
                    break;
                case Planning.ReadingSettings.FromRule.Continue:
                    OnContinueClicked(book);
                    break;
                default:
                    Debug.LogError($"Unable to select book with start rule {playMode}");
                    break;
            }
        }

        /// <summary>
        /// Keeps the books that are not deleted as the options the user can select, and displays them.
        /// </summary>
        /// <param name="books">The books offered to the user.</param>
        private void AddBooksAvailable(List<BookInfo> books)
        {
            // The order matters: the rule must be known before the items are built, and the items
            // must exist before they can be sorted.
            this.books = books
                .Where(b => !b.IsDeleted)
                .ToList();

            readFromRule = GetReadFromRule();

            InstantiateBooks();

            SortBooks(0);
            // The paginator clear is queued through Runner.RunOnMain rather than run in place.
            Runner.RunOnMain(paginator.Clear);
        }

        /// <summary>
        /// A planned reading takes precedence over the user's default reading; with neither,
        /// reading starts from the beginning.
        /// </summary>
        private Planning.ReadingSettings.FromRule GetReadFromRule()
        {
            var userId = Login.CurrentUser.Id;
            if (GetReadingBundle().PlannedReading != null)
            {
                return GetReadingBundle().PlannedReading.Settings.StartRule;
            }
            if (GetReadingBundle().UserSettings != null && GetReadingBundle().UserSettings.DefaultReading != null)
            {
                return GetReadingBundle().UserSettings.DefaultReading.StartRule;
            }
            return Planning.ReadingSettings.FromRule.Beginning;
        }

        /// <summary>
        /// With no planned reading, the default settings give a page only for the Page rule with a
        /// value: Page with 12 gives 12, Continue gives 0.
        /// </summary>
        private int GetStartPage(BookInfo book)
        {
            var userId = Login.CurrentUser.Id;
            if (GetReadingBundle().PlannedReading != null)
            {
                return GetReadingBundle().PlannedReading.GetStartPage(userId);
            }
            if (GetReadingBundle().UserSettings != null && bundle.UserSettings.DefaultReading != null)
            {
                var defaultReadingSettings = GetReadingBundle().UserSettings.DefaultReading;
                if (defaultReadingSettings.StartRule == Planning.ReadingSettings.FromRule.Page && defaultReadingSettings.StartValue.HasValue)
                {
                    return defaultReadingSettings.StartValue.Value;
                }
                return 0;
            }
            return 0;
        }


        /// <summary>
        /// Creates a UI element for each available book and puts it in the book table.
        /// </summary>
        private void InstantiateBooks()
        {
            // Empties the table and sizes storyItems before the loop fills it.
            ResetBooks();

            for (var i = 0; i < books.Count; i++)
            {
                var book = books[i];
                var currentlyAssigned = bundle.IsReading(book.Id);

                // Show Play button if the start rule is GO_BOOK, PAGE_ONE or TEST_PREP_BOOK.
                var showPlayButton = readFromRule == Planning.ReadingSettings.FromRule.Free || readFromRule == Planning.ReadingSettings.FromRule.Beginning || readFromRule == Planning.ReadingSettings.FromRule.Page;

                // Show Resume button if the start rule is CONTINUE, or PAGE_ONE with progress in this book
                var showResumeButton = readFromRule == Planning.ReadingSettings.FromRule.Continue
                                        || readFromRule == Planning.ReadingSettings.FromRule.Beginning && HasProgressInBook(book.Id);

                // Beginning with an entry in BookProgress shows both buttons; Continue shows only
                // Resume; Free and Page show only Play.
                var item = BookItemFactory.Create(book, showPlayButton, showResumeButton);
                item.gameObject.name = $"GuiStoryItem ({book.Metadata.Title.Truncate(15)})";
                // Items are created inactive.
                item.gameObject.SetActive(false);
                item.transform.SetParent(tableStories.transform, false);
                storyItems[i] = item;

                // Chain resume/continue progress text
                var plannedReading = GetReadingBundle().PlannedReading;
                // ChainIndex counts from zero: index 1 in a chain of 3 is passed as 2 and 3. Every
                // item gets the same text, since it comes from the planned reading.
                if (plannedReading?.Chain != null)
                {
                    var currentBookIndex = plannedReading.Chain.ChainIndex;
                    var chainLength = plannedReading.Chain.ChainLength;
                    item.SetButtonText(true, SmartLocalization.LanguageManager.Instance.GetTextValueFormatted("bookselect.button.chain", currentBookIndex + 1, chainLength));
                }

                // Copies i because C# shares a for-loop variable across iterations; a lambda
                // capturing i would see books.Count.
                var storyIndex = i;
                item.onPlayClicked.AddListener(() => OnPlayClicked(book));
                item.onContinueClicked.AddListener(() => OnContinueClicked(book));
                item.onItemClicked.AddListener(() => CoverClicked(item, storyIndex));
            }
        }

        private bool HasProgressInBook(long bookId)
        {
            // Having progress means only that BookProgress has an entry for the book id.
            return GetReadingBundle().BookProgress.ContainsKey(bookId);
        }


        /// <summary>
        /// Sorts the books and reorders their items.
        /// </summary>
        private void SortBooks(int sortByIndex)
        {
            // With fewer than two items there is nothing to reorder.
            if (storyItems == null || books == null || storyItems.Length < 2)
            {
                return;
            }

            // Sorts books in place; storyItems keeps its order, and the items are matched by book
            // id below.
            books.Sort(bookSorters[sortByIndex]);

            tableStories.enabled = false; //for some reason this costs lots of perf

            var index = 0;
            foreach (var info in books)
            {
                // SingleOrDefault throws if two items carry the same book id. index advances only
                // for matched items, so unmatched books leave no gaps.
                var item = storyItems.SingleOrDefault(si => si != null && si.GetBookInfo() != null && si.GetBookInfo().Id == info.Id);
                if (item != null)
                {
                    item.transform.SetSiblingIndex(index);
                    index++;
                }
            }

            tableStories.enabled = true;
            GetComponentInChildren<Paginator>().Clear();
        }

        // Button events
        private void OnPlayClicked(BookInfo book)
        {
            // The start page comes from the planned reading or default rules, whichever button was
            // pressed.
            var page = GetStartPage(book);
            EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionSelectBook(GetReadingBundle(), book, page));
        }

        private void OnContinueClicked(BookInfo book)
        {
            // Uses the page stored in BookProgress for this book through TryGetWithDefault.
            var page = bundle.BookProgress.TryGetWithDefault(book.Id);
            EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionSelectBook(GetReadingBundle(), book, page));
        }

        private void CoverClicked(BookItem item, int index)
        {
            //if there is already a button overlay showing we hide it
            if (index >= 0 && item.IsButtonShowing())
            {
                item.ShowButtons(false);
            }
            else
            {
                // Shows the buttons only on the clicked item and hides them on all the others;
                // every slot must be filled by then.
                for (int i = 0; i < storyItems.Length; i++)
                {
                    storyItems[i].ShowButtons(i == index);
                }
            }
        }
    }
}
