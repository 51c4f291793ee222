/*
 * Displays a book one page at a time as a Unity screen, switches between read, replay and browse
 * behaviour, and decides when a reading session ends. Start arguments arrive through Initialize.
 * When neither a book nor a layout is supplied, AddAsyncJobs fetches and loads the book and
 * ProcessResult calls Initialize again. Pages come from PageLoader instances cached by layout
 * version, book, version, font and resolution, so every lookup must rebuild the same key from the
 * stored start arguments. Page turns go through SetPage, which checks the timer, word and page
 * limits and raises end-of-book events, while word clicks reach the help overlay through the event
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using SytaRen.Books;
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using SytaRen.Help;
using SytaRen.Loading;
using SytaRen.Services;
using SytaRen.TransferModel;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Enum;
using SytaRen.TransferModel.EventValues;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.Unity;
using Zenject;
using SytaRen.Utilities.Extensions;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace SytaRen.Screen
{
	public class GuiBook : GuiScreen, IInitializable<GuiBook.BookStartArgs>, IAsyncInitialization
	{
		/// <summary>
		/// Everything Initialize needs. ProcessResult may fill in Book and ImageResolver later, and
		/// Initialize rewrites StartPage to the last page index when the requested page cannot be
		/// loaded.
		/// </summary>
		public class BookStartArgs
		{
			public BookInfo BookInfo { get; set; }
			public BookLayout BookLayout { get; set; }
			public Books.Book Book { get; set; }
			public IImageResolver ImageResolver { get; set; }
			public DisplayMode DisplayMode { get; set; }
			public ReadingSettings ReadingSettings { get; set; }
			public int StartPage { get; set; }
			public long? PlannedReadingId { get; set; }
			public string Watermark { get; set; }
		}
		public enum DisplayMode
		{
			Read,       // Reading a texbook normally, this is the result of Play pressed
			Replay,     // Replaying the same text after reading, some uses may attempt to override this, clicking on words will do nothing
			Browse,     // Gives the the students the ability to look at their books that arent currently set for reading
		}

		[SerializeField]
		private RectTransform pageContainer = null;
		[SerializeField]
		private GuiPageButton buttonPrevPage = null;
		[SerializeField]
		private GuiPageButton buttonNextPage = null;
		[SerializeField]
		private TMP_Text pageNumber = null;
		[SerializeField]
		private GuiBookAlarm alarm = null;
		[SerializeField]
		private Button dismissButton = null;
		[SerializeField]
		private GuiBookHelp helpOverlay = null;
		[SerializeField]
		private RectTransform scaleContainer = null;
		[SerializeField]
		private Image ownBackground = null;
		[SerializeField]
		private TMP_Text watermark = null;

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

		/// <summary>
		/// Set by Initialize and read back through GetStartArgs. Many methods use its
		/// ReadingSettings without a null check, so they depend on Initialize having stored it
		/// first.
		/// </summary>
		private BookStartArgs startArgs = null;
		private Page currentPage = null;
		/// <summary>
		/// Zero-based index of the shown page; the page number label shows it plus one, and Hide
		/// resets it to 0.
		/// </summary>
		private int currentPageIndex = 0;

		/// <summary>
		/// Long arrays compare by reference by default, so the custom comparer is what lets two
		/// separately built keys with the same elements find the same loader.
		/// </summary>
		private Dictionary<long[], PageLoader> pageLoaders { get; } = new Dictionary<long[], PageLoader>(new LongArrayEqualityComparer());

		[Inject]
		public Configuration Configuration { private get; set; }
		[InjectOptional]
		public GuiHeadbox Headbox { private get; set; }

		[Inject]
		public ReadingHelpFactory ReadingHelpFactory { private get; set; }
		[Inject]
		public Loading.ILoading Loading { private get; set; }
		[Inject]
		public PageLoader.Factory PageLoaderFactory { private get; set; }
		[Inject]
		public IErrorLogger ExceptionLogger { private get; set; }
		[Inject]
		public IUnityRunner Runner { private get; set; }
		[Inject]
		public DRASATORRaygun DRASATORRaygun { private get; set; }

		private BookInfo bookInfo = null;
		private DisplayMode displayMode = DisplayMode.Read;
		/// <summary>
		/// Vector3.zero doubles as the marker for "no position saved" in Position and UndoPosition.
		/// </summary>
		private Vector3 prevPosition = Vector3.zero;

		// Payload for the given end cause
		private SessionTermination? EndBookSource;

		// Layout Info for this book including place measurements
		public BookLayout ActiveBookLayout { get; private set; }

		/// <summary>
		/// Element-wise equality: arrays of different length are unequal, and otherwise every
		/// position must hold the same value.
		/// </summary>
		private class LongArrayEqualityComparer : IEqualityComparer<long[]>
		{
			public bool Equals(long[] x, long[] y)
			{
				if (x.Length != y.Length)
				{
					return false;
				}
				else
				{
					for(int i = 0; i < x.Length; i++)
					{
						if (x[i] != y[i])
						{
							return false;
						}
					}
				}
				return true;
			}

			/// <summary>
			/// Starts at 17 and folds each element as hash * 23 + element, so {1, 2} gives 17*23+1
			/// = 392, then 392*23+2 = 9018. Long arithmetic wraps on overflow in the default
			/// unchecked context, and the final long is reduced to an int with its own GetHashCode.
			/// </summary>
			public int GetHashCode(long[] obj)
			{
				long hash = 17;
				for(int i = 0; i < obj.Length; i++)
				{
					hash = hash * 23 + obj[i];
				}
				return hash.GetHashCode();
			}
		}

		private void Awake()
		{
			// OnSelectHelp events reach the HelpSelectedEventValue overload of ShowHelpSelector.
			// The int overload raises that same event, so a word click opens the overlay through
			// this subscription.
			EventManager.SubscribeTo(EventManager.Event.OnSelectHelp, (UnityEngine.MonoBehaviour mb, HelpSelectedEventValue helpEv) => ShowHelpSelector(helpEv));
			EventManager.SubscribeTo(EventManager.Event.TerminateBook, EndBookManually);
			EventManager.SubscribeTo(EventManager.Event.OnWordClicked, OnWordClicked);
			EventManager.SubscribeTo(EventManager.Event.OnHelpSelected, OnHelpSelected);

			// The watermark stays hidden and the page number empty until Initialize fills them.
			watermark.gameObject.SetActive(false);
			pageNumber.SetTextSafe(null);
		}

		/// <summary>
		/// The payload is cast straight to int, the clicked word index. Clicks do nothing in Replay
		/// or while the help overlay is already open.
		/// </summary>
		private void OnWordClicked(MonoBehaviour source, object payload)
		{
			if(GetDisplayMode() != DisplayMode.Replay && !IsHelpSelectorShowing())
			{
				ShowHelpSelector((int)payload);
			}
		}

		private void OnSelectHelp(MonoBehaviour source, HelpSelectedEventValue value)
		{
			ShowHelpSelector(value);
		}

		/// <summary>
		/// Dismiss only raises OnBack. The alarm's completion only marks the page buttons; the
		/// timed end itself is detected by the next SetPage.
		/// </summary>
		void Start()
		{
			buttonPrevPage.onClick.AddListener(PreviousPage);
			buttonNextPage.onClick.AddListener(NextPage);
			dismissButton.onClick.AddListener(() => EventManager.TriggerEvent(EventManager.Event.OnBack));
			alarm.OnComplete.AddListener(OnAlarmEnded);
		}

		/// <summary>
		/// Keyboard paging. Left works only past the first page, and right only when the current
		/// page is not the last one to show, so unlike the next button the arrow key never reaches
		/// the end-of-book path in SetPage. Replay mode, any running load and an open help overlay
		/// all suppress it, and hover state is cleared on both buttons after a keyboard turn.
		/// </summary>
		void Update()
		{
            // Ignore keystrokes if we're loading a word!
            if (GetDisplayMode() == DisplayMode.Replay || Loading.IsLoading()) return;

            if (!IsHelpSelectorShowing())
			{
				// Right at the end of a book, left-right keys help that decision! "Do you want to go to the next page"
				if (Input.GetKeyUp(KeyCode.LeftArrow) && GetPage() > 0)
				{
					PreviousPage();
					buttonNextPage.OnHoverExit();
					buttonPrevPage.OnHoverExit();
				}
				else if (Input.GetKeyUp(KeyCode.RightArrow) && !IsLastPageToShow(GetPage()))
				{
					NextPage();
					buttonNextPage.OnHoverExit();
					buttonPrevPage.OnHoverExit();
				}
			}
		}		

		/// <summary>
		/// Besides closing the help overlay and deactivating the object, this rewinds to index 0
		/// and calls ClearPages on every cached loader; the loaders themselves stay in the cache.
		/// </summary>
		public override float Hide(bool immediately)
		{
			base.Hide(immediately);
			Debug.Log("When are we hiding GuiBook exactly?");
			helpOverlay.Hide(immediately);
			gameObject.SetActive(false);
			currentPageIndex = 0;
			ClearPages();
			
			return 0f;
		}

		/// <summary>
		/// Only a reset Show closes the help overlay; otherwise the overlay is left as it was.
		/// </summary>
		public override float Show(bool reset, bool refresh, IEnumerable<IGuiScreen> subscreens = null)
		{
			base.Show(reset, refresh, subscreens);
			gameObject.SetActive(true);
			if (reset)
			{
				helpOverlay.Hide(false);
			}

			return 0f;
		}

		public override bool IsOverlay()
		{
			return false;
		}

		public override string GetScreenNameKey()
		{
			return "screen.book";
		}

		/// <summary>
		/// Read mode offers only EndReading, while Replay and Browse offer Logout and Exit.
		/// </summary>
		public override GuiMenu.MenuOption[] GetMenuOptions()
		{
			if (GetDisplayMode() == DisplayMode.Read)
			{
				return new[]
				{
					GuiMenu.MenuOption.EndReading
				};
			}
			else
			{
				return new[]
				{
					GuiMenu.MenuOption.Logout,
					GuiMenu.MenuOption.Exit
				};
			}
		}

		public override Selectable GetFirstSelectable()
		{
			return null;
		}

		public override void SetNextNavigation(Selectable sel)
		{
			// doesnt matter
		}

		/// <summary>
		/// Diagnostic dump: page loader data under a PageLoader prefix, then the start arguments,
		/// then the loaded book and the word range of the shown page.
		/// </summary>
		public override void CollectCustomData(DataCollector data)
		{
			base.CollectCustomData(data);

			var args = GetStartArgs();			
			if (args != null)
			{
				var pl = GetPageLoader();
				if(pl != null)
				{
					using(data.Prefix("PageLoader"))
					{
						pl.CollectCustomData(data);
					}
				}
			}

			data["ActiveBookLayout"] = ActiveBookLayout?.data?.Count;

			if (args != null && !args.Equals(null))
			{
				data["PlannedReadingId"] = args.PlannedReadingId;
				// Args book details are written only when they are not the loaded bookInfo, so a
				// requested book that differs from the loaded one shows up under the Args prefix.
				if (args.BookInfo != null && args.BookInfo != bookInfo)
				{
					using(data.Prefix("Args"))
					{
						data["BookId"] = args.BookInfo.Id;
						data["BookTitle"] = args.BookInfo.Metadata.Title;
						data["Language"] = args.BookInfo.Metadata.Language;
						if (args.BookInfo.BookBundles != null)
						{
							data["BookBundles"] = string.Join(",", args.BookInfo.BookBundles.Select(bb => bb.Name));
						}
					}
				}

				data["DisplayMode"] = args.DisplayMode.ToString();
				if (args.BookLayout != null)
				{
					data["BookFont"] = args.BookLayout.Font;
					data["BookVersion"] = args.BookLayout.BookVersion;
					data["Resolution"] = string.Join(",", args.BookLayout.Resoultion.Select(value => value.ToString()));
					data["LayoutVersion"] = args.BookLayout.LayoutVersion;
				}

				if (args.ReadingSettings != null)
				{
					data["AllowedHelp"] = args.ReadingSettings.AllowedHelp == null ? null : string.Join(",", args.ReadingSettings.AllowedHelp.Select(rht => rht.ToString()));
					data["StartRule"] = args.ReadingSettings.StartRule;
					data["StartValue"] = args.ReadingSettings.StartValue;
					data["EndRule"] = args.ReadingSettings.EndRule;
					data["EndValue"] = args.ReadingSettings.EndValue;
				}

				data["StartPage"] = args.StartPage;
				data["Watermark"] = args.Watermark;
			}

			// Written without a prefix, so these keys describe the book actually loaded by
			// LoadBook.
			if (bookInfo != null)
			{
				data["BookId"] = bookInfo.Id;
				data["BookTitle"] = bookInfo.Metadata.Title;
				data["Language"] = bookInfo.Metadata.Language;
				if (bookInfo.BookBundles != null)
				{
					data["BookBundles"] = string.Join(",", bookInfo.BookBundles.Select(bb => bb.Name));
				}

				// Last but not least...
				data["PageIndex"] = currentPageIndex;
				if(currentPage != null)
				{
					// More information about the actual page displayed
					data["FirstIndex"] = currentPage.FirstIndex;
					data["FirstTokenIndex"] = currentPage.FirstTokenIndex;
					data["LastIndex"] = currentPage.LastIndex;
					data["LastTokenIndex"] = currentPage.LastTokenIndex;
				}
			}
			
			data["EndBookSource"] = EndBookSource;
		}

		/// <summary>
		/// Jobs are added only when neither a layout nor a book was supplied. GetBookContent asks
		/// the server and stores the result in the carry under "book", then LoadBookDataAsync reads
		/// it back and calls Load on a worker thread. loadBeforeShow is always true.
		/// </summary>
		public void AddAsyncJobs(LoadingTask loadAsync, out bool loadBeforeShow)
		{
			var args = GetStartArgs();

			if (args.BookLayout == null && args.Book == null)
			{
				loadAsync.AddJob("GetBookContent", t => t.Server.GetBook(
					args.BookInfo,
					(Books.Book r, HttpStatusCode s) => t.MarkJobSuccess("book", r),
					(RequestError e, HttpStatusCode s) => t.MarkJobFailed()));

				loadAsync.AddJob("LoadBookDataAsync", (LoadingTask t) =>
					Runner.GetMono().RunInThread(() => LoadBookData(t), ExceptionLogger.LogException));
			}

			loadBeforeShow = true;
		}

		/// <summary>
		/// Runs off the main thread. A missing "book" entry, as after a failed download, marks the
		/// job failed instead of loading anything.
		/// </summary>
		private void LoadBookData(LoadingTask task)
		{
			UnityDebug.LogMethod(task);

			var book = task.GetCarry().GetValue<Books.Book>("book");
			if (book != null)
			{
				book.Load();

				task.MarkJobSuccess();
			}
			else
			{
				task.MarkJobFailed();
			}
		}

		/// <summary>
		/// The downloaded book serves both as content and as image resolver. Initialize then runs
		/// again with Book set, so this time it passes its early return.
		/// </summary>
		public void ProcessResult(LoadingCarry carry)
		{
			var book = carry.GetValue<Books.Book>("book");
			var args = GetStartArgs();
			args.Book = book;
			args.ImageResolver = book;
			Initialize(args);
		}

		public void Initialize(BookStartArgs args)
		{
			// Cleared first so a fresh session reports no end cause until EndBook records one.
			EndBookSource = null;
			startArgs = args;
            // With nothing to show yet, the call stops here; AddAsyncJobs fetches the book and
            // ProcessResult calls back into this method.
            if(args.Book == null && args.BookLayout == null)
            {
                return;
            }
            // The font feeds the page loader cache key through GetHashCode, so it must be non-null
            // before LoadBook and GetPageLoader build that key.
            if (startArgs.ReadingSettings.Font == null)
            {
                Debug.Log("Ensuring Font");
                startArgs.ReadingSettings.Font = "Quicksand";
            }
            // LoadBook sets up the cached loader's tokens and layout before anything below asks
            // that loader for pages.
            LoadBook(args.BookInfo, args.BookLayout, args.Book, args.ImageResolver);
			SetDisplayMode(args.DisplayMode);

			watermark.SetTextSafe(args.Watermark);
			watermark.gameObject.SetActive(!string.IsNullOrEmpty(args.Watermark));

			// Activate help buttons if book allows help
			var interactiveHelpOptions = args.ReadingSettings.AllowedHelp?.Select(ReadingHelpFactory.Create).Where(h => h != null);
			// Help is interactive in every mode except Replay.
			SetAllowedReadingHelp(interactiveHelpOptions, args.DisplayMode != DisplayMode.Replay);
			DismissHelpSelector();

			// Pass the helpers to the loader as overridden words need to account for what would be highlighted
			List<IWordHighlighter> helpers = helpOverlay.allHelpOptions.Where(rh => rh is IWordHighlighter).Select(rh => rh as IWordHighlighter).ToList();
			var pl = GetPageLoader();
			pl.wordHighlighters = helpers;
			var startPage = pl.GetPage(args.StartPage);
			// A start page the loader cannot supply is reported through DRASATORRaygun and
			// replaced by the last page index; a requested 40 in a book whose last index is 31
			// starts at 31.
			if(startPage == null)
			{
				var lastPage = pl.GetLastPageIndex();
				DRASATORRaygun.SendRaygun($"Unable to load the wanted page {args.StartPage}, last page {lastPage}");
                args.StartPage = lastPage;
			}

			// The countdown runs only in Read mode with a Minutes end rule. EndValue times 60 is
			// passed to the alarm, so 15 gives 900.
			if(args.DisplayMode == DisplayMode.Read)
			{
				if (args.ReadingSettings.EndRule == ReadingSettings.TerminationRule.Minutes)
				{
					alarm.SetTime(args.ReadingSettings.EndValue.Value * 60);
					alarm.StartTimer();
					alarm.gameObject.SetActive(true);
				}
				else
				{
					alarm.gameObject.SetActive(false);
				}
			}
			else
			{
				alarm.gameObject.SetActive(false);
			}
			
			// SetPage shows the first page; OnBeginBook is raised only in Read mode, after that
			// page is set.
			SetPage(args.StartPage);
			if (args.DisplayMode == DisplayMode.Read)
			{
				gameObject.SetActive(true);
				EventManager.TriggerEvent(EventManager.Event.OnBeginBook, this, this);
			}
		}

		/// <summary>
		/// Read shows the page buttons and sets the help audio volume to 1. Replay hides the page
		/// buttons, and Browse adds the dismiss button and the screen's own background. Replay and
		/// Browse leave the help audio volume as it is.
		/// </summary>
		public void SetDisplayMode(DisplayMode newMode)
		{
			displayMode = newMode;
			switch (newMode)
			{
				case DisplayMode.Read:
					buttonNextPage.gameObject.SetActive(true);
					buttonPrevPage.gameObject.SetActive(true);
					helpOverlay.AudioSource.Volume = 1;
					dismissButton.gameObject.SetActive(false);
					ownBackground.gameObject.SetActive(false);
					break;
				case DisplayMode.Replay:
					buttonNextPage.gameObject.SetActive(false);
					buttonPrevPage.gameObject.SetActive(false);
					dismissButton.gameObject.SetActive(false);
					ownBackground.gameObject.SetActive(false);
					break;
				case DisplayMode.Browse:
					buttonNextPage.gameObject.SetActive(true);
					buttonPrevPage.gameObject.SetActive(true);
					dismissButton.gameObject.SetActive(true);
					ownBackground.gameObject.SetActive(true);
					break;
			}
		}

        /// <summary>
        /// Walks forward from pageIndex past pages without words. Returns the smallest non-negative
        /// word index on the first page that has words, or -1 with a warning once the loader has no
        /// more pages.
        /// </summary>
        private int GetFirstWordIndexFromPage(int pageIndex)
        {
            int index = pageIndex;
            PageLoader pl = GetPageLoader();

            Page page;
            do
            {
                // Because of hte way the layoyut server works we may get empry pages based on the TOC. those pages are sent twice!
                //   once as "title page" and once as "section page" with empty contents and then again with actual contents
                // Because previous pages wont fill though. The recieved page number may refer to an empty page
                page = pl.GetPage(index++);
            }
            while (page != null && page.GetWords().IsEmpty());

            if (page != null)
            {
                return page.GetWords().Where(w => w.GetIndex() >= 0).Min(w => w.GetIndex());
            }
            else
            {
                Debug.LogWarningFormat("Unable to find a word index after page {0}", pageIndex);
                return -1;
            }
        }

		/// <summary>
		/// Pages are cleared in every cached loader, not only the current one.
		/// </summary>
		public void ClearPages()
		{
			foreach (PageLoader pl in pageLoaders.Values)
			{
				pl.ClearPages();
			}
        }

        /// <summary>
        /// Go to the previous page, if exists.
		/// Wont go to the previous page if the user is editing the page number
        /// </summary>
        public void PreviousPage()
		{
			// Page turns are ignored while the headbox is showing; a missing headbox never blocks
			// them.
			if (Headbox == null || !Headbox.IsShowing())
				SetPage(GetPage() - 1);
		}

		/// <summary>
		/// Go to the next page, if exists
		/// Wont go to the next page if the user is editing the page number
		/// </summary>
		public void NextPage()
		{
			// Moving past the last page to show is handled inside SetPage, which ends the book in
			// Read mode.
			if(Headbox == null || !Headbox.IsShowing())
				SetPage(GetPage() + 1);
		}

		/// <summary>
		/// Set the current displayed page to the supplied page, if exists
		/// </summary>
		/// <param name="i"></param>
		public void SetPage(int i)
		{
			// Without start args or layout measures there is nothing to page through, so the call
			// is dropped before any event is raised.
			if (GetPageLoader()?.GetLayoutMeasures() == null)
			{
				return;
			}

			// OnPrePageChange fires before the limit checks, so listeners also see it when the
			// turn ends the book instead of changing the page.
			EventManager.TriggerEvent(EventManager.Event.OnPrePageChange, this, i);

			// A timed session that has run out ends on any page change, backwards included.
			if (IsTimedAndRunOut())
			{
				EndBook(SessionTermination.Time);
			}
			else if (IsLastPageToShow(currentPageIndex) && i > currentPageIndex)
			{
				// Moving forward from the last page to show ends the book only in Read mode; in
				// other modes the index stays where it is.
				if (GetDisplayMode() == DisplayMode.Read)
				{
					var terminationCause = GetTerminationCause(currentPageIndex);
					EndBook(terminationCause);
				}
			}
			else
			{
				// The index is set before the loader is asked. If the page cannot be loaded, the
				// index and label still change while the previous page stays visible.
				currentPageIndex = i;

				UpdatePageChangers(currentPageIndex);

				if (GetPageLoader().GetPage(currentPageIndex) != null)
				{
					// The old page is hidden before the new one is shown, so only one page is
					// visible at a time.
					if (currentPage != null) currentPage.Hide();
					currentPage = GetPageLoader().GetPage(currentPageIndex);
					currentPage.Show();
				}
				else
				{
					Debug.LogError("Can't load page " + i);
				}

				// The label is one-based, so index 0 shows "1".
				pageNumber.text = (currentPageIndex + 1) + "";

				EventManager.TriggerEvent(EventManager.Event.OnPageChanged, currentPage, null);
			}
		}

		/// <summary>
		/// Replay leaves the buttons untouched. The previous button is shown only past index 0, and
		/// the next button is always shown, flagged as last when the page is the last to show. The
		/// second Show argument is true only in Read.
		/// </summary>
		private void UpdatePageChangers(int pageIndex)
		{
			if (displayMode == DisplayMode.Read || displayMode == DisplayMode.Browse)
			{
				bool showButtons = displayMode == DisplayMode.Read;

				buttonPrevPage.SetLast(false);
				buttonPrevPage.Show(pageIndex > 0, showButtons);

				buttonNextPage.SetLast(IsLastPageToShow(pageIndex));
				buttonNextPage.Show(true, showButtons);
			}
		}

		/// <summary>
		/// Sets an absolute uniform scale, so repeated calls do not compound; UndoScale restores a
		/// scale of 1.
		/// </summary>
		public void Scale(float relativeAmount)
		{
			scaleContainer.transform.localScale = Vector3.one * relativeAmount;
		}

		public void UndoScale()
		{
			scaleContainer.transform.localScale = Vector3.one;
		}

		/// <summary>
		/// Only the first call after an undo saves the original position, so consecutive calls can
		/// still be undone to where the container started. A container that really sits at the
		/// origin counts as unsaved.
		/// </summary>
		public void Position(Vector2 screen)
		{
			if (prevPosition == Vector3.zero) prevPosition = scaleContainer.transform.position;
			scaleContainer.transform.position = screen;
		}

		public void UndoPosition()
		{
			if (prevPosition != Vector3.zero)
			{
				scaleContainer.transform.position = prevPosition;
				prevPosition = Vector3.zero;
			}
		}

		/// <summary>
		/// Records the cause for diagnostics, stops the countdown and raises OnSessionEndOfBook
		/// with the cause as payload.
		/// </summary>
		private void EndBook(SessionTermination source)
		{
			EndBookSource = source;
			UnityDebug.LogMethod(source);
			alarm.StopTimer();
			EventManager.TriggerEvent(EventManager.Event.OnSessionEndOfBook, this, source);
		}

		/// <summary>
		/// Acts only in Read mode. A Minutes rule, or a Words rule before the last page to show,
		/// raises OnSessionTerminated. Any other case, including a Page rule, ends the book with
		/// SessionTermination.Manually.
		/// </summary>
		private void EndBookManually()
		{
			if (GetDisplayMode() != DisplayMode.Read)
			{
				return;
			}

			alarm.StopTimer();
			if (GetStartArgs().ReadingSettings.EndRule == ReadingSettings.TerminationRule.Minutes || (GetStartArgs().ReadingSettings.EndRule == ReadingSettings.TerminationRule.Words && !IsLastPageToShow(GetPage())))
			{
				EventManager.TriggerEvent(EventManager.Event.OnSessionTerminated);
			}
			else
				EndBook(SessionTermination.Manually);
		}

		public Vector2 GetResolution()
		{
			return scaleContainer.sizeDelta;
		}

		private DisplayMode GetDisplayMode()
		{
			return displayMode;
		}

		public bool IsLastPage(int pageIndex)
		{
			return GetPageLoader().IsLastPage(pageIndex);
		}

		public BookInfo GetCurrentBookInfo()
		{
			return bookInfo;
		}

		/// <summary>
		/// A layout supplied in the start args wins. Otherwise the loader's measures are returned,
		/// which LoadBook creates for books fetched without a layout.
		/// </summary>
		public BookLayout GetLayoutMeasures()
		{
			BookStartArgs args = GetStartArgs();
			if (!args.Equals(null))
			{
				if (args.BookLayout != null)
				{
					return args.BookLayout;
				}
			}

			return GetPageLoader().GetLayoutMeasures();
		}

		public int GetPage()
		{
			return currentPageIndex;
		}

		/// <summary>
		/// While the help overlay is open, only its centre word is a candidate, and during its
		/// animation no word is. Otherwise the nearest word on the current page by GUI distance is
		/// returned, or float.MaxValue and null for a page without words.
		/// </summary>
		public Word GetClosestWord(Vector2 screenPos, out float distance)
		{
            if (IsHelpSelectorShowing())
            {
                if (helpOverlay.IsAnimating())
                {
                    distance = float.MaxValue;
                    return null;
                }
                Word openWord = helpOverlay.GetCenterWord();
				distance = openWord.GetGUIPosition().Distance(screenPos);
				return openWord;
            }

            if (currentPage.GetWords().Count() == 0)
            {
                distance = float.MaxValue;
                return null;
            }
            else
            {
                Word best = currentPage.GetWords().MinBy(w => w.GetGUIPosition().Distance(screenPos));
                distance = best.GetGUIPosition().Distance(screenPos);
                return best;
            }
		}

		public Rect GetScaledPos()
		{
			return scaleContainer.GetGUIPosition();
		}

		public Word GetWord(int index)
		{
			return GetPageLoader().GetWord(index);
		}

		/// <summary>
		/// First and last word index of the shown page, or null before any page has been shown.
		/// </summary>
		public Tuple<int, int> GetVisibleWordIndices()
		{
			if (currentPage != null)
			{
				return new Tuple<int, int>(currentPage.FirstIndex, currentPage.LastIndex);
			}

			return null;
		}

		public BookStartArgs GetStartArgs()
		{
			return startArgs;
		}

		/// <summary>
		/// Asking for a help type that is not allowed widens the overlay to every help type the
		/// factory can create, rather than refusing the request.
		/// </summary>
		public void SecureHelpMode(ReadingHelpType helpType)
		{
			if (helpType == ReadingHelpType.None)
			{
				return;
			}

			if (!helpOverlay.GetAllowedReadingHelp().Any(h => h.GetHelpType() == helpType))
			{
				// Reading Help mode not allowed, but present as an option- most likely a Reformatting task
				SetAllowedReadingHelp(null, displayMode != DisplayMode.Replay);
			}
		}

		/// <summary>
		/// Ignores requests without a non-negative word index or with help type None. The overlay
		/// opens only when the type is allowed and the word exists and contains a letter. A stored
		/// centre measurement for that word and type in the word's page layout is passed along;
		/// otherwise the overlay is shown without one.
		/// </summary>
		public void ShowHelpSelector(HelpSelectedEventValue selectedHelp)
		{
			if (selectedHelp == null ||
				!selectedHelp.WordIndex.HasValue ||
				selectedHelp.WordIndex.Value < 0 ||
				selectedHelp.HelpMode == ReadingHelpType.None)
			{
				return;
			}

			bool allowed = true;
			var allowedReadingHelps = helpOverlay.GetAllowedReadingHelp();
			if (allowedReadingHelps == null || allowedReadingHelps.Count() == 0 ||
				!allowedReadingHelps.Any(h => h.GetHelpType() == selectedHelp.HelpMode))
			{
				allowed = false;
				Debug.LogWarningFormat("Help denied in reading.");
			}

			var selectedWord = GetWord(selectedHelp.WordIndex.Value);
			if (allowed && selectedWord != null && selectedWord.GetText().Any(char.IsLetter))
			{
				var layout = GetLayoutMeasures();
				var page = layout.GetPageLayout(layout.GetPage(selectedHelp.WordIndex.Value));
				var measurement = page.CenterWords.TryGetWithDefault(new PageLayout.WordHelpPair(selectedHelp.WordIndex.Value, selectedHelp.HelpMode), null);
				// Replay opens the overlay without animation.
				bool animate = GetDisplayMode() != DisplayMode.Replay;
				if (measurement == null)
				{
					helpOverlay.Show(selectedWord, selectedHelp.HelpMode, animate);
				}
				else
				{
					helpOverlay.Show(selectedWord, selectedHelp.HelpMode, measurement.WordRaw, animate);
				}
			}
		}

		/// <summary>
		/// Picks the allowed help type with the lowest enum value, or SignLanguage when the word
		/// carries a highlight. It raises OnSelectHelp instead of opening the overlay directly, and
		/// the Awake subscription routes that event to the other overload. An empty help list or an
		/// empty word ends the call early.
		/// </summary>
		private void ShowHelpSelector(int wordIndex)
		{
			if(wordIndex < 0)
			{
				return;
			}

			var allowedReadingHelps = helpOverlay.GetAllowedReadingHelp();
			if (allowedReadingHelps.Count() == 0)
			{
				return;
			}

			var helpMode = allowedReadingHelps.Min(rh => rh.GetHelpType());

			var selectedWord = GetWord(wordIndex);
			if (selectedWord.GetText().Length == 0)
			{
				return;
			}

			if (selectedWord.HighLight != null)
			{
				helpMode = ReadingHelpType.SignLanguage;
			}

			EventManager.TriggerEvent(EventManager.Event.OnSelectHelp, this, new HelpSelectedEventValue(wordIndex, helpMode));
		}

		public void DismissHelpSelector()
		{
			helpOverlay.Hide(false);
		}

		public bool IsHelpSelectorShowing()
		{
			return helpOverlay.IsShowing();
		}

		public Word GetHelpWord()
		{
			if(IsHelpSelectorShowing())
			{
				return helpOverlay.GetCenterWord();
			}

			return null;
		}

		private void SetAllowedReadingHelp(IEnumerable<ReadingHelp> helpIds, bool isInteractive)
		{
			if (helpIds == null)
			{
				helpOverlay.SetAllowedReadingHelp(ReadingHelpFactory.CreateAll(), isInteractive);
			}
			else
			{
				helpOverlay.SetAllowedReadingHelp(helpIds, isInteractive);
			}
		}

		/// <summary>
		/// Has no effect while the overlay is hidden, and a null array clears all colouring.
		/// </summary>
		public void ColorHelpCharacters(int[] characterIndices)
		{
			if (helpOverlay.IsShowing())
			{
				if (characterIndices == null)
					helpOverlay.ClearColoring();
				else
					helpOverlay.ColorOnlyCharacters(characterIndices);
			}
		}

		/// <summary>
		/// When the current page layout has no centre measurement for this word and help type, one
		/// is built from the overlay's centre word and final position and stored. The other
		/// ShowHelpSelector overload then finds it next time. The payload must be a
		/// HelpSelectedEventValue carrying a word index.
		/// </summary>
		private void OnHelpSelected(MonoBehaviour source, object payload)
		{
			HelpSelectedEventValue selectedHelp = payload as HelpSelectedEventValue;
			int wordIndex = selectedHelp.WordIndex.Value;
			ReadingHelpType helpMode = selectedHelp.HelpMode;

			var page = GetLayoutMeasures().GetPageLayout(currentPageIndex);
			var key = new PageLayout.WordHelpPair(wordIndex, helpMode);
			if (!page.CenterWords.ContainsKey(key))
			{
				// If a word does not have measurements, then its probably in the middle of another word (hyphen).  So we're going to override
				var word = GetWord(wordIndex);

				var visibleWord = helpOverlay.GetCenterWord();
				var wordMeasure = new WordMeasure(word.GetText(), visibleWord.Label.GetVisibleText(),
					wordIndex, word.GetTokenIndex(), word.FontSize, word.IsBold, word.IsItalic,
					helpOverlay.GetFinalWordPosition().ToJsonRect(),
					visibleWord.Label.GetCharacterWidths(visibleWord.Label.GetVisibleText()));
				page.CenterWords.Add(key, wordMeasure);
			}
		}

		/// <summary>
		/// The layout's font overrides the reading settings font. Without a layout the settings
		/// font is used, which matches what GetPageLoader() rebuilds later, so both reach the same
		/// cached loader.
		/// </summary>
		private void LoadBook(BookInfo info, BookLayout layout, Books.Book book, IImageResolver imageResolver)
		{
			bookInfo = info;
			string font = GetStartArgs().ReadingSettings.Font;

			if (layout != null)
			{
				font = layout.Font;
            }
			PageLoader pageLoader = GetPageLoader(info, layout, font);
			helpOverlay.Hide(true);

			ITokenLoader tokenLoader;
			// A downloaded book is tokenised lazily and, when the loader has no measures yet, gets
			// new ones stamped with its id and file version and exposed as ActiveBookLayout. A
			// layout alone supplies both the tokens and the page layouts.
			if (book != null)
			{
				tokenLoader = new LazyTokenLoader(book);
				if(pageLoader.GetLayoutMeasures() == null)
				{
					var layoutMeasures = pageLoader.CreateLayoutMeasures();
					layoutMeasures.BookId = book.BookId;
					layoutMeasures.BookVersion = book.Info.FileVersion;
					ActiveBookLayout = layoutMeasures;
				}
			}
			else
			{
				tokenLoader = new LayoutTokenLoader(layout);
				pageLoader.AddPageLayouts(layout);
			}

			pageLoader.SetTokens(tokenLoader, imageResolver, info.Metadata.Language);
			pageLoader.Font = font;

			// The container size follows the layout's resolution, or the current screen size when
			// there is no layout.
			if (layout != null)
			{
				scaleContainer.sizeDelta = new Vector2(layout.Resoultion[0], layout.Resoultion[1]);
			}
			else
			{
				Debug.LogFormat("Setting Size Delta {0}, {1}", UnityEngine.Screen.width, UnityEngine.Screen.height);
				scaleContainer.sizeDelta = new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height);
			}
		}

		/// <summary>
		/// Rebuilds the cache key from the stored start args; returns null with a log when
		/// Initialize has not stored any.
		/// </summary>
		private PageLoader GetPageLoader()
		{
			var args = GetStartArgs();
			if (args != null && !args.Equals(null))
			{
				return GetPageLoader(args.BookInfo, args.BookLayout, args.ReadingSettings.Font);
			}
			else
			{
				Debug.Log("No start args = no page loader!");
			}
			return null;
		}

		/// <summary>
		/// Without a layout, the screen size cast to short and Configuration.LAYOUT_VERSION go into
		/// the key, so a screen size change between calls leads to a new loader.
		/// </summary>
		private PageLoader GetPageLoader(BookInfo info, BookLayout layout, string font)
		{
			if (layout != null)
			{
				return GetPageLoader(layout.LayoutVersion, layout.BookId, layout.BookVersion, layout.Resoultion, layout.Font);
			}

			var resolution = new[] { (short)UnityEngine.Screen.width, (short)UnityEngine.Screen.height };
			return GetPageLoader(Configuration.LAYOUT_VERSION, info.Id, info.FileVersion, resolution, font);
		}

		/// <summary>
		/// The key holds the layout version, book id, book version and font hash, then each
		/// resolution value, for example {version, id, fileVersion, fontHash, 1920, 1080}. A
		/// missing key creates a loader, parents it to this screen and gives it the page
		/// container's GUI rectangle. A cached loader whose Unity object was destroyed compares
		/// equal to null and is only logged.
		/// </summary>
		private PageLoader GetPageLoader(long layoutVersion, long bookId, long bookVersion, short[] resolution, string font)
		{
			long[] key = new long[] { layoutVersion, bookId, bookVersion, font.GetHashCode() }.Concat(resolution.Select(r => (long)r)).ToArray();

			if (!pageLoaders.ContainsKey(key))
			{
				var pageLoader = PageLoaderFactory.Create(pageContainer);
				pageLoader.gameObject.name = $"PageLoader{key.BuildString("-")}";
				pageLoader.transform.SetParent(transform, false);

				pageLoader.PagePosition = pageContainer.GetGUIPosition();

				pageLoaders.Add(key, pageLoader);
			}

			var rv = pageLoaders[key];
			if(rv == null)
			{
				Debug.LogFormat("Couldn't find page loader! GuiBook[{5}].GetPageLoader({0}, {1}, {2}, {3}({4})", 
					layoutVersion, bookId, bookVersion, font.GetHashCode(), font, GetInstanceID());
			}

			return rv;
		}

		/// <summary>
		/// Marks both page buttons as last when the countdown finishes; the book itself ends on the
		/// next SetPage.
		/// </summary>
		private void OnAlarmEnded()
		{
			buttonPrevPage.SetLast(true);
			buttonNextPage.SetLast(true);
		}

		/// <summary>
		/// True only for a page with words whose first-to-last index range contains the index.
		/// </summary>
		private bool WordIndexOnPage(Page page, int index)
		{
			return page.GetWords().Count() > 0 && page.FirstIndex <= index && page.LastIndex >= index;
		}

		/// <summary>
		/// Checks run in a fixed order: book limits, then time, then end of book. A page that both
		/// reaches the word limit and is the last page therefore reports BookLimit. When no check
		/// matches, the enum's default value is returned.
		/// </summary>
		private SessionTermination GetTerminationCause(int page)
		{
			PageLoader pl = GetPageLoader();
			if (IsPastWordLimit(pl, page) || IsPastPageLimit(page))
			{
				return SessionTermination.BookLimit;
			}
			else if (IsTimedAndRunOut())
			{
				return SessionTermination.Time;
			}
			else if (IsLastPage(page))
			{
				return SessionTermination.EndOfBook;
			}
			return default(SessionTermination);
		}

		/// <summary>
		/// Any one of four conditions makes a page the last to show: no following page, word limit
		/// reached, time run out, or page limit reached.
		/// </summary>
		private bool IsLastPageToShow(int pageIndex)
		{
			PageLoader pl = GetPageLoader();
			// Annoying I know, but if theres no page after the current page - we dont even need to care bout word limits or timed limits
			return pl.IsLastPage(pageIndex) ||
					IsPastWordLimit(pl, pageIndex) ||
					IsTimedAndRunOut() ||
					IsPastPageLimit(pageIndex);
		}

		private bool IsTimedAndRunOut()
		{
			return GetStartArgs().ReadingSettings.EndRule == ReadingSettings.TerminationRule.Minutes && alarm.HasEnded();
		}

		/// <summary>
		/// With EndValue 5, index 5 is the last page to show, so moving forward from it ends the
		/// book while lower indices stay readable.
		/// </summary>
		private bool IsPastPageLimit(int pageIndex)
		{
			return GetStartArgs().ReadingSettings.EndRule == ReadingSettings.TerminationRule.Page
				&& pageIndex >= GetStartArgs().ReadingSettings.EndValue.Value;
		}

		/// <summary>
		/// Reached when the largest word index on the page meets the target; a page the loader does
		/// not have never counts as reaching it.
		/// </summary>
		private bool IsPastWordLimit(PageLoader pl, int pageIndex)
		{
			return GetStartArgs().ReadingSettings.EndRule == ReadingSettings.TerminationRule.Words && pl.HasPage(pageIndex)
					&& pl.GetPage(pageIndex).GetWords().Max(w => w.GetIndex(), -1) >= GetTargetWordIndex(pl);
		}

		/// <summary>
		/// The target is inclusive. If the start page's first word index is 120 and EndValue is 50,
		/// words 120 through 169 are read and the target is 169.
		/// </summary>
		private int GetTargetWordIndex(PageLoader loader)
		{
			int wordsSeen = GetWordIndexThroughPage(loader, GetStartArgs().StartPage);
			int wordsToRead = GetStartArgs().ReadingSettings.EndValue.Value;
			int targetWordIndexInclusive = wordsSeen + wordsToRead - 1;
			return targetWordIndexInclusive;
		}

		/// <summary>
		/// Gives the word index where counting starts for the start page. A start page with words
		/// gives its smallest word index. An empty start page walks back to the previous page with
		/// words and gives its largest index plus one, so an empty page 3 after a page 2 holding
		/// words 40 to 79 gives 80. With no earlier words the result is 0.
		/// </summary>
		private int GetWordIndexThroughPage(PageLoader loader, int pageIndex)
		{
			int searchForPageIndex = pageIndex;
			Page page = null;
			while (searchForPageIndex >= 0 && (page = loader.GetPage(searchForPageIndex)).GetWords().IsEmpty())
			{
				// Because of hte way the layoyut server works we may get empry pages based on the TOC. those pages are sent twice!
				//   once as "title page" and once as "section page" with empty contents and then again with actual contents
				// Because previous pages wont fill though. The recieved page number may refer to an empty page
				searchForPageIndex--;
			}

			if (searchForPageIndex < 0)
			{
				return 0;
			}
			else if (searchForPageIndex == pageIndex)
			{
				return page.GetWords().Min(w => w.GetIndex());
			}

			return page.GetWords().Max(w => w.GetIndex()+1);
		}
	}
}
