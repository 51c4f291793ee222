/*
 * Shows one user's planned readings and past reading sessions in two tables, with profile,
 * analysis and reports tabs beside them. Initialize sets the user and passes it to the sub-panels,
 * and FetchData expects that user to be set. Opening the sessions tab, or refreshing while it is
 * selected, runs FetchData, which loads settings, sessions, books and planned readings as one
 * loading task. DataLoaded then rebuilds both tables, links chain lines across them, starts
 * polling for sessions still being processed, and passes the sessions to the other tabs. The
 * shared state is the sessions list, the id of the session whose details row is open, and the
 * pending poll request, which Hide and each reload abort. The settings wizard flow runs from
 * OnUserSettingsClicked through OnUserSettingsCompleted to OnUserSettingsSaved.
 */
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Plot.Sessions;
using SytaRen.Screen.Transition;
using SytaRen.Screen.Wizard;
using SytaRen.Services;
using SytaRen.Table;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Enum;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using SmartLocalization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Zenject;
using static EventManager;

namespace SytaRen.Screen {
    /// <summary>
    /// Tab indexes follow the order set in Start: 0 sessions, 1 profile, 2 analysis, 3 reports;
    /// OnTabChanged relies on that order.
    /// </summary>
    public class GuiStudent : GuiTabScreen, IInitializable<User> {

        /// <summary>
        /// Property injection by Zenject: the setter is public for the container, and the getter
        /// stays private to this screen.
        /// </summary>
        [Inject] public ILoginManager Login { private get; set; }
        [Inject] public Configuration Configuration { private get; set; }
        [Inject] public IServerAPI Server { private get; set; }
        [Inject] public ReadingHelpFactory ReadingHelpFactory { private get; set; }
        [Inject] public LoadingTask.Factory TaskFactory { private get; set; }
        [Inject] public MarkdownTrigger.Factory MarkdownFactory { private get; set; }
        [Inject] public GuiSessionDetailsRow.Factory PopupFactory { private get; set; }
        [Inject] public IToast Toast { private get; set; }

        // Header & profile area
        [SerializeField] private GuiTeacherHeader header = null;
        [SerializeField] private StudentProfilePanel studentProfilePanel = null;

        // Planned Readings
        [SerializeField] private DRASATORComboButton btnCreateReading = null;
        [SerializeField] private TableView plannedTable;
        /// <summary>
        /// Four localized short unit names in the fixed order day, hour, minute, second, filled in
        /// Start and passed to PrimitiveUtils.TimeToText for the duration column.
        /// </summary>
        private string[] timeLabels;

        // Sessions
        [SerializeField] private TableView sessionsTable = null;
        [SerializeField] private SearchField searchSessions = null;
        [SerializeField] private TMP_Text labelPlanned = null, labelHistory = null;
        /// <summary>
        /// Non-hidden sessions from the last load; RemoveSession removes entries and
        /// OnSessionsReady updates their processing state in place.
        /// </summary>
        private List<SessionInfo> sessions;

        // Overview
        [SerializeField] private GuiProfileArea overviewTab = null;

        // Analysis
        [SerializeField] private SessionInfoPlotController plot = null;

        // Reports
        [SerializeField] private GuiReportsList reports = null;

        // Logic
        private HttpRequest sessionStatusRequest = null;
        /// <summary>
        /// Set by Initialize, and replaced in OnUserSettingsSaved when the server returns an
        /// updated user.
        /// </summary>
        private User user = default;
        /// <summary>
        /// Loaded in DataLoaded and handed to the settings wizard; it stays null if the settings
        /// request failed, because that job reports success with null.
        /// </summary>
        private UserSettings settings = null;
        /// <summary>
        /// Id of the session whose details panel sits in the row directly below its own row, or
        /// null when no panel is open; DataLoaded uses it to reopen the panel after a reload.
        /// </summary>
        private long? showingDetails = default;
        private List<BookInfo> books = null;
        /// <summary>
        /// Planned readings after filtering out those that exclude this user or that this user
        /// already performed; a non-empty list also decides the asterisk on the planned label.
        /// </summary>
        private List<PlannedReading> readings = null;

        [ScreenTransition]
        public static ScreenTransition TransitionReplaySession(SessionInfo session) {
            // A null session yields the default id.
            GuiReplay.ReplayArguments args = new GuiReplay.ReplayArguments(session?.Id ?? default);
            return ScreenTransition.CreatePushTransition<GuiReplay, GuiReplay.ReplayArguments>(args);
        }

