/*
 * Displays a user's reading profile: a graph of session groups over time, a table of the most
 * common attention types, the longest fixations, problem words and problem word types, each row
 * opening a replay screen when clicked. Three dropdowns (book, time grouping, chain) filter the
 * session list. When sessions are needed, a LoadingTask runs three jobs in a fixed order: fetch
 * the sessions only if none are cached, compute the filtered subset, then request stats for that
 * subset. Its completion callback stores the full list, rebuilds the dropdowns and redraws every
 * table from the stats. The allowUpdate flag, shared by all handlers, silences the dropdown
 * callbacks while options or values are being set from code, so rebuilding one dropdown does not
 * start another refresh.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Net;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Screen;
using static SytaRen.Screen.GuiReplay;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SytaRen.Table;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using SmartLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using System.Collections.Generic;
using SytaRen.Utilities;

namespace SytaRen
{
    /// <summary>
    /// SetUser has to be called before the component is enabled with no cached sessions, because
    /// the fetch job reads user.Id.
    /// </summary>
    public class GuiProfileArea : MonoBehaviour
    {
        [SerializeField] private DRASATORComboButton bClear = null;

        /// <summary>
        /// Each option's tag is a book Id; the leading "all books" option has a null tag, which
        /// GetTag reads as 0.
        /// </summary>
        [SerializeField] private TMP_Dropdown ddBooks = null;
        /// <summary>
        /// The index selects the grouping used by GetAbstractionName and GetSessionInfoGroupTitle:
        /// 0 per session time, 1 week, 2 month, 3 year.
        /// </summary>
        [SerializeField] private TMP_Dropdown ddAbstraction = null;
        /// <summary>
        /// Tags are chain Ids; index 0 is the "no chain" entry, whose tag is null.
        /// </summary>
        [SerializeField] private TMP_Dropdown ddChains = null;
        [SerializeField] private MultiGraph graph = null;

        [SerializeField] private TMP_Text attentionsHeader = null;
        [SerializeField] private TMP_Text attentionsSubtitle = null;
        [SerializeField] private TableLayoutGroup attentionsTable = null;
        [SerializeField] private GuiAttention attentionPrefab = null;
        [SerializeField] private TMP_Text tableTextPrefab = null;

        [SerializeField] private TMP_Text wordsHeader = null;
        [SerializeField] private TMP_Text wordsSubtitle = null;
        [SerializeField] private TableLayoutGroup wordsTable = null;
        [SerializeField] private GuiCircleNumber circleNumberPrefab = null;

        [SerializeField] private TMP_Text pwHeader = null;
        [SerializeField] private TMP_Text pwSubtitle = null;
        [SerializeField] private TableView pwTable = null;

        [SerializeField] private TMP_Text pwtHeader = null;
        [SerializeField] private TMP_Text pwtSubtitle = null;
        [SerializeField] private TableView pwtTable = null;

        // ReSharper disable once MemberCanBePrivate.Global
        private User user;

        /// <summary>
        /// Full session list from the last load or SetSessions call; null only until the first of
        /// these, and never filtered by the dropdowns.
        /// </summary>
        private IEnumerable<SessionInfo> infos;

        // state machine
        private bool firstUpdate = true; // flag that is set to false after first wave of user profile data has been loaded
        /// <summary>
        /// Cleared while dropdown options or values are changed from code, because setting
        /// TMP_Dropdown.value fires onValueChanged and would otherwise run the handlers and start
        /// extra loads.
        /// </summary>
        private bool allowUpdate = true;

        /// <summary>
        /// Every click in this view goes through here, so each replay is pushed onto the screen
        /// stack on top of the profile.
        /// </summary>
        [ScreenTransition]
        // ReSharper disable once MemberCanBePrivate.Global
        public static ScreenTransition TransitionShowReplay(ReplayArguments args)
        {
            return ScreenTransition.CreatePushTransition<GuiReplay, ReplayArguments>(args);
        }

        [Inject]
        public EventManager EventManager { private get; set; }

        [Inject]
        // ReSharper disable once UnusedAutoPropertyAccessor.Local // it's injected dependency
        public System.Globalization.CultureInfo Culture { private get; set; }

        [Inject]
        public ILoginManager Login { private get; set; }

        [Inject]
        public IServerAPI Server { private get; set; }

        [Inject]
        public LoadingTask.Factory TaskFactory { private get; set; }

        #region MonoBehaviour methods

        /// <summary>
        /// In Unity, OnEnable runs before Start on the first activation, so the first dropdown
        /// build in OnEnable happens before these listeners are attached.
        /// </summary>
        private void Start()
        {
            bClear.OnClick.AddListener(OnClearDropdownsClicked);

            ddBooks.onValueChanged.AddListener(OnDropdownBooksChanged);
            ddAbstraction.onValueChanged.AddListener(OnDropdownAbstractionChanged);
            ddChains.onValueChanged.AddListener(OnDropDownChainsChanged);

            // store dropdowns default labels
            bClear.SetText(LanguageManager.Instance.GetTextValue("main.clear"));
            bClear.ToggleIcon(false);
            // The order of this localized array has to match the cases 0 to 3 in the two
            // abstraction switches.
            ddAbstraction.SetOptions(LanguageManager.Instance.GetTextArray("student.profile.filter.abst"));

            attentionsHeader.text = LanguageManager.Instance.GetTextValue("student.profile.attentions.header");
            attentionsSubtitle.text = LanguageManager.Instance.GetTextValue("student.profile.attentions.subtitle");
            wordsHeader.text = LanguageManager.Instance.GetTextValue("student.profile.words.header");
            wordsSubtitle.text = LanguageManager.Instance.GetTextValue("student.profile.words.subtitle");
            pwHeader.text = LanguageManager.Instance.GetTextValue("student.profile.pw.header");
            pwSubtitle.text = LanguageManager.Instance.GetTextValue("student.profile.pw.subtitle");
            pwtHeader.text = LanguageManager.Instance.GetTextValue("student.profile.pwt.header");
            pwtSubtitle.text = LanguageManager.Instance.GetTextValue("student.profile.pwt.subtitle");
        }

        private void Update()
        {
        }

        /// <summary>
        /// With cached sessions, the refresh reuses them and skips the fetch job; with a cached
        /// empty list it draws empty stats and makes no request.
        /// </summary>
        private void OnEnable()
        {
            // With no sessions set yet, this builds the dropdowns from an empty list, and the
            // refresh below fetches the sessions from the server.
            bool fetchSessions = infos == null;
            if (infos == null)
            {
                SetSessions(null);
            }

            UpdateToFilters(fetchSessions ? null : infos);
            UpdateClearButtonVisibility();
        }

        private void OnDisable()
        {
        }

        #endregion

        #region public api

        public void SetUser(User user)
        {
            this.user = user;
        }

        /// <summary>
        /// A null argument is stored as an empty array, so infos is never null after this call;
        /// both dropdowns are rebuilt from the full list.
        /// </summary>
        public void SetSessions(IEnumerable<SessionInfo> data)
        {
            data = data ?? new SessionInfo[0];

            infos = data;

            UpdateDropdownBooks(data);
            UpdateDropdownChains(data);
        }

        #endregion

        #region dropdowns management

        /// <summary>
        /// Lists each book once by Id, skipping books with no metadata, sorted by title. The
        /// current selection is kept by its tag rather than its index, so adding or removing books
        /// does not move it.
        /// </summary>
        private void UpdateDropdownBooks(IEnumerable<SessionInfo> data)
        {
            allowUpdate = false;
            var booksOrdered = LINQExtensions.DistinctBy(data.Select(s => s.Book)
                , b => b.Id)
                .Where(b => b.Metadata != null)
                .OrderBy(b => b.Metadata.Title);

            // Read before SetOptions replaces the options, so the previous selection can be
            // restored afterwards.
            var curValue = ddBooks.GetTag<long>();

            var books = new List<Tuple<string, object>>();
            books.Add(new Tuple<string, object>(LanguageManager.Instance.GetTextValue("student.profile.filter.allbooks"), null));
            books.AddRange(booksOrdered.Select(b => new Tuple<string, object>(b.Metadata.Title, b.Id)));

            ddBooks.SetOptions(books);

            // If the selected book is not in the new list, the result depends on SetValueByTag.
            if (curValue > 0) //0 is a dud "all books" tag
            {
                ddBooks.SetValueByTag(curValue);
            }
            else
            {
                ddBooks.value = 0;
            }
            allowUpdate = true;
        }

        /// <summary>
        /// Only completed sessions with a chain contribute options, each chain once by Id, ordered
        /// by Id, with its title in quotes.
        /// </summary>
        private void UpdateDropdownChains(IEnumerable<SessionInfo> data)
        {
            allowUpdate = false;
            long curValue = ddChains.GetTag<long>();

            // this only considers plans that have been completed
            var chainDescriptions = new List<Tuple<string, object>>();
            chainDescriptions.Add(new Tuple<string, object>(LanguageManager.Instance.GetTextValue("student.profile.filter.chain"), null));
            IEnumerable<Tuple<string, object>> chains = LINQExtensions.DistinctBy(data.Where(s => s.IsCompleted)
                .Select(s => s.ChainInfo)
                .Where(c => c != null)
                , c => c.Id)
                .OrderBy(c => c.Id)
                .Select(c => new Tuple<string, object>(string.Format("\"{0}\"", c.Title), c.Id));

            chainDescriptions.AddRange(chains);

            ddChains.SetOptions(chainDescriptions);
            // The selection is restored by chain Id, in the same way as the book dropdown.
            if (curValue > 0)
            {
                ddChains.SetValueByTag(curValue);
            }
            else
            {
                ddChains.value = 0;
            }
            allowUpdate = true;
        }

        /// <summary>
        /// Choosing a book narrows the chain options to sessions that pass both current filters,
        /// then reloads the stats.
        /// </summary>
        private void OnDropdownBooksChanged(int index)
        {
            if (!allowUpdate) {
                return;
            }

            // The chain options are rebuilt before the stats refresh, so that the refresh reads
            // the restored chain selection.
            UpdateDropdownChains(GetSessionSubset(infos));
            UpdateToFilters(infos);
            UpdateClearButtonVisibility();
        }

        /// <summary>
        /// There is no allowUpdate check here; UpdateToFilters still returns early while the flag
        /// is cleared.
        /// </summary>
        private void OnDropdownAbstractionChanged(int index)
        {
            UpdateToFilters(infos);
            UpdateClearButtonVisibility();
        }

        /// <summary>
        /// Mirrors the book handler: choosing a chain narrows the book options to the current
        /// subset.
        /// </summary>
        private void OnDropDownChainsChanged(int index)
        {
            if (!allowUpdate) {
                return;
            }
            UpdateDropdownBooks(GetSessionSubset(infos));
            UpdateToFilters(infos);
            UpdateClearButtonVisibility();
        }

        #endregion

        private void UpdateClearButtonVisibility()
        {
            bool anyDropdownChanged = ddBooks.value > 0 || ddAbstraction.value > 0 || ddChains.value > 0;
            // Only the alpha changes, so the button is faded out rather than disabled; it is
            // visible when any dropdown is off its first entry.
            bClear.SecureComponent<CanvasGroup>().alpha = anyDropdownChanged ? 1 : 0;
        }

        /// <summary>
        /// Both dropdowns are rebuilt from the full list first, so that options removed by
        /// cross-filtering come back before the values are reset.
        /// </summary>
        private void OnClearDropdownsClicked()
        {
            UpdateDropdownBooks(infos);
            UpdateDropdownChains(infos);

            // The three resets are guarded, so a single refresh runs below instead of one per
            // dropdown.
            allowUpdate = false;
            ddBooks.value = 0;
            ddAbstraction.value = 0;
            ddChains.value = 0;
            allowUpdate = true;

            UpdateToFilters(infos);
            UpdateClearButtonVisibility();
        }

        /// <summary>
        /// Returns a deferred query. The book tag is read again each time the query is enumerated,
        /// while the chain Id is fixed when this method runs, so a later book change alters an
        /// already stored subset.
        /// </summary>
        private IEnumerable<SessionInfo> GetSessionSubset(IEnumerable<SessionInfo> curSessions)
        {
            if (curSessions == null)
            {
                return new SessionInfo[0];
            }

            // Hidden sessions are always excluded, even when no filter is set.
            var subset = curSessions.Where(s => !s.Hidden);
            if (ddBooks.GetTag<long>() > 0)
            {
                subset = subset.Where(s => s.BookId == ddBooks.GetTag<long>());
            }

            // The chain filter tests the selected index rather than the tag, and it keeps only
            // completed sessions of that chain.
            if (ddChains.value > 0)
            {
                long chainId = ddChains.GetTag<long>();
                subset = subset.Where(s => s.IsCompleted && s.ChainInfo != null && s.ChainInfo.Id == chainId);
            }

            return subset;
        }

        /// <summary>
        /// A null argument means "fetch from the server". A non-empty list is copied into the task
        /// so the fetch job is skipped. An empty list draws empty stats without any request.
        /// </summary>
        private void UpdateToFilters(IEnumerable<SessionInfo> sessions)
        {
            if (!allowUpdate) {
                return;
            }

            if (sessions == null || sessions.Count() > 0)
            {
                // The fetch job runs only when the carry has no "infos" entry. The subset job
                // reads "infos" from the carry, and the stats job sends the Ids of "subset". The
                // stats job counts as a success only on HTTP 200, and an error callback fails the
                // task.
                LoadingTask task = TaskFactory.Create("GuiProfileArea.UpdateToFilters")
                    .AddConditionalJob("GetSessionInfos", t => !t.GetCarry().ContainsKey("infos"), t =>
                        t.Server.GetSessionInfosForUsers(
                        new long[] { user.Id },
                        Login.SelectedInstitution.Id,
                        false,
                        null,
                        (r, s) => t.MarkJobComplete("infos", r, s)
                        ))
                    .AddJob("FindSubset", FindSubsetFromSessions)
                    .AddJob("GetSessionStats", t => t.Server.GetSessionStats(
                        t.GetCarry().GetValue<IEnumerable<SessionInfo>>("subset").Select(s => s.Id),
                        (r, s) => t.MarkJobComplete("stats", r, s == HttpStatusCode.OK),
                        (e, s) => t.MarkJobFailed()
                    ))
                    .SetOnComplete(OnLoadingComplete);

                // ToList is needed because FindSubsetFromSessions and OnLoadingComplete read
                // "infos" as a List<SessionInfo>.
                if (sessions != null && sessions.Count() > 0)
                {
                    task.GetCarry().SetValue("infos", sessions.ToList());
                }

                // The task is handed to whatever listens for StartLoading; this component only
                // receives OnLoadingComplete.
                EventManager.TriggerEvent(global::EventManager.Event.StartLoading, this, task);
            }
            else
            {
                UpdateToFiltersStats(new SessionStats());
            }
        }

        /// <summary>
        /// Runs as the task's middle job, between the session fetch and the stats request, and
        /// applies the dropdown state at that moment.
        /// </summary>
        private void FindSubsetFromSessions(LoadingTask task)
        {
            LoadingCarry carry = task.GetCarry();
            IEnumerable<SessionInfo> subset = GetSessionSubset(carry.GetValue<List<SessionInfo>>("infos"));
            carry.SetValue("subset", subset);
            task.MarkJobSuccess();
        }

        /// <summary>
        /// On failure, infos and the dropdowns are left unchanged and every table is drawn from
        /// empty stats.
        /// </summary>
        private void OnLoadingComplete(LoadingCarry carry, bool success)
        {
            if (success)
            {
                // SetSessions rebuilds both dropdowns from the full list before the tables are
                // drawn, and keeps the selections by tag.
                SetSessions(carry.GetValue<List<SessionInfo>>("infos"));
                SessionStats stats = carry.GetValue<SessionStats>("stats");
                UpdateToFiltersStats(stats);
            }
            else
            {
                UpdateToFiltersStats(new SessionStats());
            }
        }

        /// <summary>
        /// Shows only sessions whose Ids appear in stats.Source, so the graph always matches the
        /// sessions the stats were computed for. Stats are drawn even when infos is null.
        /// </summary>
        private void UpdateToFiltersStats(SessionStats stats)
        {
            if (!allowUpdate) {
                return;
            }

            if (stats == null)
            {
                stats = new SessionStats();
            }

            // Sessions are then grouped by the key for the current abstraction, and the groups are
            // ordered by the start time of their first session.
            IEnumerable<SessionInfo> subset = infos?.Where(i => stats.Source.Contains(i.Id)) ??
                                              new SessionInfo[0];

            // update graph
            var grouped = subset.GroupBy(GetAbstractionName)
                .OrderBy(g => g.First().GlobalStartTime).ToList();

            int itemsPerPage = graph.GetComponentInChildren<Paginator>().GetItemsPerPage();
            // The groups fill the last slots of a page: with 10 items per page and 3 groups, the
            // first group is at x = 7 and the last is at itemsPerPage - 1.
            int[] xValues = PrimitiveUtils.Range(itemsPerPage - grouped.Count, itemsPerPage - 1);

            graph.Clear();
            var legends = new List<string>();
            legends.Add(LanguageManager.Instance.GetTextValue("student.profile.graph.swpm"));
            legends.Add(LanguageManager.Instance.GetTextValue("student.profile.graph.pwpm"));
            graph.SetLegends(
                LanguageManager.Instance.GetTextValue("student.profile.graph.legendwords"),
                LanguageManager.Instance.GetTextValue("student.profile.graph.legenderror"),
                legends.ToArray());

            for (int i = 0; i < grouped.Count; i++)
            {
                var group = grouped[i];

                // A click on a point replays the first session of its group.
                Action onClick = () =>
                {
                    EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this,
                        TransitionShowReplay(new ReplayArguments(group.First().Id)));
                };

                // Seen WPM is averaged over eye-tracked sessions only, while presented WPM uses
                // every session; AverageSafe is given 0 as the fallback.
                float avgSwpm = group.Where(s => s.IsEyeTracked).AverageSafe(s => s.SeenWPM, 0);
                float avgPwpm = group.AverageSafe(s => s.PresentedWPM, 0);
                var wpmValues = new List<float>();
                wpmValues.Add(avgSwpm);
                wpmValues.Add(avgPwpm);
                // The word value plotted is the sum of presented words in the group, not a
                // per-session average.
                float avgWords = group.Sum(s => s.PresentedWordsCount);
                float avgErrate = group.AverageSafe(s => SessionUtils.GetFractionMisread(s, stats), 0);
                string xTitle = GetSessionInfoGroupTitle(group);
                graph.AddPoint(xValues[i], xTitle, avgWords, wpmValues.ToArray(), avgErrate, onClick);
            }

            // Only on the first drawing is series index 1 (the second legend entry) hidden; later
            // refreshes leave its toggle state alone.
            if (firstUpdate) graph.ToggleDot(1, false);

            // UPDATE ATTENTIONS
            attentionsTable.transform.Clear();
            // At most six attention types are listed, in the order returned by GetAttentionCounts.
            var attentions = SessionUtils.GetAttentionCounts(stats)
                .Take(6)
                .ToList();

            for (int i = 0; i < attentions.Count; i++)
            {
                var att = attentions[i];
                // Clicking a type replays the first attention of that type within the
                // stats.Attentions entry that WithMostAttentions picks.
                long index = SessionUtils.WithMostAttentions(stats, att.Item1);
                Attention firstOfType = stats.Attentions[index]
                    .Where(a => a.TypeId == att.Item1).First();
                Action onClick = () => OnAttentionTypeClicked(firstOfType);

                GuiAttention p = Instantiate(attentionPrefab);
                p.SetAttentionPattern(att.Item1);
                p.onClick.AddListener(onClick.Invoke);
                TableLayoutUtils.PlaceInCell(i, 0, p, attentionsTable);

                // key
                string name = SessionUtils.GetAttentionTypeLocalizedName(att.Item1);
                TMP_Text key = TableLayoutUtils.WriteToCellPrefab(i, 1, 1, 1, name, tableTextPrefab, attentionsTable,
                    onClick);

                // value
                TMP_Text value = TableLayoutUtils.WriteToCellPrefab(i, 2, 1, 1, att.Item2.ToString(),
                    tableTextPrefab, attentionsTable, onClick);
                value.color = DRASATORConstants.COLOR_PROFILE_NUMBER;

                // resize 
                LayoutElement layout = key.GetComponent<LayoutElement>();
                // The pattern icon is made square, with the preferred height of the name cell,
                // when that cell has a LayoutElement.
                if (layout != null)
                {
                    p.SetPreferredSize(layout.preferredHeight, layout.preferredHeight);
                }
            }

            // UPDATE WORDS
            wordsTable.transform.Clear();
            wordsTable.SetColumnWeak(1);

            // Only fixations tied to a word are kept: the five longest, by duration.
            var fixations = stats.LongestFixations
                .Where(f => f.WordIndex.HasValue)
                .OrderByDescending(f => f.Duration)
                .Take(5)
                .ToList();

            for (int i = 0; i < fixations.Count && i < 5; i++)
            {
                var fix = fixations[i];
                GuiCircleNumber icn = Instantiate(circleNumberPrefab);
                TableLayoutUtils.SetPreferredSize(30, 30, icn);
                icn.SetNumber(i + 1);
                // The top three ranks get the gold circle background.
                if (i < 3)
                {
                    icn.SetCircleSprite(Resources.Load<Sprite>("Sprites/bg_rounded_big_gold"));
                }
                ReplayArguments args = new ReplayArguments(fix.SessionId)
                {
                    Description = "Long Fixation: " + fix.Word
                };

                // The highlight starts at the matching fixation's start time in the replayed
                // session, or at 0 when no fixation has that index, and it marks the fixation's
                // word.
                args.AddHighlightDynamic(
                    SessionUtils.GetAttentionTypeLocalizedName(3),
                    s => s.GetFixations().FirstOrDefault(f => f.Index == fix.FixationIndex)?.StartTime ?? 0,
                    s => fix.WordIndex
                );

                Action showReplay = () => EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this,
                    TransitionShowReplay(args));

                TableLayoutUtils.PlaceInCell(i, 0, icn, wordsTable);
                TableLayoutUtils.WriteToCellPrefab(i, 1, 1, 1, fix.Word, tableTextPrefab, wordsTable,
                    showReplay);

                TMP_Text text = TableLayoutUtils.WriteToCellPrefab(i, 2, 1, 1, fix.Duration.ToLocalString(2, Culture), tableTextPrefab,
                    wordsTable,
                    showReplay);
                text.color = DRASATORConstants.COLOR_PROFILE_NUMBER;
            }

            // UPDATE PROBLEM WORDS
            var problemWords = stats.WordProblemEvidences
                .Where(wpe => wpe.Evidence.Any(t => subset.Any(s => s.Id == t.First)))
                .OrderByDescending(wpe => wpe.Evidence.Count)
                .ToList();

            pwTable.Clear();
            // Built once here and captured by every problem-word click, so the replay is limited
            // to the sessions shown.
            long[] validSessionIds = subset.Select(s => s.Id).ToArray();
            for (int i = 0; i < problemWords.Count; i++)
            {
                var word = problemWords[i];
                // Rows are ordered by evidence across all sessions, but the number shown counts
                // only evidence from the displayed subset.
                int count = word.Evidence.Where(t => subset.Any(s => s.Id == t.First)).Count();
                string countText = count.ToString();
                // subset.First() is safe at this point, because a row exists only if one of its
                // evidence entries matched a session in the subset.
                Action onClick = () => OnWordProblemClicked(subset.First().UserId, word, validSessionIds);
                pwTable.WriteInCell(i, 0, word.Word, onClick);
                TMP_Text valueText = pwTable.WriteInCell(i, 1, countText, onClick);
                valueText.color = DRASATORConstants.COLOR_PROFILE_NUMBER;
            }

            // UPDATE WORD TYPES
            var wts = WordTypeUtils.GetAll().ToList();
            // For each word type, this collects the problem words that belong to it; a word can
            // count toward several types.
            var wte = wts.Select(wt => problemWords.Where(pw => wt.ContainsWord(pw.Word))).ToList();
            pwtTable.Clear();
            int rowIndex = 0;
            for (int i = 0; i < wts.Count; i++)
            {
                // Types without problem words are skipped, and rowIndex keeps the table rows
                // contiguous.
                if (wte[i].Count() == 0) continue;
                // The loop variable of a for statement is shared by every iteration in C#, so the
                // closure below needs its own copy.
                int finalI = i;
                string wtName = wts[i].GetLocalizedName();
                // This counts all evidence of the type's words, unlike the problem-word rows,
                // which count only the subset.
                string wtCount = wte[finalI].Sum(e => e.Evidence.Count).ToString();
                Action wtAction = () => OnWordTypeProblemClicked(wts[finalI], wte[finalI]);
                pwtTable.WriteInCell(rowIndex, 0, wtName, wtAction);
                TMP_Text valueText = pwtTable.WriteInCell(rowIndex, 1, wtCount, wtAction);
                valueText.color = DRASATORConstants.COLOR_PROFILE_NUMBER;
                rowIndex++;
            }

            firstUpdate = false;
        }

        /// <summary>
        /// The per-session case labels the point from its one session; the other cases pair a
        /// period label with the number of sessions in the group.
        /// </summary>
        private string GetSessionInfoGroupTitle(IGrouping<string, SessionInfo> group)
        {
            string countFormat = LanguageManager.Instance.GetTextValueFormatted("student.profile.graph.countformat", group.Count());
            switch (ddAbstraction.value)
            {
                case 0:
                    return SessionUtils.GetMultilineText(group.First(), Culture);

                case 1:
                    // The key built by GetAbstractionName case 1 is "<year> <week>", so token 0 is
                    // the year and token 1 the week number.
                    var weekTokens = group.Key.Split(' ');
                    var weekText = LanguageManager.Instance.GetTextValueFormatted("student.profile.graph.weekformat", weekTokens[0], weekTokens[1]);
                    return SessionUtils.GetMultilineText(weekText, countFormat);

                case 2:
                    var monthText = group.First().GlobalStartTime.ToString("MMMM yyyy", Culture).ToTitleCase();
                    return SessionUtils.GetMultilineText(monthText, countFormat);

                case 3:
                    string yearText = group.First().GlobalStartTime.LocalDateTime.Year.ToString();
                    return SessionUtils.GetMultilineText(yearText, countFormat);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the grouping key. Values outside 0 to 3 give a null key, which GroupBy accepts,
        /// so all sessions fall into one group.
        /// </summary>
        private string GetAbstractionName(SessionInfo info)
        {
            var dformat = Culture.DateTimeFormat;
            var cal = dformat.Calendar;
            var dt = info.GlobalStartTime.LocalDateTime;
            switch (ddAbstraction.value)
            {
                case 0:
                    // Sessions are grouped by their long time-of-day string, so each normal
                    // session gets its own point.
                    return dt.ToLongTimeString();

                case 1:
                    // The week number follows the injected culture's calendar, week rule and first
                    // day of the week.
                    return string.Format("{0} {1}", dt.Year, cal.GetWeekOfYear(dt, dformat.CalendarWeekRule, dformat.FirstDayOfWeek));

                case 2:
                    return dt.ToString("yyyy MM");

                case 3:
                    return dt.Year.ToString();


                default:
                    return null;
            }
        }

        /// <summary>
        /// Opens the attention's session, starting at that attention, with that attention type
        /// switched on.
        /// </summary>
        private void OnAttentionTypeClicked(Attention att)
        {
            ReplayArguments args = new ReplayArguments(att.SessionId)
            {
                StartObject = att
            };
            args.ToggledAttentions.Add(att.TypeId);
            args.Description = "Attention Type: " + att.TypeId.ToString();
            EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this,
                TransitionShowReplay(args));
        }

        /// <summary>
        /// The replay is restricted to the sessions currently shown, through validSessionIds.
        /// </summary>
        private void OnWordProblemClicked(long userId, SessionStats.WordProblemEvidence word, long[] validSessionIds)
        {
            string locWpHeader = LanguageManager.Instance.GetTextValue("student.profile.pw.header");
            string locWPDisplay = string.Format("{0} ({1})", locWpHeader, word.Word);

            ReplayArguments args =
                new ReplayArguments(userId, word.Word, 10, 0, validSessionIds)
                {
                    Description = "Problem Word: " + word.Word
                };
            args.AddHighlight(locWPDisplay, 0, -1);
            EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this,
                TransitionShowReplay(args));
        }

        /// <summary>
        /// The evidence of all the type's problem words is grouped by session Id, and the session
        /// with the most entries is replayed. A row exists only for types with problem words, so
        /// First() has a group.
        /// </summary>
        private void OnWordTypeProblemClicked(IWordType wt, IEnumerable<SessionStats.WordProblemEvidence> wtps)
        {
            var orderedWps = wtps.SelectMany(p => p.Evidence).GroupBy(t => t.First).OrderByDescending(g => g.Count()).ToList();
            // Second holds the word indices within that session to highlight.
            var indices = orderedWps.First().Select(t => t.Second);
            string description = wt.GetLocalizedName();
            StartHighlightReplay(orderedWps.First().Key, indices, description, wt.GetName());
        }

        /// <summary>
        /// The second argument is passed as the title shown on every highlight, and the fourth goes
        /// only into Description.
        /// </summary>
        private void StartHighlightReplay(long sessionId, IEnumerable<int> wordIndices, string title, string description)
        {
            ReplayArguments args = new ReplayArguments(sessionId)
            {
                Description = "Problem Word Type: " + description
            };
            // The highlights are added in ascending word order. Each one starts at the first time
            // its word is shown and marks that word index.
            foreach (var i in wordIndices.OrderBy(i => i))
            {
                var ii = i;
                Func<ISessionData, float> min = d => d.GetFirstWordShowing(ii);
                args.AddHighlightDynamic(title, min, d => ii);
            }

            EventManager.TriggerEvent(global::EventManager.Event.InvokeTransition, this,
                TransitionShowReplay(args));
        }
    }
}
