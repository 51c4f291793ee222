/*
 * Drives the teacher's main screen, a tab bar over a student table, reading groups, an analysis
 * plot and reports. Start wires the table headers, the hidden-students toggle, the search field
 * and the class dropdown once. Show with reset rebuilds labels and the create-user button, while
 * refresh reloads only the selected tab through OnTabChanged. Students load through a LoadingTask
 * whose carry holds the server result under "stats" and the class chosen before the reload under
 * "class". OnStudentsResult then rebuilds the dropdown, fills the table and feeds the analysis,
 * and every filter change ends in UpdateTableToFilters.
 */
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Plot.Users;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SytaRen.Table;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.User;
using SytaRen.Web;
using SmartLocalization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using static SytaRen.Screen.GuiMenu;

namespace SytaRen.Screen
{
    public class GuiTeacherMain : GuiScreen
    {
        /// <summary>
        /// Builds a push transition that opens GuiStudent for the given student; OnStudentClicked
        /// hands it to the event manager to run.
        /// </summary>
        [ScreenTransition]
        public static ScreenTransition TransitionShowStudent(User student)
        {
            return ScreenTransition.CreatePushTransition<GuiStudent, User>(student);
        }

        [Inject]
        public ILoginManager Login { private get; set; }

        [Inject]
        public IServerAPI Server { private get; set; }

        [Inject]
        public CultureInfo Culture { private get; set; }

        [Inject]
        public LoadingTask.Factory TaskFactory { private get; set; }

        [Inject]
        public MarkdownTrigger.Factory MarkdownFactory { private get; set; }

        [SerializeField]
        private GuiTeacherHeader header = null;

        [SerializeField]
        private TabController tabs = null;

        [SerializeField]
        private DRASATORComboButton createUser = null;

        [SerializeField]
        private TableView studentTable = null;

        [SerializeField]
        private SearchField searchField = null;

        [SerializeField]
        private TMP_Dropdown ddClass = null;

        [SerializeField]
        private GuiReadingGroup groups = null;

        [SerializeField]
        private GuiReportsList reports = null;

        [SerializeField]
        private StudentStatsPlotController analysis = null;

        // --------

        private List<UserStats> userStats = null;

        /// <summary>
        /// Created in Start on the header image of column 5; its state name, "off" or "on", decides
        /// whether hidden students pass the filter in UpdateTableToFilters.
        /// </summary>
        private ImageButton showHiddenStudents = null;

        #region monobehaviour

        /// <summary>
        /// Wires listeners and fixed labels once; no student data is loaded here, that happens
        /// through Show and OnTabChanged.
        /// </summary>
        private void Start()
        {
            // Institution changes can arrive while the screen is open; OnInstitutionChanged then
            // marks the tabs dirty and relabels the create-user button.
            EventManager.SubscribeTo<Institution>(global::EventManager.Event.OnActiveInstitutionChanged, OnInstitutionChanged);

            // setup gui strings
            header.SetTitle(LanguageManager.Instance.GetTextValue("teacher.header"));
            studentTable.SetHeaders(LanguageManager.Instance.GetTextArray("teacher.students.columns"));

            // setup hidden students button
            TableHeader showHidden = studentTable.GetHeader(5);
            // The toggle sits on the header image of column 5, so that column must exist in the
            // localized header array set just above.
            showHiddenStudents = showHidden.GetImage().SecureComponent<ImageButton>();
            showHiddenStudents.states = new ImageButton.NamedImage[2]
            {
                new ImageButton.NamedImage() { name = "on", image = Resources.Load<Sprite>("Sprites/unhide") },
                new ImageButton.NamedImage() { name = "off", image = Resources.Load<Sprite>("Sprites/hide") }
            };
            // Starting in "off" keeps hidden students out of the table until the user clicks; each
            // click advances to the other of the two states and refilters at once.
            showHiddenStudents.SetState("off");
            showHiddenStudents.GetImage().color = DRASATORConstants.COLOR_REPORT_UNHIDDEN;
            showHiddenStudents.onClick.AddListener(() =>
            {
                showHiddenStudents.SetNextState();
                UpdateTableToFilters();
            });
            showHiddenStudents.GetImage().gameObject.SetActive(true);

            // setup gui components
            studentTable.SetColumnWeak(0);
            studentTable.SetHeadersSortable(true);
            studentTable.SetCustomSortingByTag(4);
            // Show repeats this same sort on column 0 whenever it resets the screen.
            studentTable.SortByColumn(0, true);

            // Each tab switch goes through OnTabChanged, which loads the content of the newly
            // selected tab.
            tabs.onTabChanged.AddListener(OnTabChanged);

            createUser.GetComponent<Button>().onClick.AddListener
            (
                () => EventManager.TriggerEvent(global::EventManager.Event.OnCreateUser)
            );

            // Search and class changes only change which rows are active; neither reloads from the
            // server.
            searchField.onValueChanged.AddListener((s) => UpdateTableToFilters());
            ddClass.onValueChanged.AddListener((i) => UpdateTableToFilters());
        }