        [ScreenTransition]
        public static ScreenTransition TransitionGroupOfPlannedReading(long readingGroupId) {
            // Used by rows of grouped readings, which open the group screen instead of the
            // single-reading editor.
            return ScreenTransition.CreatePushTransition<GuiPlannedReadings, long>(readingGroupId);
        }

        /*************************************************************************************
         * GuiScreen
         ************************************************************************************/

        private void Start() {
            // Button : Add reading
            btnCreateReading.SetText("+");
            // The button shows "+" with the localized create text to its right and no icon.
            btnCreateReading.SetTextRight(LanguageManager.Instance.GetTextValue("wizard.reading.header.create"));
            btnCreateReading.ToggleIcon(false);
            btnCreateReading.OnClick.AddListener(() => AddReadingClicked());
            // The planned label doubles as a button that shows and hides the planned table.
            labelPlanned.SecureComponent<Button>().onClick.AddListener(() => OnPlannedReadingLabelClicked());

            // Table : Planned Readings
            plannedTable.SetMinColumnWidth(1, 200f);
            plannedTable.SetColumnWeak(0);
            plannedTable.SetColumnWeak(2);
            plannedTable.SetColumnWeak(6);
            // Only the first seven header texts are used, giving columns 0 to 6; DataLoaded puts
            // the delete button in column 6.
            plannedTable.SetHeaders(LanguageManager.Instance.GetTextArray("reading.columns").Take(7).ToArray());
            DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, plannedTable.GetHeader(1), "help.readings.title");
            DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, plannedTable.GetHeader(2), "help.readings.books");
            DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, plannedTable.GetHeader(3), "help.readings.start");
            DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, plannedTable.GetHeader(4), "help.readings.studenthelp");
            DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, plannedTable.GetHeader(5), "help.readings.termination");
            DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, plannedTable.GetHeader(6), "help.readings.delete", Vector2.one);
            // The order day, hour, minute, second must match what TimeToText expects for its label
            // array.
            timeLabels = new string[4];
            timeLabels[0] = LanguageManager.Instance.GetTextValue("main.time.day.short");
            timeLabels[1] = LanguageManager.Instance.GetTextValue("main.time.hour.short");
            timeLabels[2] = LanguageManager.Instance.GetTextValue("main.time.minute.short");
            timeLabels[3] = LanguageManager.Instance.GetTextValue("main.time.second.short");

            // Table : Sessions
            sessionsTable.SetHeaders(LanguageManager.Instance.GetTextArray("student.sessions.columns"));
            sessionsTable.SetHeadersSortable(true);
            // Start time and duration cells are written with the raw DateTimeOffset and seconds as
            // tags, so these columns sort by value instead of by formatted text.
            sessionsTable.SetCustomSortingByTag(1);
            sessionsTable.SetCustomSortingByTag(2);
            // The corrected column sorts by whether a cell holds an element, which is only the
            // case for corrected sessions.
            sessionsTable.SetCustomSorting(6, e => (e != null));
            // Initial sort is on start time with ascending false; chain lines in the sessions
            // table are visible only under this exact sort.
            sessionsTable.SortByColumn(1, false);
            sessionsTable.SetColumnWeak(0);
            sessionsTable.SetColumnWeak(3);
            sessionsTable.SetColumnWeak(4);
            sessionsTable.SetMinColumnWidth(0, 32f);
            DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, sessionsTable.GetHeader(0), "help.student.sessions.icon");
            DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, sessionsTable.GetHeader(2), "help.student.sessions.duration");
            DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, sessionsTable.GetHeader(3), "help.student.sessions.content");
            DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, sessionsTable.GetHeader(4), "help.main.lix");
            DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, sessionsTable.GetHeader(5), "help.main.seenwpm");
            DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, sessionsTable.GetHeader(6), "help.student.sessions.corrected");
            DRASATORUtils.PlaceMarkdownTrigger(MarkdownFactory, sessionsTable.GetHeader(7), "help.student.sessions.delete");
            // Each search change filters the sessions table; DataLoaded invokes this again with
            // the current text after it repopulates.
            searchSessions.onValueChanged.AddListener(s => sessionsTable.SearchAndActivate(s));

            // Tab screen
            TabController tabs = GetTabs();
            tabs.SetTabText(0, LanguageManager.Instance.GetTextValue("student.tabs.sessions"));
            tabs.SetTabText(1, LanguageManager.Instance.GetTextValue("student.tabs.profile"));
            tabs.SetTabText(2, LanguageManager.Instance.GetTextValue("student.tabs.analysis"));
            tabs.SetTabText(3, LanguageManager.Instance.GetTextValue("student.tabs.reports"));
            // Switching tabs triggers the per-tab reload in OnTabChanged.
            tabs.onTabChanged.AddListener(i => OnTabChanged(i));

            // Labels
            UpdatePlannedReadingLabelText();
            labelHistory.SetTextSafe(LanguageManager.Instance.GetTextValue("student.sessions.history"));
        }

        public override void CollectCustomData(DataCollector data) {
            base.CollectCustomData(data);
            // Null-conditional access records null for both values if Initialize has not run.
            data["IsTeacher"] = user?.IsTeacher;
            data["StudentId"] = user?.Id;
        }

        /// <summary>
        /// Tab 0 reloads all data from the server, tab 2 refreshes the plot and tab 3 the reports;
        /// tab 1 does nothing here, since the profile panel is marked dirty in Show instead.
        /// </summary>
        private void OnTabChanged(int index) {
            switch (index) {
                case 0:
                    FetchData();
                    break;
                case 2:
                    plot.Refresh();
                    break;
                case 3:
                    reports.UpdateReports();
                    break;
            }
        }

        private void OnPlannedReadingLabelClicked() {
            bool wasActive = plannedTable.gameObject.activeSelf;
            // Flips the table's visibility, and the label text is recomputed because the asterisk
            // depends on it.
            plannedTable.gameObject.SetActive(!wasActive);
            UpdatePlannedReadingLabelText();
        }

        private void UpdatePlannedReadingLabelText() {
            // The gray asterisk appears only when the table is hidden and readings exist; for
            // example, a hidden table with two readings shows the label followed by "*", while a
            // visible table or an empty list shows the label alone.
            string suffix = !plannedTable.gameObject.activeSelf && readings != null && readings.Count > 0 ? DRASATORUtils.GetColoredText("*", DRASATORConstants.COLOR_GRAY_TEXT) : string.Empty;
            string text = $"{LanguageManager.Instance.GetTextValue("student.sessions.planned")}{suffix}";
            labelPlanned.SetTextSafe(text);
        }

        private void AddReadingClicked() {
            // Create temporary reading object with only the essential properties set
            PlannedReading reading = new PlannedReading();
            // The reading carries the current institution, the logged-in user as creator and this
            // screen's user as participant; the OnEditReading listener does the rest of the
            // editing.
            reading.InstitutionId = Login.SelectedInstitution.Id;
            reading.CreatorId = Login.CurrentUser.Id;
            reading.Users.Add(user.Id);

            EventManager.TriggerEvent(Event.OnEditReading, this, reading);
        }

        public override float Hide(bool immediately) {
            base.Hide(immediately);
            gameObject.SetActive(false);
            // Stops the session-ready poll so its callbacks do not keep running for a hidden
            // screen.
            AbortBackgroundTasks();
            return 0;
        }


        public override float Show(bool reset, bool refresh, IEnumerable<IGuiScreen> subscreens) {
            base.Show(reset, refresh, subscreens);

            // A reset returns to the first tab with the sessions scrolled to the top and sets the
            // title and back button; a plain refresh reruns the loading for whichever tab is
            // selected.
            if (reset) {
                GetTabs().Reset();
                sessionsTable.ResetScroll();
                RefreshStudentName();
                header.EnableBack(Controller);
            } else if (refresh) {
                OnTabChanged(GetSelectedTab());
            }

            if (refresh) {
                // The profile panel is marked dirty on any refresh, with or without reset.
                studentProfilePanel.SetDirty();
            }

            gameObject.SetActive(true);

            return 0;
        }

        public override string GetScreenNameKey() {
            return "screen.student";
        }

        public override GuiMenu.MenuOption[] GetMenuOptions() {
            return new GuiMenu.MenuOption[] {
                GuiMenu.MenuOption.Logout,
                GuiMenu.MenuOption.Exit,
            };
        }

        /*************************************************************************************
         * IInitializable<User>
         ************************************************************************************/
        public void Initialize(User user) {
            // The reports panel gets the user both as its environment and as the only member of
            // its user list.
            this.user = user;

            studentProfilePanel.SetUser(user);
            overviewTab.SetUser(user);
            plot.SetUser(user);
            reports.SetEnvironment(user, new User[] { user });
            // Clears a details id that may belong to a previously shown user, so DataLoaded does
            // not try to reopen it.
            showingDetails = null;
        }

        /*************************************************************************************
         * Plot
         ************************************************************************************/
        public void SetPlotSettings(Dictionary<string, object> settings) {
            // Filter settings go straight to the plot without being read here.
            plot.SetFilterSettings(settings);
        }

        /*************************************************************************************
         * Main functionality
         ************************************************************************************/
        /// <summary>
        /// Change header title to selected student and update delete button.
        /// </summary>
        private void RefreshStudentName() {
            // A teacher viewed as a student gets a smaller suffix at size 16; any other user gets
            // a title with a settings link that opens the settings wizard.
            if (user.IsTeacher) {
                header.SetTitle($"{user.FullName}{DRASATORUtils.GetTextWithSize($" ({LanguageManager.Instance.GetTextValue("student.header.asstudent")})", 16)}");
            } else {
                string suffix = LanguageManager.Instance.GetTextValue("main.settings");
                header.SetTitle(user.FullName, suffix, OnUserSettingsClicked);
            }
        }

        /// <summary>
        /// Fetch data from server and update ui.
        /// </summary>
        private void FetchData() {
            // Tables are cleared before the request, so rows from an earlier load are not shown
            // while loading.
            books = null;
            plannedTable.Clear();
            sessionsTable.Clear();

            if (user == null) {
                Debug.LogWarningFormat("No user set before fetching of data.");
            }

            // The institution id is read once so every job uses the same one.
            long curInst = Login.SelectedInstitution.Id;

            // A failed settings request reports success with null, so missing settings never fail
            // the task; failed book or planned-reading requests mark the job failed, and
            // DataLoaded then returns early.
            LoadingTask task = TaskFactory.Create("GuiStudent.UpdateSessions")
                .AddJob("GetUserSettings", t => t.Server.GetUserSettings(user.Id, curInst, (r, s) => t.MarkJobComplete("settings", r, s, -1), (_, __) => t.MarkJobSuccess<UserSettings>("settings", null, -1)))
                // Do not toast if sessions can't be loaded, they will be empty.
                .AddParallelJob("GetSessionInfosForUsers", (t, idx) => t.Server.GetSessionInfosForUsers(new long[] { user.Id }, curInst, false, "User-,ReadingSetting-,MisreadWords-,SessionNotes-,**", (r, s) => t.MarkJobComplete("sessions", r, s, idx)))
                .AddParallelJob("GetBookInfosForInstitutions", (t, idx) => t.Server.GetBookInfosForInstitutions(user.Institutions.Select(i => i.Id), (r, s) => t.MarkJobComplete("books", r, s, idx), (_, __) => t.MarkJobFailed(idx)))
                .AddParallelJob("GetPlannedReadingsForStudent", (t, idx) => t.Server.GetPlannedReadingsForStudent(user.Id, curInst, (r, s) => t.MarkJobComplete("readings", r, s, idx), (_, __) => t.MarkJobFailed(idx)))
                .SetOnComplete(DataLoaded);

            // The task is started by whoever handles StartLoading; DataLoaded runs when it
            // completes.
            EventManager.TriggerEvent(Event.StartLoading, this, task);
        }

        private void DataLoaded(LoadingCarry carry, bool success) {
            // Unity overloads == so "this == null" is true once the screen object has been
            // destroyed, which stops a late completion from touching destroyed UI.
            if (!success || this == null || plannedTable == null) {
                return;
            }

            settings = carry.GetValue<UserSettings>("settings");
            // Sessions the user removed are stored with Hidden set, so they are filtered out here
            // rather than deleted.
            sessions = carry.GetValue<List<SessionInfo>>("sessions").Where(s => !s.Hidden).ToList();
            books = carry.GetValue<List<BookInfo>>("books");
            readings = carry.GetValue<List<PlannedReading>>("readings");
            // A reading stays only if this user is not excluded and has no entry in
            // MemberPerformed; for example, a reading whose MemberPerformed has this user's id is
            // dropped.
            readings = readings
                .Where(r => !r.UsersExcluded.Contains(user.Id))
                .Where(r => r.MemberPerformed == null || !r.MemberPerformed.ContainsKey(user.Id))
                .ToList();
            // Missing books are only logged, so GetBooksTitle below receives null.
            if (books == null) {
                Debug.LogWarning("No books received.");
            }
            UpdatePlannedReadingLabelText();

            // Calculate sessions planned in the future
            ResetScroll(plannedTable.transform.parent.GetComponent<RectTransform>());
            plannedTable.Clear();

            // Row i of the table holds reading i; GetReadingBackground colors row 0 white and
            // every later row gray.
            if (readings.Count > 0) {
                for (int i = 0; i < readings.Count; i++) {

                    // Background color
                    plannedTable.AddInCell(i, 1, 1, -1, GetReadingBackground(i));

                    // Create column entries
                    PlannedReading curReading = readings[i];
                    // This local settings shadows the field of the same name and holds only this
                    // reading's settings.
                    ReadingSettings settings = readings[i].Settings;
                    // Readings in a chain show the chain title instead of their own.
                    string name = curReading.Chain == null ? curReading.GetTitle() : DRASATORUtils.GetReadingChainTitle(curReading.Chain);
                    string chapter = settings.GetBooksTitle(readings, books);
                    Action action;
                    // curReading is declared inside the loop, so each click handler keeps its own
                    // reading; grouped readings open the group screen, others open the editor.
                    if (curReading.GroupId != null) {
                        action = () =>
                        EventManager.TriggerEvent(Event.InvokeTransition, this, TransitionGroupOfPlannedReading(curReading.GroupId.Value));
                    } else {
                        action = () =>
                        EventManager.TriggerEvent(Event.OnEditReading, this, curReading);
                    }

                    DRASATORUtils.PopulateReadingSettingsTable(plannedTable, i, 1, name, settings, ReadingHelpFactory, chapter, action, readings[i].Id);

                    // Only ungrouped readings get a delete button; the tuple's Action is null.
                    if (curReading.GroupId == null) {
                        DRASATORUtils.PlaceHoverButtonInTable(plannedTable, i, 6, "Sprites/garbage_bin_default", () =>
                            EventManager.TriggerEvent(Event.OnPromptDeleteReading, this, new Tuple<PlannedReading, Action>(curReading, null)));
                    }
                }

                // One extra row after the last reading, at index readings.Count, holds a stretched
                // sliced frame with the centered profile text on top of it.
                var separatorUnderlay = plannedTable.AddImageInCell(readings.Count, 1, 1, -1, "Sprites/bg_frame_rgb_233-233-233", null);
                TableLayoutElement element = separatorUnderlay.GetComponent<TableLayoutElement>();
                separatorUnderlay.type = Image.Type.Sliced;
                element.horizontalAlignment = TableLayoutElement.HorizontalAlignment.Stretch;
                element.verticalAlignment = TableLayoutElement.VerticalAlignment.Stretch;

                string profileText = LanguageManager.Instance.GetTextValue("student.sessions.planned.profile");
                var profileLabel = plannedTable.WriteInCell(readings.Count, 1, 1, -1, profileText);
                profileLabel.alignment = TextAlignmentOptions.Center;
            } else {
                string noReadingText = LanguageManager.Instance.GetTextValue("student.sessions.planned.empty");
                // With no readings, a single centered message goes in row 0; in Unity a
                // LayoutElement value of -1 means the preferred height is not overridden.
                TMP_Text text = plannedTable.WriteInCell(0, 0, 1, -1, noReadingText);
                text.alignment = TextAlignmentOptions.Center;
                LayoutElement layout = text.SecureComponent<LayoutElement>();
                layout.preferredHeight = -1;
            }

            // Draws chain lines for planned readings that have one, tagged with the reading id;
            // the returned lines are later linked to hover events in the sessions table.
            var plannedChains = DRASATORUtils.PutChainsInReadingSettingsTable(plannedTable, readings.Select(r => new Tuple<PlannedReadingChain.ChainInfo, object>(r.Chain, r.Id)), true);

            // Calculate sessions performed
            AbortBackgroundTasks();
            sessionsTable.Clear();
            // Hover and sort listeners are added again on each load, so they are cleared first to
            // avoid duplicate handlers.
            sessionsTable.OnTableHover.RemoveAllListeners();
            sessionsTable.OnSort.RemoveAllListeners();

            // An empty default, so linking at the end still works when there are no sessions.
            IEnumerable<ChainLine> sessionChains = new List<ChainLine>();
            int row = 0;
            if (sessions.Count() > 0) {
                foreach (SessionInfo session in sessions) {
                    long finalId = session.Id;
                    // Each row's click handler toggles the details of its own session.
                    Action actionDetailsShow = () => ToggleDetails(finalId);

                    // The row is tagged with the session id; the trailing values fill columns 0 to
                    // 5, with the first three left null because column 0 takes a loading icon
                    // later and columns 1 and 2 are written below with sort tags.
                    sessionsTable.WriteToRow(
                        row, actionDetailsShow,
                        finalId, false,
                        null, null,
                        null, session.Book.Metadata != null ? session.Book.Metadata.Title : string.Empty,
                        session.Book.GetLixInt().ToString(), session.IsEyeTracked ? session.SeenWPM.ToLocalString(1, Configuration.LANGUAGE_CULTURE) : "-"
                    );
                    // Shown in local time with the configured culture, with the raw start time as
                    // the sort tag.
                    sessionsTable.WriteInCell(row, 1, session.GlobalStartTime.LocalDateTime.ToString(DRASATORConstants.TIMESTAMP_FORMAT_LOCALTIME, Configuration.LANGUAGE_CULTURE), actionDetailsShow, session.GlobalStartTime);
                    // Seconds are rounded before formatting, so 125.6 seconds is passed as 126;
                    // the unrounded length is the sort tag.
                    sessionsTable.WriteInCell(row, 2, PrimitiveUtils.TimeToText(Mathf.RoundToInt(session.LengthSeconds), timeLabels), actionDetailsShow, session.LengthSeconds).alignment = TextAlignmentOptions.TopRight;

                    if (session.IsCorrected) {
                        // The check image is tagged with the session id, and its presence drives
                        // the custom sort of column 6.
                        sessionsTable.AddImageInCell(row, 6, 1, 1, "Sprites/btn_lastpage_check_default", actionDetailsShow, finalId);
                    }

                    // Unseen sessions appear bold until ToggleDetails marks them seen.
                    if (!session.IsSeen) {
                        sessionsTable
                            .GetElementsInRow<TMP_Text>(row)
                            .ForEach(t => t.SetBold(true));
                    }

                    DRASATORUtils.PlaceHoverButtonInTable(sessionsTable, row, 7, "Sprites/garbage_bin_default", () => ShowRemoveSessionDialog(session));

                    row++;
                }
                // Reapplies the current sort to the newly written rows.
                sessionsTable.Resort();
                // Sorting moves rows, which would separate an open details row from its session,
                // so any sort closes the panel.
                sessionsTable.OnSort.AddListener((col, asc) => RemoveDetails());

                // Only completed sessions get chain lines in this table.
                sessionChains = DRASATORUtils.PutChainsInReadingSettingsTable(sessionsTable, sessions.Where(s => s.IsCompleted).Select(s => new Tuple<PlannedReadingChain.ChainInfo, object>(s.ChainInfo, s.Id)), false);
                // Each line is shown only while the table is sorted by start time with ascending
                // false.
                sessionChains.ForEach(l => sessionsTable.OnSort.AddListener((i, a) => l.gameObject.SetActive(i == 1 && !a)));

                // Reapplies the search text to the new rows.
                searchSessions.onValueChanged.Invoke(searchSessions.Text);
            } else {
                string noReadingText = LanguageManager.Instance.GetTextValue("student.sessions.nohistory");
                // The empty message spans every column and ignores the hover background.
                TMP_Text text = sessionsTable.WriteInCell(0, 0, noReadingText);
                TableLayoutElement element = text.SecureComponent<TableLayoutElement>();
                element.columnSpan = sessionsTable.Columns;
                element.ignoreHoverBackground = true;
                text.alignment = TextAlignmentOptions.Center;
            }

            // Hovering rows that hold a matching chain in the other table animates the line, in
            // both directions.
            plannedChains.ForEach(l => ConnectChainLine(l, sessionsTable));
            sessionChains.ForEach(l => ConnectChainLine(l, plannedTable));

            // Each session still processing gets an animated icon in column 0, tagged with its id;
            // calling OnSessionsReady with an empty response removes nothing and sends the first
            // ready request for all of them.
            long[] requestedSessions = sessions.Where(s => s.IsProcessed == SessionProcessed.Ongoing).Select(s => s.Id).ToArray();
            if (requestedSessions.Length != 0) {
                foreach (long sid in requestedSessions) {
                    int r = sessionsTable.GetRowOfTag(sid);
                    var icon = AnimationUtils.CreateAnimatedLoadingIcon();
                    sessionsTable.AddInCell(r, 0, icon.gameObject, sid);
                }
                OnSessionsReady(requestedSessions, new List<long>(), HttpStatusCode.OK);
            }

            // Other tabs
            overviewTab.SetSessions(sessions);
            plot.SetSessions(sessions);

            // The id is cleared before ToggleDetails, so the call opens the panel instead of
            // closing it.
            if (showingDetails != null) {
                long oldDetails = showingDetails.Value;
                showingDetails = null;
                ToggleDetails(oldDetails);
            }
        }

        /// <summary>
        /// Polls until every queried session is ready: ready ids lose their loading icon and become
        /// Success, and the rest are queried again. For example, querying 5, 7 and 9 with response
        /// 7 removes the icon for 7 and sends the next request for 5 and 9. A failed request counts
        /// as an empty response, so the same set is retried.
        /// </summary>
        private void OnSessionsReady(long[] queriedSessionIds, List<long> response, HttpStatusCode status) {
            foreach (long sid in response) {
                // Other cells in the row share the session id as tag, so only the one in column 0,
                // the loading icon, is picked.
                GameObject element = sessionsTable.GetElementsWithTag<long>(l => l == sid).FirstOrDefault(g => g.GetComponent<TableLayoutElement>().column == 0);
                if (element != null) {
                    sessionsTable.DeleteElement(element);
                    SessionInfo session = sessions.FirstOrDefault(s => s.Id == sid);
                    if (session != null) {
                        session.IsProcessed = SessionProcessed.Success;
                    }
                }
            }

            // The new handle is kept in sessionStatusRequest so AbortBackgroundTasks can cancel
            // the chain.
            long[] remaining = queriedSessionIds.Except(response).ToArray();
            if (remaining.Length != 0) {
                sessionStatusRequest = Server.GetSessionsReady(remaining, (r, s) => OnSessionsReady(remaining, r, s), (e, s) => OnSessionsReady(remaining, new List<long>(), s));
            }
        }

        /// <summary>
        /// Maps a row index to a fill color: -1 gives the profile gray, 0 white, and any other
        /// index the future-reading gray.
        /// </summary>
        private GameObject GetReadingBackground(int index) {
            // Background color
            var go = new GameObject("ReadingBackground");
            go.SecureComponent<RectTransform>();
            var image = go.SecureComponent<Image>();
            switch (index) {
                case -1:
                    image.color = DRASATORConstants.COLOR_GRAY_READING_PROFILE;
                    break;
                case 0:
                    image.color = Color.white;
                    break;
                default:
                    image.color = DRASATORConstants.COLOR_GRAY_READING_FUTURE;
                    break;
            }
            return go;
        }

        /// <summary>
        /// Reads the ChainInfo tag on the line and looks up the first element in the other table
        /// tagged with a ChainInfo of the same Id; if none exists the line gets no hover link.
        /// </summary>
        private void ConnectChainLine(ChainLine line, TableView otherTable) {
            var info = line.GetComponent<TableView.TableViewTag>().Tag as PlannedReadingChain.ChainInfo;
            var cell = otherTable.GetElementsWithTag<PlannedReadingChain.ChainInfo>(c => c.Id == info.Id).FirstOrDefault();
            if (cell != null) {
                otherTable.OnTableHoverRows(cell, b => DRASATORUtils.AnimateChainLine(line, b));
            }
        }

        private void ResetScroll(RectTransform rt) {
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, 0);
        }

        private void OnUserSettingsClicked() {
            // The wizard gets the loaded settings, which can be null, and errors it reports are
            // shown as a toast.
            UserSettingsWizardController ctrl = new UserSettingsWizardController(
                user,
                settings,
                Configuration.LANGUAGE_CULTURE,
                OnUserSettingsCompleted,
                (e) => Toast.ShowError(e)
            );
            EventManager.TriggerEvent(Event.OnShowWizard, this, ctrl.GetWizardConfig());
        }

        private void OnUserSettingsCompleted(UserSettings settings, RegisterModel wizardUser) {
            // The settings are stored before saving, so they are kept locally even if the save
            // fails.
            this.settings = settings;

            // MaybeSaveUser updates the user only when it changed; the settings job then saves
            // this.settings.
            LoadingTask task = TaskFactory.Create("GuiStudent.OnUserSettingsCompleted")
                .AddJob("MaybeSaveUser", t => MaybeSaveUser(t, wizardUser))
                .AddJob("SaveUserSettings", t => t.Server.SaveUserSettings(this.settings, (r, s) => t.MarkJobSuccess(-1), (e, s) => t.MarkJobFailed(-1)))
                .SetOnComplete(OnUserSettingsSaved);
            EventManager.TriggerEvent(Event.StartLoading, this, task);
        }

        /// <summary>
        /// Completion is reported through the task marks rather than through a returned request,
        /// which is always null; a successful update stores the returned user under "user".
        /// </summary>
        private HttpRequest MaybeSaveUser(LoadingTask task, RegisterModel wizardUser) {
            // Update user
            if (wizardUser != null && UserHasChanged(user, wizardUser)) {
                task.Server.UpdateUser(wizardUser, (r, s) => task.MarkJobSuccess("user", r, -1), (e, s) => task.MarkJobFailed(-1));
            } else {
                task.MarkJobSuccess(-1);
            }
            return null;
        }

        private bool UserHasChanged(User user, RegisterModel wizardUser) {
            // True when username, email or full name differ, a new password was entered, or the
            // change-password flag differs from whether the user has a ChangePassword notice. For
            // example, ticking change-password for a user with no such notice counts as a change.
            return (wizardUser.Username != this.user.Username
                || wizardUser.Email != this.user.Email
                || wizardUser.FullName != this.user.FullName
                || !string.IsNullOrEmpty(wizardUser.Password)
                || wizardUser.ChangePassword != this.user.Notices.Any(t => t.First == UserNotice.ChangePassword));
        }

        private void OnUserSettingsSaved(LoadingCarry carry, bool success) {
            // The user is replaced whenever the update stored one, even if the settings save
            // failed afterwards.
            if (carry.ContainsKey("user")) {
                user = carry.GetValue<User>("user");
                RefreshStudentName();
            }
            // After a failed save the wizard stays open, so the settings can be saved again.
            if (success) {
                EventManager.TriggerEvent(Event.OnBack);
            }
        }

        /// <summary>
        /// Selecting a session marks it seen both locally and on the server, without callbacks, and
        /// then opens or closes its details panel.
        /// </summary>
        private void ToggleDetails(long sessionId) {
            SessionInfo sessionInfo = sessions.First(s => s.Id == sessionId);
            int row = sessionsTable.GetRowOfTag(sessionInfo.Id);

            if (!sessionInfo.IsSeen) {
                sessionInfo.IsSeen = true;

                IEnumerable<TMP_Text> texts = sessionsTable.GetElementsInRow<TMP_Text>(row);
                texts.ForEach(t => t.SetBold(false));
                
                Server.MarkSessionSeen(sessionId, null, null);
            }

            // Clicking the session whose panel is open closes it; clicking another session moves
            // the panel to that one.
            if (showingDetails == sessionInfo.Id) {
                RemoveDetails();
            } else {
                // Remove existing rows first
                RemoveDetails();

                // Since session data is already there we simply add a panel.
                row = sessionsTable.GetRowOfTag(sessionInfo.Id);
                showingDetails = sessionInfo.Id;
                sessionsTable.InsertEmptyRow(row + 1);

                // The panel receives every session that started before this one, together with
                // this session.
                var oldSessions = sessions.Where(s => s.GlobalStartTime < sessionInfo.GlobalStartTime);
                GuiSessionDetailsRow details = PopupFactory.Create(sessionInfo, oldSessions);
                details.onClick.AddListener(() => RemoveDetails());
                sessionsTable.AddInCell(row + 1, 1, 1, -1, details.gameObject);

                // Scrolling is deferred to the next frame, after the new row has been added.
                this.StartNextFrame(() => AnimationUtils.ScrollToElement(details.gameObject, DRASATORConstants.TIME_ANIMATE_SCROLL_TABLE));
            }
        }

        private void RemoveDetails() {
            // Remove existing panel if one exists
            if (showingDetails != null) {
                // The panel always sits in the row directly after its session's row.
                sessionsTable.DeleteRow(sessionsTable.GetRowOfTag(showingDetails.Value) + 1);
                showingDetails = null;
            }
        }

        private void ShowRemoveSessionDialog(SessionInfo session) {
            GuiDialog.Args args = new GuiDialog.Args();
            args.Header = LanguageManager.Instance.GetTextValue("student.sessions.dialog.header");
            args.Subtitle = LanguageManager.Instance.GetTextValue("student.sessions.dialog.question");
            args.AddOption(LanguageManager.Instance.GetTextValue("main.no"), d => d.Dismiss());
            args.AddOption(LanguageManager.Instance.GetTextValue("main.yes"), d => RemoveSession(d, session));
            // The dialog stays open until Dismiss is called: "No" dismisses it at once, and "Yes"
            // dismisses it when the server answers.
            args.AutoHide = false;

            var transition = ScreenTransition.CreatePushTransition<GuiDialog, GuiDialog.Args>(args);
            EventManager.TriggerEvent(Event.InvokeTransition, this, transition);
        }

        private void RemoveSession(GuiDialog dialog, SessionInfo session) {
            // Remove existing panel if session is open in details!
            if (showingDetails == session.Id) {
                RemoveDetails();
            }

            // Remove session from server
            session.Hidden = true;
            Server.SaveSessionInfo(session, (r, s) => dialog.Dismiss());

            // Remove session from table
            sessions.Remove(session);
            sessionsTable.DeleteRow(session.Id);
        }

        /// <summary>
        /// Nulling the handle makes repeated calls harmless and lets OnSessionsReady store a new
        /// one.
        /// </summary>
        private void AbortBackgroundTasks() {
            if (sessionStatusRequest != null) {
                sessionStatusRequest.Abort();
                sessionStatusRequest = null;
            }
        }
    }
}
