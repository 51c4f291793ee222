/*
 * Shows one reading group on four tabs: its planned readings, its members, a stats plot and its
 * reports. The screen is set up in one of two ways. Given only a group id, AddAsyncJobs loads the
 * group and its member users, and ProcessResult then passes them to Initialize. Given a group and
 * its members directly, Initialize takes them at once. Each tab change starts a fresh fetch for
 * that tab, either through a LoadingTask or a direct server call. The readings tab keeps state
 * between reloads: the users known so far, the cached book infos and the id of the reading whose
 * details row is expanded, which is reopened after each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SytaRen.Table;
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Services;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Report;
using SytaRen.Plot.Users;
using SytaRen.Screen.Transition;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.User;
using SmartLocalization;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace SytaRen.Screen
{
	public class GuiPlannedReadings : GuiScreen, IInitializable<long>, IInitializable<ReadingGroup, List<User>>, IAsyncInitialization
	{
		/// <summary>
		/// Pushes the student screen for the given user; OnUserClicked raises it from the members
		/// table.
		/// </summary>
		[ScreenTransition]
		public static SytaRen.Screen.Transition.ScreenTransition TransitionShowStudent(User student)
		{
			return SytaRen.Screen.Transition.ScreenTransition.CreatePushTransition<GuiStudent, User>(student);
		}

        [Inject] public ILoginManager Login { private get; set; }
        [Inject] public IServerAPI Server { private get; set; }
        [Inject] public System.Globalization.CultureInfo Culture { private get; set; }
        [Inject] public ReadingHelpFactory ReadingHelpFactory { private get; set; }
        [Inject] public LoadingTask.Factory TaskFactory { private get; set; }
        [Inject] public MarkdownTrigger.Factory MarkdownFactory { private get; set; }
        [Inject] public GuiReadingDetailsRow.Factory ReadingDetailsFactory { private get; set; }

        [SerializeField] private GuiTeacherHeader header = null;
        [SerializeField] private SearchField searchField = null;
        [SerializeField] private DRASATORComboButton addButton = null;
        [SerializeField] private TabController tabs = null;
        [SerializeField] private TableView readingsTable = null;
        [SerializeField] private TableView membersTable = null;
        [SerializeField] private StudentStatsPlotController plot = null;
		[SerializeField] private GuiGroupReportsList reportsList = null;

        /// <summary>
        /// Cache of every user seen, filled only through TryAddUsers, which skips any user whose Id
        /// is already present; details rows read from it.
        /// </summary>
        private HashSet<User> users = new HashSet<User>();
        private ReadingGroup group = null;
        /// <summary>
        /// The last successfully loaded readings; null until UpdateReadings first succeeds.
        /// </summary>
        private IEnumerable<PlannedReading> readings = null;
        /// <summary>
        /// Null until the first successful readings load; after that MaybeGetBooks reuses this list
        /// instead of asking the server again.
        /// </summary>
        private List<BookInfo> bookInfos = null;
        /// <summary>
        /// Id of the reading whose details row sits directly below its own row, or null when no
        /// details are open.
        /// </summary>
        private long? showingDetails = null;

        private void Awake()
        {
		}

        private void Start()
        {
            // Column 1 holds the title; columns 6 and 7 receive the duplicate and delete hover
            // buttons placed in PlaceReading, and headers 1 to 7 each get a help trigger.
            readingsTable.SetMinColumnWidth(1, 200);
            readingsTable.SetColumnWeak(0);
            readingsTable.SetColumnWeak(2);
			readingsTable.SetHeaders(LanguageManager.Instance.GetTextArray("reading.columns"));
			DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, readingsTable.GetHeader(1), "help.readings.title");
			DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, readingsTable.GetHeader(2), "help.readings.books");
			DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, readingsTable.GetHeader(3), "help.readings.start");
			DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, readingsTable.GetHeader(4), "help.readings.studenthelp");
			DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, readingsTable.GetHeader(5), "help.readings.termination");
			DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, readingsTable.GetHeader(6), "help.readings.duplicate");
			DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, readingsTable.GetHeader(7), "help.readings.delete");
			addButton.OnClick.AddListener(AddReadingClicked);

			membersTable.SetHeaders(LanguageManager.Instance.GetTextArray("teacher.students.columns"));
            membersTable.SetHeadersSortable(true);
            // Columns 4 and 5 sort by cell tag instead of by the default ordering, and the table
            // starts sorted ascending on column 0.
            membersTable.SetCustomSortingByTag(4);
            membersTable.SetCustomSortingByTag(5);
            membersTable.SortByColumn(0, true);

            tabs.SetTabText(0, LanguageManager.Instance.GetTextValue("reading.readings"));
            tabs.SetTabText(1, LanguageManager.Instance.GetTextValue("reading.members"));
            tabs.SetTabText(2, LanguageManager.Instance.GetTextValue("reading.analysis"));
			tabs.SetTabText(3, LanguageManager.Instance.GetTextValue("reading.reports"));
			tabs.onTabChanged.AddListener(OnTabChanged);

			addButton.SetTextRight(LanguageManager.Instance.GetTextValue("wizard.reading.header.create"));
			// Filters the readings table again on every change to the search text.
			searchField.onValueChanged.AddListener(s => readingsTable.SearchAndActivate(s));
        }

        private void AddReadingClicked()
        {
            // The new reading is pre-filled with the selected institution, the current user and
            // this group; the long group Id is cast to int to fit GroupId.
            var reading = new PlannedReading();
            reading.InstitutionId = this.Login.SelectedInstitution.Id;
            reading.CreatorId = Login.CurrentUser.Id;
            reading.GroupId = (int)this.group.Id;

            EventManager.TriggerEvent(EventManager.Event.OnEditReading, this, reading);
        }

        private void Update()
        {
        }

        public override float Hide(bool immediately)
        {
            gameObject.SetActive(false);
            return 0.0f;
        }

        public override float Show(bool reset, bool refresh, IEnumerable<IGuiScreen> subscreens)
        {
			// A reset returns both tables to the top and the tabs to the first one; without reset,
			// scroll and tab state are kept.
			if (reset)
			{
				readingsTable.ResetScroll();
				membersTable.ResetScroll();
				GetComponentInChildren<TabController>().Reset();
				tabs.SelectTab(0);
			}

			header.EnableBack(Controller);
            // The group stays null until one of the Initialize overloads runs, so the header is
            // only set once a group exists.
            if(group != null)
            {
                SetHeader();
            }
            
            gameObject.SetActive(true);
            return 0.0f;
        }

        private void SetHeader()
        {
            var editText = LanguageManager.Instance.GetTextValue("main.edit");
            // The lambda reads the group field when it is clicked, so it edits whichever group is
            // current at that moment, not the one present when the header was set.
            System.Action editAction = () => EventManager.TriggerEvent(global::EventManager.Event.OnEditGroup, this, group);
            header.SetTitle(group.GetTitle(), editText, editAction);
        }

        public override string GetScreenNameKey() { return "screen.reading"; }
        public override GuiMenu.MenuOption[] GetMenuOptions() { return new GuiMenu.MenuOption[] { GuiMenu.MenuOption.Logout, GuiMenu.MenuOption.Exit }; }
        public override Selectable GetFirstSelectable() { return searchField.GetInputField(); }

        public void Initialize(long readingGroupId)
        {
            //  Hack to avoid toggling between empty screen when navigating by force with switch
            group = new ReadingGroup() { Id = readingGroupId, Title = " " };
        }

        public void AddAsyncJobs(LoadingTask loadAsync, out bool loadBeforeShow)
        {
            // The group request is skipped when the carry already holds "group". Otherwise it asks
            // for the id stored by Initialize(long) and keeps the first result. The users job then
            // reads that group's Members from the carry, so it depends on the first job's output,
            // and a failure there marks the whole task failed.
            loadAsync
                .AddConditionalJob("GetReadingGroups",
                    t => !t.GetCarry().ContainsKey("group"),
                    t => Server.GetReadingGroups(new[] { group.Id }, (r, s) => t.MarkJobComplete("group", r.First(), s)))
                .AddJob("GetUsers",
                    t => Server.GetUsers(t.GetCarry().GetValue<ReadingGroup>("group").Members,
                        false, null,
                        (r, s) => t.MarkJobSuccess("users", r),
                        (e, s) => t.MarkJobFailed())
                );

            // The out flag is reported as false for this loading.
            loadBeforeShow = false;
        }

        public void ProcessResult(LoadingCarry carry)
        {
            // Reads the "group" and "users" entries stored by the jobs added in AddAsyncJobs.
            Initialize(carry.GetValue<ReadingGroup>("group"), carry.GetValue<List<User>>("users"));
        }

        public void Initialize(ReadingGroup group, List<User> members)
        {
            // Replaces any placeholder group, merges the members into the user cache and then
            // loads whichever tab is currently selected, so the visible tab is filled as soon as
            // the data arrives.
            this.group = group;
            SetHeader();
            TryAddUsers(members);
            OnTabChanged(tabs.GetSelectedTab());
        }

        public ReadingGroup GetGroup() { return group; }
        public IEnumerable<PlannedReading> GetPlannedReadings() { return readings; }
        public IEnumerable<BookInfo> GetBookInfos() { return bookInfos; }

        // Only get users if we don't already have them
        private void TryAddUsers(IEnumerable<User> moreUsers)
        {
            // Example: with cached ids {1, 2} and incoming ids {2, 3}, only the user with id 3 is
            // added.
            users.AddRange(moreUsers.Where(u => !users.Any(uu => uu.Id == u.Id)));
        }

        private void OnTabChanged(int index)
        {
            // Indices outside 0 to 3 load nothing.
            switch (index)
            {
                case 0: FetchReadings(); break;
                case 1: FetchMembers(); break;
                case 2: FetchPlot(); break;
				case 3: FetchReports(); break;
            }
        }

        private void FetchReadings()
        {
            readingsTable.Clear();

            // The readings job counts as successful only on an OK status. MaybeGetExtraUsers and
            // MaybeGetBooks both rely on the "readings" carry entry from it, and UpdateReadings
            // receives the combined carry at the end.
            var task = TaskFactory.Create("GuiPlannedReadings.FetchReadings")
                .AddJob("GetPlannedReadings", t => t.Server.GetPlannedReadings(group.Id, (r, s) => t.MarkJobComplete("readings", r, s == HttpStatusCode.OK)))
                .AddJob("MaybeGetExtraUsers", t => MaybeGetExtraUsers(t))
                .AddJob("MaybeGetBooks", t => MaybeGetBooks(t))
                .SetOnComplete(UpdateReadings);
            EventManager.TriggerEvent(EventManager.Event.StartLoading, this, task);
        }

        private void MaybeGetExtraUsers(LoadingTask task)
        {
            // Collects every member id listed in any reading's MemberPerformed, plus the group's
            // members, then drops the ids already cached. Example: performed ids {4, 5}, members
            // {5, 6} and cached {6} give {4, 5}.
            var missingUserIds = task.GetCarry().GetValue<List<PlannedReading>>("readings")
                .SelectMany(r => r.MemberPerformed?.Keys ?? Enumerable.Empty<long>())
                .Union(group.Members)
                .Distinct()
                .Where(i => !users.Any(u => u.Id == i));

            // When no ids are missing, the job succeeds without an "extra_users" entry, which is
            // why UpdateReadings checks ContainsKey first.
            if (missingUserIds.Count() > 0)
                Server.GetUsers(missingUserIds, false, null,
                    (r, s) => task.MarkJobSuccess("extra_users", r),
                    (e, s) => task.MarkJobFailed());
            else
                task.MarkJobSuccess();
        }

        private void FetchMembers()
        {
            membersTable.Clear();
            // The members tab skips the loading task; OnUserStats fills the table when the server
            // answers, without checking the status.
            Server.GetUserStats(group.Members, group.InstitutionId, OnUserStats);
        }

        private void FetchPlot()
        {
            plot.Clear();

            // The completion callback runs whatever the success flag is and reads "users" from the
            // carry.
            var task = TaskFactory.Create("GuiPlannedReadings.FetchPlot")
               .AddJob("GetUserStats", t => t.Server.GetUserStats(group.Members, group.InstitutionId, (l, s) => t.MarkJobComplete("users", l, s)))
               .SetOnComplete((c, isSuccess) => plot.SetStudents(c.GetValue<List<UserStats>>("users")));
            EventManager.TriggerEvent(EventManager.Event.StartLoading, this, task);
        }

		private void FetchReports()
		{
			reportsList.ClearTable();
			
			// The reports and the institution's templates are requested as two jobs, the templates
			// one added as a parallel job with its own index. PopulateTable needs both carry
			// entries and runs without checking the success flag.
			var task = TaskFactory.Create("GuiPlannedReadings.FetchReports")
				.AddJob("GetReportInfosForGroup", t => t.Server.GetReportInfosForGroup(group.Id, 
					(r, s) => t.MarkJobSuccess("reports", r),
					(e, s) => t.MarkJobFailed()))
				.AddParallelJob("GetReportTemplatesForInstitution", (t, idx) => t.Server.GetReportTemplatesForInstitution(group.InstitutionId, 
					(r, s) => t.MarkJobSuccess("templates", r, idx),
					(e, s) => t.MarkJobFailed(idx)))
				.SetOnComplete((c, s) => reportsList.PopulateTable(group,
					c.GetValue<List<ReportInfo>>("reports"), 
					c.GetValue<List<ReportTemplate>>("templates")));
			
			EventManager.TriggerEvent(EventManager.Event.StartLoading, this, task);
		}

        private void OnUserStats(List<UserStats> users, HttpStatusCode status)
        {
            // Rows in the members table call OnUserClicked when clicked.
            SessionUtils.PopulateUsersTable(users, Login, Server, Culture, MarkdownFactory, membersTable,
                false, false, null, OnUserClicked);
        }

        private void OnUserClicked(UserStats stats)
        {
            EventManager.TriggerEvent(EventManager.Event.InvokeTransition, null, TransitionShowStudent(stats.User));
        }

        private void MaybeGetBooks(LoadingTask task)
        {
            // Books for the group's institution are fetched once per screen. Later reloads put the
            // cached list back into the carry, so UpdateReadings can always read "books".
            if (bookInfos == null)
                Server.GetBookInfosForInstitutions(new[] { GetGroup().InstitutionId },
                    (r, s) => task.MarkJobComplete("books", r, s),
                    (e, s) => task.MarkJobFailed());
            else
                task.MarkJobSuccess("books", bookInfos);
        }

        private void ShowDetails(PlannedReading reading)
        {
            int row = readingsTable.GetRowOfTag(reading.Id);
            // Clicking a reading whose details are already open collapses them instead.
            if (reading.Id == showingDetails)
            {
                RemoveDetails();
                return;
            }

            RemoveDetails();

            // The row is looked up again because removing an open details row above this reading
            // shifts it up by one. Example: details open at row 2 under row 1, then clicking the
            // reading at row 4 finds it at row 3.
            row = readingsTable.GetRowOfTag(reading.Id);
            showingDetails = reading.Id;

            readingsTable.InsertEmptyRow(row + 1);
            var details = ReadingDetailsFactory.Create(reading, users);
            // Clicking the details panel itself closes it.
            details.onClick.AddListener(RemoveDetails);
            readingsTable.AddInCell(row + 1, 1, 1, -1, details.gameObject);

            // Scrolling waits one frame, so it runs after the row inserted above has been added to
            // the table.
            this.StartNextFrame(() => readingsTable.ScrollToRow(row + 1, DRASATORConstants.TIME_ANIMATE_SCROLL_TABLE));
        }

        private void RemoveDetails()
        {
            if (showingDetails != null)
            {
                // A details row always sits directly after the row tagged with its reading's id.
                int detailsRow = readingsTable.GetRowOfTag(showingDetails) + 1;
                readingsTable.DeleteRow(detailsRow);
                showingDetails = null;
            }
        }

        private void UpdateReadings(LoadingCarry carry, bool isSuccess)
        {
            // Rows and hover listeners are cleared before the rebuild. On failure the table stays
            // empty and the cached readings and books keep their previous values.
            readingsTable.Clear();
            readingsTable.OnTableHover.RemoveAllListeners();

            if (isSuccess)
            {
                readings = carry.GetValue<List<PlannedReading>>("readings");
                if (carry.ContainsKey("extra_users"))
                    TryAddUsers(carry.GetValue<List<User>>("extra_users"));
                bookInfos = carry.GetValue<List<BookInfo>>("books");

                // The row index equals the reading's position in the loaded list.
                for (int row = 0; row < readings.Count(); row++)
                {
                    var r = readings.Skip(row).First();
                    PlaceReading(r, row);
                }

                // Chain info is passed together with each reading's id, which the table uses as
                // the row tag.
                readingsTable.PutChainsInReadingSettingsTable(readings.Select(r => new Tuple<PlannedReadingChain.ChainInfo, object>(r.Chain, r.Id)));

                if (showingDetails != null)
                {
                    if (readings.Any(r => showingDetails == r.Id))
                    {
                        // showingDetails is cleared before ShowDetails is called. If it were not,
                        // ShowDetails would see the same id and collapse the details, and
                        // RemoveDetails would try to delete a row that Clear has already removed.
                        long oldDetails = showingDetails.Value;
                        showingDetails = null;
                        ShowDetails(readings.First(r => r.Id == oldDetails));
                    }
                    else
                    {
                        showingDetails = null;
                    }
                }
            }
        }

        private void PlaceReading(PlannedReading reading, int row)
        {
            Action onClick = () => ShowDetails(reading);
            // Readings in a chain show the chain title instead of their own title.
            string title = reading.Chain == null ? reading.GetTitle() : reading.Chain.GetReadingChainTitle();

            var settings = reading.Settings;
            // The book text is built from the full readings list and the cached book infos.
            string books = settings.GetBooksTitle(readings, bookInfos);

            // The row is filled from column 1 onward and tagged with the reading's id, which
            // GetRowOfTag later uses to find it.
            readingsTable.PopulateReadingSettingsTable(row, 1, title, settings, ReadingHelpFactory, books, onClick, reading.Id);

            if (reading.Chain == null) // Disallow duplicating chain members
            {
                DRASATORUtils.PlaceHoverButtonInTable(readingsTable, row, 6, "Sprites/duplicate", () => DuplicateReading(reading));
            }

            // Deleting works the same for chains and singletons
            var tryRemove = new Action(() => EventManager.TriggerEvent(EventManager.Event.OnPromptDeleteReading, this, new Tuple<PlannedReading, Action>(reading, () => RemoveReading(reading))));
            // RemoveReading runs only if the listener handling the delete prompt invokes the
            // callback passed in the tuple.
            DRASATORUtils.PlaceHoverButtonInTable(readingsTable, row, 7, "Sprites/garbage_bin_default", tryRemove);
        }

        private void DuplicateReading(PlannedReading reading)
        {
            // The copy's Id is set to 0, and its creator, creation time and visibility are reset
            // before saving. The callback reloads the whole readings tab whatever the response
            // status.
            var newReading = reading.Copy();
            newReading.Id = 0;
            newReading.CreatorId = Login.CurrentUser.Id;
            newReading.CreationTime = DateTimeOffset.Now;
            newReading.IsHidden = false;

            Server.SavePlannedReading(newReading, (r, s) => FetchReadings());
        }

        private void RemoveReading(PlannedReading reading)
        {
            // The details row is removed first, while the reading's tagged row still exists to
            // locate it.
            if (showingDetails == reading.Id)
                RemoveDetails();
            readingsTable.DeleteRow(reading.Id);
        }
    }
}