        private void Update()
        {
        }

        #endregion

        // --------

        public override float Hide(bool immediately)
        {
            // Hiding is instant, so the returned duration is zero.
            gameObject.SetActive(false);
            return 0.0f;
        }

        public override float Show(bool reset, bool refresh, IEnumerable<IGuiScreen> subscreens)
        {
            // A reset returns the screen to a fresh state: table and search cleared, labels and
            // create-user button rebuilt, tabs reset, scroll back to the top and the sort back on
            // column 0.
            if (reset)
            {
                studentTable.Clear();
                searchField.ClearSearch();
                // Init reads Login.SelectedInstitution and UpdateCreateUserButton reads its
                // DataSource, so a selected institution is expected by the time a reset happens.
                Init();

                GetComponentInChildren<TabController>().Reset();
                studentTable.ResetScroll();
                studentTable.SortByColumn(0, true);
            }
            else if (refresh)
            {
                // refresh the currently selected tab
                OnTabChanged(tabs.GetSelectedTab());
            }

            gameObject.SetActive(true);

            return 0.0f;
        }

        public override string GetScreenNameKey()
        {
            return "screen.teacher";
        }

        public override MenuOption[] GetMenuOptions()
        {
            return new MenuOption[]
            {
                MenuOption.Read,
                MenuOption.ViewOwnStudent,
                MenuOption.DisplayArea,
                MenuOption.Logout,
                MenuOption.Exit
            };
        }

        /// <summary>
        /// Keyboard focus starts in the search field's input.
        /// </summary>
        public override Selectable GetFirstSelectable()
        {
            return searchField.GetInputField();
        }

        // --------

        private void OnInstitutionChanged(MonoBehaviour source, Institution inst)
        {
            // A null institution leaves the tabs and the button unchanged.
            if (inst == null)
            {
                return;
            }

            tabs.SetDirty();
            UpdateCreateUserButton(inst);
        }

        // --------

        private void Init()
        {
            tabs.SetTabText(0, LanguageManager.Instance.GetTextValue("teacher.tabs.students"));
            tabs.SetTabText(1, LanguageManager.Instance.GetTextValue("teacher.tabs.groups"));
            tabs.SetTabText(2, LanguageManager.Instance.GetTextValue("teacher.tabs.analysis"));
            tabs.SetTabText(3, LanguageManager.Instance.GetTextValue("teacher.tabs.reports"));

            Institution inst = Login.SelectedInstitution;
            UpdateCreateUserButton(inst);
        }

        // --------

        private void UpdateCreateUserButton(Institution institution)
        {
            string textKey;

            // Local institutions get a create label and any other data source an activate label;
            // the help asset key below uses the same data source name lowercased, e.g.
            // DataSource.Local gives "help.teacher.student.add.local".
            if (institution.DataSource == DataSource.Local)
            {
                textKey = "teacher.user.create";
            }
            else
            {
                textKey = "teacher.user.activate";
            }

            createUser.SetText("+");
            createUser.SetTextRight(LanguageManager.Instance.GetTextValue(textKey));
            createUser.ToggleIcon(false);

            // put instructions to the right of the button
            string assetKey = string.Format("help.teacher.student.add.{0}", institution.DataSource.ToString().ToLower());
            // The markdown trigger attached to the button loads that help asset for the current
            // data source.
            MarkdownFactory.Create(createUser.gameObject).TextAssetKey = assetKey;
        }

        // --------

        private void OnTabChanged(int index)
        {
            // Indices follow the labels set in Init: 0 students, 1 groups, 2 analysis, 3 reports;
            // any other index does nothing.
            switch (index)
            {
                case 2: // analysis
                    UpdateAnalysis();
                    break;
                case 0: // students
                    UpdateStudents();
                    break;
                case 1: // groups
                    groups.UpdateGroups();
                    break;
                case 3: // reports
                    reports.UpdateReports();
                    break;
            }
        }

        private void UpdateAnalysis()
        {
            analysis.Refresh();
        }

        /// <summary>
        /// Clears the table and the dropdown, then starts an asynchronous load, so the table stays
        /// empty until OnStudentsResult runs.
        /// </summary>
        private void UpdateStudents()
        {
            studentTable.Clear();

            // preserve the selected class if there was one
            InstitutionGroup selectedGroup = ddClass.GetTag<InstitutionGroup>();

            // remove current options and readd the default one
            ddClass.SetOptions(new Tuple<string, object>(LanguageManager.Instance.GetTextValue("teacher.filter.class"), null), true);

            // get all student data
            LoadingTask task = TaskFactory.Create("GuiTeacherMain.UpdateStudents");

            // On success the job stores the server's list in the carry under "stats", the key
            // OnStudentsResult reads; on failure only MarkJobFailed is called and no value is
            // stored.
            task.AddJob("GetUserStatsForInstitution", (t) => t.Server.GetUserStatsForInstitution(Login.SelectedInstitution.Id,
                "StatLongestWord-,MisreadWords-,UserInstitutions,ApplicationUser-,AuthorizedAt-,UserConsents-,InstitutionGroupUsers[InstitutionGroup],**",
                    (List<UserStats> r, System.Net.HttpStatusCode s) => t.MarkJobComplete("stats", r, s),
                    (RequestError e, System.Net.HttpStatusCode s) => t.MarkJobFailed()));

            // when students are loaded, update the gui
            task.SetOnComplete(OnStudentsResult);
            // The class chosen before the reload travels with the task so OnStudentsResult can
            // restore it after the dropdown is rebuilt.
            task.GetCarry().SetValue("class", selectedGroup);

            // The task is handed to whoever handles StartLoading, and this method returns right
            // away.
            EventManager.TriggerEvent(global::EventManager.Event.StartLoading, this, task);
        }

        /// <summary>
        /// Caches the list in userStats, which OnStudentsChanged later passes to the analysis; the
        /// reports and table are filled only while an institution is selected.
        /// </summary>
        private void UpdateStudents(List<UserStats> students)
        {
            userStats = students;

            if (Login.SelectedInstitution != null)
            {
                // initialise reports with new environment
                reports.SetEnvironment(userStats.Select((us) => us.User));

                // populate gui table
                SessionUtils.PopulateUsersTable(userStats, Login, Server, Culture, MarkdownFactory, studentTable, true, true, OnStudentsChanged, OnStudentClicked);

                // Filters are reapplied after populating so the current search text, class and
                // hidden toggle take effect on the new rows.
                UpdateTableToFilters();
            }
        }

        private void OnStudentClicked(UserStats stats)
        {
            EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this, TransitionShowStudent(stats.User));
        }

        /// <summary>
        /// Called back by the table after a student's data changes; the analysis gets the full
        /// cached list, not just the changed user, and the filters rerun on the updated rows.
        /// </summary>
        private void OnStudentsChanged(UserStats user)
        {
            analysis.SetStudents(userStats);
            UpdateTableToFilters();
        }

        private void OnStudentsResult(LoadingCarry carry, bool success)
        {
            // Unity's overloaded equality reports a destroyed component as null, so a result
            // arriving after this screen was destroyed stops here.
            if (this == null)
            {
                return; // not our screen anymore?
            }

            List<UserStats> stats = carry.GetValue<List<UserStats>>("stats");

            // On failure or a missing result the table and dropdown stay as UpdateStudents left
            // them: cleared, with only the default class option.
            if (!success || stats == null)
            {
                return;
            }

            // fill our class dropdown
            IEnumerable<Tuple<string, object>> options = new List<Tuple<string, object>> { new Tuple<string, object>(LanguageManager.Instance.GetTextValue("teacher.filter.class"), null) };
            // Distinct relies on InstitutionGroup's equality; for students in groups {A, B} and
            // {B}, the options become the default entry with a null tag, then A and B ordered by
            // name.
            IEnumerable<InstitutionGroup> allgroups = stats.SelectMany((u) => u.User.InstitutionGroups).Distinct();
            options = options.Concat(allgroups.OrderBy((g) => g.Name).Select((g) => new Tuple<string, object>(GetNameSafe(g), g)));
            ddClass.SetOptions(options, true);
            ddClass.SetValueByTag(carry.GetValue<InstitutionGroup>("class")); // restore any previously selected class

            // update gui
            UpdateStudents(stats);

            // update analysis (but we don't show this, to allow user to change class filter)
            analysis.SetStudents(stats);
        }

        // --------

        private string GetNameSafe(InstitutionGroup group)
        {
            // Groups with a null or empty name show a localized placeholder; the ordering in
            // OnStudentsResult still uses the raw Name.
            if (string.IsNullOrEmpty(group.Name))
            {
                return LanguageManager.Instance.GetTextValue("institution.group.noname");
            }
            else
            {
                return group.Name;
            }
        }

        // --------

        private void UpdateTableToFilters()
        {
            // Filter the current table by all filters

            string s = searchField.Text;
            // A null tag means the default entry is selected, so every row passes the class
            // filter.
            InstitutionGroup filterClass = ddClass.GetTag<InstitutionGroup>();
            IEnumerable<int> filterClassRows = studentTable.SearchTable<UserStats>((us)
                => filterClass == null || us.User.InstitutionGroups.Any((g) => g.Equals(filterClass))
            );

            // Free-text matching is left to the table's own search.
            IEnumerable<int> filterStringRows = studentTable.SearchTable(s);
            // A row passes if the student is visible, or any row passes while the toggle is "on".
            IEnumerable<int> filterHiddenRows = studentTable.SearchTable<UserStats>((us) => us.IsVisible
                || showHiddenStudents.GetState().Equals("on"));


            // Only rows in all three sets stay active: if search matches rows 0, 1 and 2, the
            // hidden filter 0 and 2, and the class filter 2 and 3, only row 2 shows.
            studentTable.SetRowsActive(filterStringRows.Intersect(filterHiddenRows).Intersect(filterClassRows));
        }
    }
}
