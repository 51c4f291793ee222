/*
 * Plays back a recorded reading session, or a set of misread-word snippets cut from several
 * sessions, and keeps a book view, gaze scanpath, fixation bubbles, attention markers and session
 * events in step with the audio player's time. Loading runs as a job chain from AddAsyncJobs: the
 * session data lands in the loading carry under "data" and is copied into the shared
 * ReplayArguments, the mentioned users are fetched, and the first page image is preloaded;
 * ProcessResult then calls Initialize. Each frame, Update reads the player time and, when it moved
 * or a redraw was forced, replays the session events since the previous frame and redraws the
 * overlays. The shared state is args, guiBook (taken from the first subscreen in Show),
 * resolvedAttentions, curAttention, lastUpdateTime and forceUpdate, and args must already be set
 * when AddAsyncJobs, Show and ProcessResult run, because all three read it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using SytaRen.AttentionPatterns;
using SytaRen.AudioPlayer;
using SytaRen.Books;
using SytaRen.Cache;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.Services;
using SytaRen.TransferModel;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.EventValues;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.TransferModel.Utilities.Fixation;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;

using DG.Tweening;

using JetBrains.Annotations;

using SmartLocalization;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using Vectrosity;

using Zenject;

using static SytaRen.Extensions.UnityExtensions;
using static SytaRen.TransferModel.Session.SessionData;

namespace SytaRen.Screen
{
    /// <summary>
    /// Screen behind the replay and review tabs; its loading goes through AddAsyncJobs and
    /// ProcessResult, which end in Initialize with the filled ReplayArguments.
    /// </summary>
    public class GuiReplay : GuiScreen, IInitializable <GuiReplay.ReplayArguments>, IAsyncInitialization
    {
        /// <summary>
        /// Describes what to replay: either one session id or a snippet request. Loading later
        /// fills Data and Users, and Highlights, StartObject and ToggledAttentions tune where
        /// playback starts and what is shown.
        /// </summary>
        public class ReplayArguments
        {
            /// <summary>
            /// Query values that AddAsyncJobs passes unchanged to Server.GetSessionSnippetsMisread.
            /// </summary>
            public class SnippetRequest
            {
                public long UserId { get; set; }
                public string Word { get; set; }
                public int Limit { get; set; }
                public int Offset { get; set; }
                public long[] ValidSessionIds { get; set; }
            }
            
            /// <summary>
            /// A marked moment whose time and word index are computed from the session data by
            /// selectors, so they can be set before the data is loaded.
            /// </summary>
            public class Highlight
            {
                public string Title { get; set; }
                public Func <ISessionData, float> TimeSelector { get; set; }
                public Func <ISessionData, int?> WordIndexSelector { get; set; }

                /// <summary>
                /// Prints the selector delegates themselves, not their values; use ToString(data)
                /// to see the evaluated time and word index.
                /// </summary>
                public override string ToString ()
                {
                    return $"Highlight:[Title=\"{Title}\" Time={TimeSelector} WordIndex={WordIndexSelector}]";
                }

                /// <summary>
                /// Invokes both selectors against the given data, so this can only be used once
                /// session data exists.
                /// </summary>
                public string ToString ( ISessionData data )
                {
                    return $"Highlight:[Title=\"{Title}\" Time={TimeSelector ( data )} WordIndex={WordIndexSelector ( data )}]";
                }
            }

            /// <summary>
            /// -1 when built from the snippet constructor; AddAsyncJobs decides the mode by
            /// Snippets being non-null, not by this value.
            /// </summary>
            public long SessionId { get; set; }
            public SnippetRequest Snippets { get; set; }
            public string Description { get; set; }

            public List <Highlight> Highlights { get; private set; }
            /// <summary>
            /// Read by GoToStartObject, which handles null, a float time, an Attention, or a Tuple
            /// of Attention and note user id, and logs an error for any other type.
            /// </summary>
            public object StartObject { get; set; }
            /// <summary>
            /// When non-empty, Initialize passes these to attentionToggles.ToggleOnly instead of
            /// switching every toggle on.
            /// </summary>
            public List <long> ToggledAttentions { get; private set; }
            /// <summary>
            /// Set by CheckReplayNullData from the loading carry; null until loading succeeds.
            /// </summary>
            public ISessionData Data { get; set; }
            /// <summary>
            /// Keyed by user id; set by OnReplayUserResponse and used for note authors and the
            /// back-button name.
            /// </summary>
            public Dictionary <long, User> Users { get; set; }

            /// <summary>
            /// Creates both lists here so AddHighlight and ToggledAttentions can be used right
            /// after construction.
            /// </summary>
            public ReplayArguments ( long sessionId )
            {
                SessionId = sessionId;
                Highlights = new List <Highlight> ();
                ToggledAttentions = new List <long> ();
            }

            /// <summary>
            /// Chains to the session constructor with -1, so both lists exist as well.
            /// </summary>
            public ReplayArguments ( long userId, string word, int limit, int offset, long [] validSessionIds ) : this ( -1 )
            {
                Snippets = new SnippetRequest ()
                {
                    UserId = userId,
                    Word = word,
                    Limit = limit,
                    Offset = offset,
                    ValidSessionIds = validSessionIds
                };
            }

            /// <summary>
            /// Wraps the fixed values in selectors that ignore the session data.
            /// </summary>
            public void AddHighlight ( string title, float time, int wordIndex )
            {
                AddHighlightDynamic ( title, (s) => time, (s) => wordIndex );
            }

            public void AddHighlightDynamic ( string title, Func <ISessionData, float> timeSelector, Func <ISessionData, int?> wordSelector )
            {
                var highlight = new Highlight ();
                highlight.Title = title;
                highlight.TimeSelector = timeSelector;
                highlight.WordIndexSelector = wordSelector;
                Highlights.Add ( highlight );
            }

            /// <summary>
            /// True until both the data and the users jobs have succeeded; Update and Initialize do
            /// nothing while it holds.
            /// </summary>
            public bool IsMissingData ()
            {
                return Data == null || Users == null;
            }
        }

        #region Serialized Fields
        [SerializeField] private TabController tabController = null;
        [SerializeField] private GuiSessionReview reviewTab = null;

        [SerializeField] private AudioPlayerUI player = null;
        [SerializeField] private TMP_Text timeLabel = null;
        [SerializeField] private TMP_Text timeTotalLabel = null;

        [SerializeField] private AttentionIconHandler attIconHandler = null;
        [SerializeField] private EventIconHandler eventIconHandler = null;
        
        [SerializeField] private GuiTeacherHeader header = null;

        /// <summary>
        /// Area the book is fitted into, by aspect ratio in SetDisplayBook and by centre in Show.
        /// </summary>
        [SerializeField] private RectTransform bookMaxSize = null;
        /// <summary>
        /// Placed over the fitted book rect; SessionBookAreaToGlobal uses its screen rect as the
        /// frame for word and image rectangles.
        /// </summary>
        [SerializeField] private Image bookBorder = null;

        [SerializeField] private Image noAudioIcon = null;
        [SerializeField] private Image noGazeIcon = null;
        /// <summary>
        /// Its alpha doubles as state: ExecuteEvent treats any alpha above zero as the warning
        /// already showing.
        /// </summary>
        [SerializeField] private CanvasGroup headboxWarning = null;

        [SerializeField] private TMP_Text attentionsHeader = null;
        [SerializeField] private GuiAttentionToggles attentionToggles = null;
        /// <summary>
        /// While off, misread words are drawn in their normal colour even if marked.
        /// </summary>
        [SerializeField] private GuiAttentionToggleRow mistakesToggle = null;
        [SerializeField] private UserNoteArea attNoteArea = null;

        /// <summary>
        /// Both debug toggles are wired in Start under Configuration.DEBUG and hidden otherwise.
        /// </summary>
        [SerializeField] private Toggle toggleShowFixId = null;
        [SerializeField] private Toggle toggleShowFocusAtt = null;

        [SerializeField] private RectTransform fixationContainer = null;
        private Color cleanedScanpathColor = DRASATORConstants.COLOR_GOLDEN;

        /// <summary>
        /// Maps the fraction of a fixation's growth time to a bubble scale in DrawFixationBubbles.
        /// </summary>
        [SerializeField] private AnimationCurve fixationPointEase = null;
        [SerializeField] private HighlightControl highlightContainer = null;

        /// <summary>
        /// Holds hidden attentions in start-time order so they can be brought back through
        /// OnAttentionUndoHide.
        /// </summary>
        [SerializeField] private AttentionUndoStack attUndoStack = null;
        [SerializeField] private Toggle toggleCorrected = null;

        [SerializeField] private TMP_Text labelCorrected = null;
        #endregion

        #region Properties
        // Dependencies
        [Inject] public Configuration Configuration { private get; set; }
        [Inject] public IToast Toast { private get; set; }
        [Inject] public IScreenInfo ScreenInfo { private get; set; }
        [Inject] public GuiMenu GuiMenu { private get; set; }
        [Inject] public IServerAPI Server { private get; set; }
        [Inject] public ILoginManager Login { private get; set; }
        [Inject] public ServerImageResolver.Factory ImageFactory { private get; set; }
        [Inject] public MarkdownTrigger.Factory MarkdownFactory { private get; set; }
        [Inject] public IErrorLogger ExceptionLogger { private get; set; }
        /// <summary>
        /// Same factory type as ImageFactory; only LoadReplayFirstImage uses this one.
        /// </summary>
        [Inject] public ServerImageResolver.Factory ServerImageFactory { private get; set; }

        /// <summary>
        /// Pool of fixation point instances; DrawOverlays returns them all each redraw before
        /// DrawFixationBubbles takes new ones.
        /// </summary>
        private MonoCache prefabCache = null;

        /// <summary>
        /// The four lines are created lazily on first draw and destroyed in Update when the replay
        /// tab is not active.
        /// </summary>
        private VectorLine cleanedScanpathLine = null;
        private VectorLine rawScanpathLine = null;
        private VectorLine rectangleLine = null;
        private VectorLine highlightLine = null;

        /// <summary>
        /// Makes the next Update redraw even if the player time has not moved, e.g. after audio
        /// arrives or toggles change.
        /// </summary>
        private bool forceUpdate = false;
        /// <summary>
        /// Player time of the previous Update; sets the start of the event window, and zero makes
        /// PerformEvents rebuild the initial book, page and help state.
        /// </summary>
        private float lastUpdateTime = 0.0f;
        private ReplayArguments args = null;
        private GuiBook guiBook = null;

        private string fixationPointPrefab = "Instantiate/Replay/FixationPoint";
        /// <summary>
        /// Id of the session whose book is displayed; a SessionChange event only reloads the book
        /// when its id differs.
        /// </summary>
        private long lastSessionId = -1;

        // Attention
        private List <ResolvedAttention> resolvedAttentions = null;
        /// <summary>
        /// Attention currently framed on the book; MarkAttentionWord keeps it while its time span
        /// covers the player time.
        /// </summary>
        private ResolvedAttention curAttention = null;

        private readonly static Color MISREAD_COLOR = Color.red;
        private readonly static float FIXATION_START_SIZE = 0.25f;
        /// <summary>
        /// Seconds a fixation needs to reach full bubble scale, because DrawFixationBubbles divides
        /// the fixation's elapsed duration by it.
        /// </summary>
        private readonly static float FIXATION_MAX_SIZE = 2.0f;
        private readonly static float FIXATION_MAX_ALPHA = 0.75f;
        /// <summary>
        /// Seconds of lead-in before an attention's start when jumping to it.
        /// </summary>
        private readonly static float ATTENTION_CLICK_AHEAD = 1.0f;

        // Misc
        private bool isAwake = false;
        private bool isStarted = false;
        /// <summary>
        /// Turned off during Initialize so setting toggleCorrected.isOn there does not send a
        /// server update.
        /// </summary>
        private bool userInput = true;
        /// <summary>
        /// Set once the audio response for slot 0 arrives; until then the missing-audio icon stays
        /// hidden.
        /// </summary>
        private bool streamingEstablished = false;
        #endregion

        /// <summary>
        /// Fetches the MonoCache through SecureComponent so prefabCache exists before DrawOverlays
        /// uses it.
        /// </summary>
        private void Awake ( )
        {
            if (isAwake)
                return;

            prefabCache = this.SecureComponent <MonoCache>();
        }

        /// <summary>
        /// Safe to call more than once thanks to isStarted; Initialize calls it so the event
        /// subscriptions and listeners exist even before Unity's own Start.
        /// </summary>
        public void Start ( )
        {
            Awake();

            if (isStarted)
                return;

            // Each of these handlers checks isActiveAndEnabled or works on the current args, so
            // they run only on shown data.
            EventManager.SubscribeTo(EventManager.Event.OnAttentionPatternChange, ReflectToggleAttentions);
            EventManager.SubscribeTo <Attention>(EventManager.Event.OnAttentionChanged, (s, a) => SaveAttention(a));
            EventManager.SubscribeTo(EventManager.Event.OnAttentionUndoHide, OnAttentionUndoHide);
            EventManager.SubscribeTo <bool>(EventManager.Event.OnWordHover, OnWordHover);
            EventManager.SubscribeTo <int>(EventManager.Event.OnWordClicked, OnMisreadClicked);
            EventManager.SubscribeTo(EventManager.Event.OnWordAddClicked, (s, o) => OnWordAddClicked((int) o));
            EventManager.SubscribeTo(EventManager.Event.OnSessionEventClicked, (s, o) => OnSessionEventClicked(o as SessionEvent));
            // A new page shows different words, so the misread colouring is reapplied for the
            // visible range.
            EventManager.SubscribeTo(EventManager.Event.OnPageChanged, (s, o) => ColorMisreadWords());

            if (Configuration.DEBUG)
            {
                // Resetting lastUpdateTime to zero makes the next Update treat the time as changed
                // and replay the events from zero, redrawing the fixation labels.
                toggleShowFixId.onValueChanged.AddListener((b) => { lastUpdateTime = 0.0f; Update(); });
                // Rebuilds the attention icons because the focus toggle decides whether type 8
                // attentions are included.
                toggleShowFocusAtt.onValueChanged.AddListener(b => { CreateAttentions(); ReflectToggleAttentions(); });
            }
            else
            {
                toggleShowFixId.gameObject.SetActive(false);
                toggleShowFocusAtt.gameObject.SetActive(false);
            }

            attentionsHeader.text = LanguageManager.Instance.GetTextValue("replay.attentions.header");

            // Tab 0 is the replay view, tab 1 the session review.
            tabController.onTabChanged.AddListener(OnTabChanged);
            tabController.SetTabText(0, LanguageManager.Instance.GetTextValue("replay.tabs.replay"));
            tabController.SetTabText(1, LanguageManager.Instance.GetTextValue("replay.tabs.review"));

            attNoteArea.SetLocalization(LanguageManager.Instance.GetTextValue("replay.attentions.text.mine"),
                LanguageManager.Instance.GetTextValue("replay.attentions.text.placeholder"));
            attNoteArea.SubmitEvent.AddListener(SaveAttentionNote);
            // Focusing the note editor pauses playback so the attention stays on screen while
            // typing.
            attNoteArea.OnSelect.AddListener(s => player.Pause());

            mistakesToggle.onValueChanged.AddListener(OnMistakeTogglesClicked);
            mistakesToggle.SetText(LanguageManager.Instance.GetTextValue("student.profile.graph.legenderror"));
            mistakesToggle.SetIcons("att_readerror_small_default", "att_readerror_small_disabled");

            labelCorrected.SetTextSafe(LanguageManager.Instance.GetTextValue("replay.corrected"));
            toggleCorrected.onValueChanged.AddListener(ToggleCorrected);

            isStarted = true;
        }

        public void Update ( )
        {
            // guiBook is set in Show and Data/Users by loading; without both nothing can be drawn.
            if (guiBook == null || GetCurrentArguments ().IsMissingData ())
                return;

            // Check for space key
            if (Input.GetKeyUp(KeyCode.Space) && tabController.GetSelectedTab () == 0 && !attNoteArea.IsSelected() && !header.IsSelected())
            {
                if (player.CurrentState == PlayState.Playing)
                    player.Pause();
                else
                    player.Play();
            }

            if (args == null)
                return;

            float curTime = player.GetTime();

            // Overlays are drawn only on the replay tab with the menu closed.
            if (!GuiMenu.IsShowingMenu () && tabController.GetSelectedTab() == 0)
            {
                // A paused player keeps the same time, so no work is done unless forceUpdate was
                // set.
                if (!Mathf.Approximately(lastUpdateTime, curTime) || forceUpdate)
                {
                    forceUpdate = false;

                    // Header title and subtitle depend on which session is under the current time,
                    // which can change between snippets.
                    UpdateMetadata(curTime);

                    // Seeking backwards replays everything from zero, because events can only be
                    // applied forward. The lastTime == 0 block of PerformEvents rebuilds the starting
                    // book, page and help state.
                    if (curTime < lastUpdateTime)
                        PerformEvents(0f, curTime);
                    else
                        PerformEvents(lastUpdateTime, curTime);

                    // Runs after the events so the page and help state are current when word
                    // rectangles are looked up.
                    DrawOverlays(curTime);
                    
                    eventIconHandler.SetTime(curTime);

                    UpdateTimeLabel(timeLabel, GetCurrentArguments().Data.GetSessionTime(curTime));
                    UpdateTimeLabel(timeTotalLabel, GetCurrentArguments().Data.GetInfo(curTime).LengthSeconds);

                    // The icon shows only once the first audio response came back and the player
                    // still has no audio.
                    noAudioIcon.gameObject.SetActive(!player.HasData() && streamingEstablished);

                    long curSessionId = GetCurrentArguments().Data.GetInfo(curTime).Id;
                    // For snippets the scanpath mixes several sessions, so gaze counts only if a
                    // cluster belongs to the session at the current time.
                    bool hasGaze = GetCurrentArguments().Data.GetScanpath().Any(p => p.Parent.Id == curSessionId);
                    noGazeIcon.gameObject.SetActive(!hasGaze);
                }
            }
            else
            {
                // Forces a full redraw as soon as the replay tab is visible again.
                forceUpdate = true;

                // Protect the worst case of player not playing at all.
                VectorLine.Destroy(ref rawScanpathLine);
                VectorLine.Destroy(ref cleanedScanpathLine);
                VectorLine.Destroy(ref rectangleLine);
                VectorLine.Destroy(ref highlightLine);
            }

            // Stored on every frame, including frames without a redraw, so the next event window
            // starts here.
            lastUpdateTime = curTime;
        }

        /// <summary>
        /// Builds the header from the session at the given time: book title, then "start time,
        /// stars, survey answers" as subtitle.
        /// </summary>
        private void UpdateMetadata(float time)
        {
            var bookInfo = args.Data.GetInfo(time).Book;
            header.SetTitle(bookInfo.Metadata != null ? bookInfo.Metadata.Title : string.Empty);

            string stars = string.Empty;
            string answers = string.Empty;

            // The calibration stars are left empty when the session has no scanpath.
            if (!args.Data.GetScanpath().IsEmpty())
            {
                stars = DRASATORUtils.BuildStarString(args.Data.GetCalibrationResult(time), false);
            }

            var postSurvey = args.Data.GetSurveyAnswers(time);
            if (!postSurvey.IsEmpty())
            {
                answers = DRASATORUtils.BuildSurveyAnswerString(postSurvey);
            }
            else
            {
                answers = LanguageManager.Instance.GetTextValue("replay.subtitle.nosurvey");
            }

            // The session start time is shown in local time, formatted with the configured
            // culture.
            header.SetSubtitle($"{args.Data.GetInfo(time).GlobalStartTime.LocalDateTime.ToString(DRASATORConstants.TIMESTAMP_FORMAT_LOCALTIME, Configuration.LANGUAGE_CULTURE)}, {stars}, {answers}");
        }

        /// <summary>
        /// Reverts the scale and position applied to the shared book, clears all drawn lines and
        /// icons, and reports zero as its duration.
        /// </summary>
        public override float Hide(bool immediately)
        {
            if (guiBook != null)
            {
                guiBook.UndoScale ();
                guiBook.UndoPosition ();
            }

            player.Pause ();

            base.gameObject.SetActive(false);
            bookBorder.enabled = false;

            VectrosityUtils.Clear(rawScanpathLine);
            VectrosityUtils.Clear(cleanedScanpathLine);
            VectrosityUtils.Clear(rectangleLine);
            VectrosityUtils.Clear(highlightLine);

            attIconHandler.RemoveAttentions ();

            return 0;
        }

        /// <summary>
        /// Takes the book from the first subscreen, which RequiredSubscreens declares as GuiBook,
        /// centres it in bookMaxSize and loads the book of the session at time zero.
        /// </summary>
        public override float Show ( bool reset, bool refresh, IEnumerable <IGuiScreen> subscreens )
        {
            guiBook = subscreens.First ().gameObject.GetComponent <GuiBook> ();

            var bookRect = bookMaxSize.GetGUIPosition ();
            guiBook.Position ( bookRect.center );

            gameObject.SetActive ( true );

            SetDisplayBook (0.0f);
            // Reapplies book visibility for the tab that is already selected and pauses the
            // player.
            OnTabChanged (tabController.GetSelectedTab ());

            // A reset returns to the replay tab and clears the audio, gaze and headbox indicators
            // from any earlier session.
            if (reset)
            {
                tabController.SelectTabImmediately(0);

                player.Stop();
                streamingEstablished = false;
                noAudioIcon.gameObject.SetActive(false);
                noGazeIcon.gameObject.SetActive(false);
                headboxWarning.alpha = 0f;
            }

            return 0;
        }

        public override string GetScreenNameKey() => "screen.replay";

        public override GuiMenu.MenuOption[] GetMenuOptions() => new[] { GuiMenu.MenuOption.Logout, GuiMenu.MenuOption.Exit };

        public override IEnumerable <Type> RequiredSubscreens ( )
        {
            yield return typeof ( GuiBook );
        }

        /// <summary>
        /// Writes key-value diagnostics: the player position, the description, and either the
        /// single session's info or, for snippets, one prefixed group per session with its snippets
        /// plus the active session and position.
        /// </summary>
        public override void CollectCustomData ( DataCollector data )
        {
            data[ "Position" ] = player.GetTime().ToString();

            if ( args != null )
            {
                data[ "Description" ] = args.Description;

                if (args.Data is SessionData)
                {
                    var sessionInfo = args.Data.GetSessionInfos().First();
                    data["SessionId"] = sessionInfo.Id;
                    data["SessionLength"] = sessionInfo.LengthSeconds;
                    data["LastPage"] = sessionInfo.LastPage;
                    data["FirstPage"] = sessionInfo.FirstPage;
                    data["InstitutionId"] = sessionInfo.InstitutionId;
                    data["UserId"] = sessionInfo.UserId;
                    data["BookId"] = sessionInfo.BookId;
                    data["BookTitle"] = sessionInfo.Book.Metadata.Title;
                }
                else if  ( args.Data is SessionSnippets )
                {
                    var snippets = args.Data as SessionSnippets;

                    var sessions = new Dictionary <long, SessionInfo> ();
                    // Indexes session infos by id so each snippet group below can find its
                    // session.
                    snippets.GetSessionInfos ().ForEach ( si => sessions[ si.Id ] = si );

                    int sg = 0;

                    // Groups and snippets are numbered from zero in enumeration order through the
                    // data.Prefix scopes.
                    foreach ( var snippetGroup in snippets.Intervals.GroupBy ( i => i.SessionId ) )
                    {
                        var sessionInfo = sessions[ snippetGroup.Key ];

                        using ( data.Prefix ( "Group", sg++ ) )
                        {
                            data["InstitutionId"] = sessionInfo.InstitutionId;
                            data["UserId"] = sessionInfo.UserId;
                            data["BookId"] = sessionInfo.BookId;
                            data["BookTitle"] = sessionInfo.Book.Metadata.Title;

                            int s = 0;
                            foreach ( var snippet in snippetGroup )
                            {
                                using ( data.Prefix ( "Snippet", s++ ) )
                                {
                                    data["Duration"] = snippet.Duration;
                                    data["StartTime"] = snippet.StartTime;
                                    data["EndTime"] = snippet.EndTime;
                                    data["SessionId"] = snippet.SessionId;
                                }
                            }
                        }
                    }

                    var activeSession = args.Data.GetInfo(player.GetTime());
                    var activePosition = args.Data.GetSessionTime(player.GetTime());

                    data["ActiveSession"] = activeSession.Id;
                    data["ActivePosition"] = activePosition;
                }
            }
        }

        /// <summary>
        /// Builds the loading chain; the jobs share values through the task carry, with "args" put
        /// in first and "data" filled by whichever data job runs.
        /// </summary>
        public void AddAsyncJobs ( LoadingTask loadAsync, out bool loadBeforeShow )
        {
            loadAsync.GetCarry().SetValue("args", args);

            if (args.Snippets != null)
            {
                // Counts as success only for an OK status with a non-null response holding at
                // least one interval.
                loadAsync.AddJob( "SessionMisreadSnippet", t =>
                    Server.GetSessionSnippetsMisread(
                        args.Snippets.UserId,
                        args.Snippets.Word,
                        args.Snippets.Limit,
                        args.Snippets.Offset,
                        args.Snippets.ValidSessionIds,
                        ( response, status ) => t.MarkJobComplete("data", response, status == HttpStatusCode.OK && response != null && response.Intervals.Count > 0, -1),
                        ( error, status ) => t.MarkJobFailed() ) );
            }

            // Runs only when the carry has no "data" key, so a snippet response that stored one
            // skips the full session fetch; the later jobs rely on the order CheckNullData, then
            // GetUser.
            loadAsync
                .AddConditionalJob("GetSessionData", t => !t.GetCarry().ContainsKey("data"), t =>
                    Server.GetSessionData(
                        args.SessionId, 
                        Configuration.DEBUG,
                        new ResponseDelegate <SessionData>  ( ( response, status ) => t.MarkJobComplete ( "data", response, status == HttpStatusCode.OK, -1 ) ),
                        new ErrorDelegate ( ( error, status ) => t.MarkJobFailed () ) ) )
                .AddJob("CheckNullData", t => CheckReplayNullData(t))
                .AddJob("GetUser", t =>
                    Server.GetUsers(GetMentionedUserIds(args.Data), false, null,
                        new ResponseDelegate <List <User>> ( ( response, status ) => OnReplayUserResponse ( t, response, status ) ),
                        new ErrorDelegate ( ( error, status ) => t.MarkJobFailed () ) ))
                .AddConditionalJob("LoadFirstImage", "data", LoadReplayFirstImage)
                ;

            // Loading finishes before the screen is shown, so Show can read the loaded data.
            loadBeforeShow = true;
        }

        /// <summary>
        /// Fails loading when no data arrived; otherwise copies it into args, which the next job's
        /// GetMentionedUserIds reads.
        /// </summary>
        private void CheckReplayNullData(LoadingTask task)
        {
            var data = task.GetCarry().GetValue<ISessionData>("data");
            if (data == null)
            {
                task.MarkJobFailed();
                return;
            }

            task.GetCarry().GetValue<ReplayArguments>("args").Data = data;
            task.MarkJobSuccess();
        }

        /// <summary>
        /// Gathers every user whose name may be shown: session owners, authors of session notes and
        /// authors of attention notes; the HashSet removes duplicates.
        /// </summary>
        private IEnumerable<long> GetMentionedUserIds(ISessionData data)
        {
            var info = data.GetSessionInfos();
            var mentioned = new HashSet <long>();

            mentioned.AddRange(info.Select(s => s.UserId));
            mentioned.AddRange(info.SelectMany(s => s.Notes.Keys));

            mentioned.AddRange(data.GetAttentions().SelectMany(a => a.Notes.Keys));

            return mentioned;
        }

        /// <summary>
        /// Users are keyed by id; ToDictionary throws if the response lists one id twice.
        /// </summary>
        private void OnReplayUserResponse ( LoadingTask task, List <User> response, HttpStatusCode status )
        {
            if ( status != HttpStatusCode.OK || response == null )
            {
                task.MarkJobFailed ();
                return;
            }

            task.GetCarry().GetValue <ReplayArguments> ( "args" ).Users = response.ToDictionary ( u => u.Id, u => u );
            task.MarkJobSuccess ();
        }

        /// <summary>
        /// Loads the image of the first page shown, taken from the first PageChange event or,
        /// without one, the session's FirstPage, and completes the job only when the image callback
        /// fires.
        /// </summary>
        private void LoadReplayFirstImage ( LoadingTask task )
        {
            var data = task.GetCarry().GetValue<ISessionData>("data");

            int firstPageIndex;
            var initialPageEvent = data.GetEvents ().FirstOrDefault ( e => e.EventType == SessionEventType.PageChange );

            if ( initialPageEvent != null )
                firstPageIndex = initialPageEvent.GetValueInt ();
            else
                firstPageIndex = data.GetInfo ( 0.0f ).FirstPage;

            var bookLayout = data.GetBookLayout ( 0.0f );
            var page = bookLayout.GetPageLayout ( firstPageIndex );

            // Pages without an image complete the job at once.
            if ( page != null && !string.IsNullOrEmpty ( page.ImageKey ) )
            {
                var imageResolver = ServerImageFactory.Create ( data.GetInfo ( 0.0f ).Book, bookLayout );

                imageResolver.GetImageAsync ( page.ImageKey, ( key, sprite ) => task.MarkJobSuccess () );
            }
            else
            { 
                task.MarkJobSuccess ();
            }
        }

        /// <summary>
        /// Runs after loading; the arguments in args have been filled in through the carry.
        /// </summary>
        public void ProcessResult ( LoadingCarry carry )
        {
            Initialize(GetCurrentArguments());
        }

        /// <summary>
        /// Sets up a loaded replay: audio, review tab, attention icons and toggles, undo stack,
        /// start position and highlights; userInput is off for the whole setup.
        /// </summary>
        public void Initialize ( ReplayArguments args )
        {
            userInput = false;

            Start ();

            tabController.SelectTab(0);

            this.args = args;

            if (args.IsMissingData())
                return;

            UnityDebug.LogMethod(args.ToStringReflect());
            Debug.LogFormat("Scanpath: Clusters = {0}, Samples = {1}", args.Data.GetScanpath().Count(), args.Data.GetScanpath().Sum(p => p.ClusterCount));
            lastUpdateTime = 0f;
            
            // Audio requests go out here; responses arrive later through PutAudio.
            StartAudioStreaming(args.Data);
            // The corrected flag and the review tab exist only for a single full session, not for
            // snippets.
            toggleCorrected.gameObject.SetActive(args.Data is SessionData);
            if (args.Data is SessionData)
            {
                toggleCorrected.isOn = ((SessionData)args.Data).Info.IsCorrected;
                tabController.SetTabEnabled(1, true);
            }
            else
                tabController.SetTabEnabled(1, false);

            SetBackButtonText();
            attNoteArea.SetUsers(Login.CurrentUser, args.Users.Values);

            if (args.Data.GetInfo(0f).Book.IsDeleted)
                Toast.Show(LanguageManager.Instance.GetTextValue("error.bookdenied"), false);

            // Must run before the undo stack is filled because it sets resolvedAttentions.
            CreateAttentions ();
            CreateEventIcons();

            // Toggle rows cover the types present in the data plus every active type, ascending;
            // e.g. data types {3, 7} and active types {1, 3, 5} give 1, 3, 5, 7.
            var typesWithAttention = args.Data.GetAttentions().Select(s => s.TypeId);
            var validTypes = AttentionType.AttentionTypesFactory().Where(at => at.IsActive).Select(at => at.Id);
            var relevantTypes = typesWithAttention.Union(validTypes).Distinct().OrderBy(i => i);

            attentionToggles.SetAttentions(relevantTypes);

            if (args.ToggledAttentions.Count > 0)
            {
                attentionToggles.ToggleOnly(args.ToggledAttentions);
            }
            else
            {
                attentionToggles.ToggleAll(true);
            }

            // Hidden attentions go on the undo stack sorted by start time, replacing any left from
            // an earlier session.
            attUndoStack.Clear();
            attUndoStack.PushAttentions(resolvedAttentions.Where(a => a.Attention.Hidden).OrderBy(a => a.GetStartTime()));

            // Runs after the toggles so a start attention can be found and shown.
            GoToStartObject (args);

            if (args.Highlights.Count > 0)
            {
                Debug.LogFormat("Highlights:\n{0}", args.Highlights.BuildString(hl => hl.WordIndexSelector ( args.Data ).ToString(), ", "));

                // Highlight jumps force a redraw so the blue rectangle appears even when paused.
                Action<float> replayer = f => SetTime(f, true);
                highlightContainer.Show(args.Highlights, args.Data, replayer);
                // A start object takes priority; only without one does playback jump to the first
                // highlight.
                if (args.StartObject == null)
                    highlightContainer.GoToHighlight(0);
            }
            else
            {
                highlightContainer.Hide();
            }

            if (args.Data is SessionData) // No review for snippets
            {
                reviewTab.SetSession(args.Data as SessionData, args.Users.Values);
            }

            // Page images are requested in the background so later page turns need not wait.
            PreloadSessionImagesAsync(args.Data);

            userInput = true;
        }

        /// <summary>
        /// Sends the attention to the server; on an OK status OnAttentionSaved raises OnDataSaved
        /// with the response.
        /// </summary>
        public void SaveAttention ( Attention att )
        {
            Server.SaveAttention(att, OnAttentionSaved);
        }

        private void OnAttentionSaved ( Attention response, System.Net.HttpStatusCode status )
        {
            if ( status == System.Net.HttpStatusCode.OK )
            {
                EventManager.TriggerEvent ( EventManager.Event.OnDataSaved, this, response );
            }
        }

        /// <summary>
        /// Besides forcing a redraw, clears curAttention so MarkAttentionWord picks the attention
        /// for the current time afresh.
        /// </summary>
        public void ForceUpdate()
        {
            forceUpdate = true;
            curAttention = null;
        }

        /// <summary>
        /// Moves playback to the requested start; for attentions it first rewinds to zero, then
        /// GoToAttention clicks the icon one frame later.
        /// </summary>
        private void GoToStartObject(ReplayArguments args)
        {
            if (args.StartObject == null)
            {
                SetTime ( 0.0f );
            }
            else if (args.StartObject is float)
            {
                this.StartNextFrame(() => SetTime((float) args.StartObject));
            }
            else if (args.StartObject is Attention)
            {
                var aid = (args.StartObject as Attention).Id;

                SetTime(0);
                GoToAttention(aid, null);
            }
            else if (args.StartObject is Tuple<Attention, long>)
            {
                var att = args.StartObject as Tuple<Attention, long>;

                SetTime(0);
                GoToAttention(att.Item1.Id, att.Item2);
            }
            else
            {
                Debug.LogErrorFormat("Unable to interpret replay start object of type {0}", args.StartObject.GetType());
            }
        }

        /// <summary>
        /// Looks the attention up among the icons, so it is only found if CreateAttentions included
        /// it; the group is toggled on first so the icon is visible when clicked.
        /// </summary>
        private void GoToAttention(long attId, long? userNote)
        {
            UnityDebug.LogMethod(attId, userNote);

            var att = attIconHandler.GetAttentions().FirstOrDefault(a => a.Attention.Id == attId);
            if (att != null)
            {
                this.StartNextFrame(() =>
                {
                    attIconHandler.ToggleAttentionGroup(att, true);
                    attIconHandler.ClickAttention(att);
                    if (userNote.HasValue)
                        attNoteArea.GoToUserNext(userNote.Value);
                });
            }
            else
            {
                Debug.LogWarningFormat("StartAttention was not found.");
            }
        }

        /// <summary>
        /// Requests the image of every page reached by a PageChange event, without a callback; a
        /// page visited twice is requested twice.
        /// </summary>
        private void PreloadSessionImagesAsync(ISessionData data)
        {
            foreach (var pageEvent in data.GetEvents().Where(e => e.EventType == SessionEventType.PageChange))
            {
                // Get Layout Resolution
                var bookLayout = data.GetBookLayout(pageEvent.Time);

                // Determine current page
                int pageIndex = pageEvent.GetValueInt();

                var page = bookLayout.GetPageLayout(pageIndex);

                if (page != null && !string.IsNullOrEmpty(page.ImageKey))
                {
                    var imageResolver = ImageFactory.Create(data.GetInfo(pageEvent.Time).Book, bookLayout);
                    imageResolver.GetImageAsync(page.ImageKey, null);
                }
            }
        }

        #region Helper Functions
        /// <summary>
        /// Gives the player one slot per audio interval with no clip yet, then fires one GetAudio
        /// request per session. For a full session there is one slot spanning the whole length. For
        /// snippets the slot index is the interval's position in Intervals: intervals [A of s1, B
        /// of s2, C of s1] give slots 0, 1, 2 and two requests, s1 filling slots 0 and 2, s2
        /// filling slot 1.
        /// </summary>
        private void StartAudioStreaming(ISessionData data)
        {
            List<Action> gets = new List <Action> ();
            List <Tuple <Vector2, AudioClip>> audio = new List<Tuple<Vector2, AudioClip>>();

            if (args.Data is SessionData)
            {
                Vector2 range = new Vector2(0.0f, args.Data.LengthSeconds);

                var singleInterval = new Tuple<int, Vector2>(0, range);
                audio.Set(0, new Tuple<Vector2, AudioClip>(range, null));

                gets.Add(() =>
                    Server.GetAudio(
                        args.Data.GetSessionInfos().First(),
                        true,
                        new ResponseDelegate <AudioClip>((r, s) => PutAudio(r, s, new[] { singleInterval }))));
            }
            else if (args.Data is SessionSnippets)
            {
                var snippets = args.Data as SessionSnippets;

                foreach (var snippetGroup in snippets.Intervals.GroupBy(i => i.SessionId))
                {
                    // A deferred query, so it is enumerated again when the audio response reaches
                    // PutAudio.
                    var intervals = snippetGroup.Select( i => new Tuple <int, Vector2> ( snippets.Intervals.IndexOf(i), new Vector2 ( i.StartTime, i.EndTime ) ));
                 
                    var info = snippets.GetSessionInfos().First(s => s.Id == snippetGroup.Key);

                    // Increase size of audio array for our new buffers
                    foreach (var t in intervals)
                        audio.Set( t.Item1, new Tuple <Vector2, AudioClip> ( t.Item2, null));

                    gets.Add(() =>
                        Server.GetAudio(
                            info,
                            true,
                            new ResponseDelegate <AudioClip>((r, s) => PutAudio(r, s, intervals))));
                }
            }
            
            // Slots are registered before any request starts so a response always finds its slot.
            player.SetAudio(audio, args.Data.LengthSeconds, data.GetAudioEvents() );

            gets.ForEach(a => a());
        }

        /// <summary>
        /// Puts one downloaded clip into every slot of its session, each cut to that slot's start
        /// and end time.
        /// </summary>
        private void PutAudio ( AudioClip clip, HttpStatusCode status, IEnumerable <Tuple <int, Vector2>> intervals )
        {
            // Unity's overloaded equality makes a destroyed screen compare equal to null, so a
            // late response is dropped.
            if (this == null)
            {
                UnityDebug.LogMethod ("Audio arrived too late.");
                return;
            }

            UnityDebug.LogMethod(clip, status, intervals.BuildString(","));

            foreach (var t in intervals)
            {
                var range = t.Item2;

                // Slot 0 marks streaming as established even if the clip is null, which lets
                // Update show the missing-audio icon.
                if ( t.Item1 == 0)
                    streamingEstablished = true;

                if ( clip != null )
                {
                    player.SetAudioClip(t.Item1, clip, range.x, range.y);
                    ForceUpdate();
                }
            }
        }

        /// <summary>
        /// Loads the book of the session at the given time into guiBook, fitted to bookMaxSize by
        /// aspect ratio: a 1000x1400 layout fitted into a rect 500 wide gives a scale of 0.5.
        /// Records the session id so later SessionChange events can skip reloading the same book.
        /// </summary>
        private void SetDisplayBook ( float time )
        {
            var info = args.Data.GetInfo(time);
            var book = info.Book;
            var bookLayout = args.Data.GetBookLayout(time);

            var imageResolver = ImageFactory.Create(book, bookLayout);

            var screenRect = bookMaxSize.GetGUIPosition();
            Rect bookRect = screenRect.GetInnerBox(new Vector2(bookLayout.Resoultion[0], bookLayout.Resoultion[1]));
            guiBook.Scale(bookRect.width / bookLayout.Resoultion[0]);

            SetBookBorder(bookRect);

            guiBook.Show ( true, true, null );

            guiBook.Initialize(new GuiBook.BookStartArgs
            {
                BookInfo = book,
                BookLayout = bookLayout,
                Book = null,
                ImageResolver = imageResolver,
                DisplayMode = GuiBook.DisplayMode.Replay,
                ReadingSettings = args.Data.GetInfo(time).ReadingSettings,
                StartPage = args.Data.GetInfo(time).FirstPage,
                PlannedReadingId = args.Data.GetInfo(time).ReadingId
            });

            lastSessionId  = info.Id;
        }

        /// <summary>
        /// When playing, jumps ATTENTION_CLICK_AHEAD seconds before the start for context; when
        /// paused, shows the start itself and asks the player to begin from the earlier point on
        /// play. For a start of 12 s: playing gives 11 s; paused shows 12 s and playback then
        /// starts at 11 s.
        /// </summary>
        public void AttentionClicked(ResolvedAttention att)
        {
            float time = att.GetStartTime();
            float clickAheadOffset = player.CurrentState == PlayState.Playing ? -ATTENTION_CLICK_AHEAD : 0;
            SetTime(time + clickAheadOffset, true, att);

            // Delayed play
            if (player.CurrentState != PlayState.Playing)
                player.GoToTimeWhenPlay(time - ATTENTION_CLICK_AHEAD);
        }

        /// <summary>
        /// curAttention is assigned after ForceUpdate, which clears it, so a given attention
        /// survives the forced redraw; without one it stays null.
        /// </summary>
        private void SetTime ( float relativeTime, bool forceUpdate = false, ResolvedAttention specificAtt = null )
        {
            player.SetTime ( relativeTime );
            if ( forceUpdate )
            {
                ForceUpdate();
            }

            curAttention = specificAtt;
        }

        public ReplayArguments GetCurrentArguments()
        {
            return args;
        }

        public IEnumerable<ResolvedAttention> GetResolvedAttentions()
        {
            return resolvedAttentions;
        }

        /// <summary>
        /// Stores the note for the current user on the framed attention; the OnAttentionChanged
        /// event reaches SaveAttention through the subscription in Start.
        /// </summary>
        private void SaveAttentionNote(string text)
        {
            if (curAttention != null)
            {
                curAttention.Attention.SetOwnNote(text, Login.CurrentUser.Id);
                EventManager.TriggerEvent(EventManager.Event.OnAttentionChanged, this, curAttention.Attention);
            }
        }
        
        private void CreateEventIcons()
        {
            eventIconHandler.SetEvents ( GetCurrentArguments ().Data );
        }

        #region Mistakes
        private void OnMistakeTogglesClicked ( bool isOn )
        {
            ColorMisreadWords ();
        }

        /// <summary>
        /// Flips the misread mark of the word at the current time, sends the change to the server,
        /// and switches the mistakes toggle on so the new colour is visible; negative indices are
        /// ignored.
        /// </summary>
        private void OnMisreadClicked(MonoBehaviour source, int wordIndex)
        {
            if (!isActiveAndEnabled || wordIndex < 0)
                return;

            float relativeTime = player.GetTime();
            bool setMisread = !args.Data.HasMisread ( wordIndex, relativeTime );
            args.Data.SetMisread ( relativeTime, wordIndex, setMisread );

            var mw = new MisreadWord ()
            {
                SessionId = args.Data.GetInfo ( relativeTime ).Id,
                WordIndex = wordIndex,
                WasMisread = setMisread,
                Time = player.GetTime ()
            };

            Server.MarkMisread ( mw );
            SetMisreadColor ( wordIndex );
            mistakesToggle.isOn = true;

            ForceUpdate ();
        }

        /// <summary>
        /// Red only when the word is marked misread at the current time and the mistakes toggle is
        /// on; otherwise the word's own colour is restored.
        /// </summary>
        private void SetMisreadColor ( int wordIndex )
        {
            if ( args.Data.HasMisread ( wordIndex, player.GetTime () ) && mistakesToggle.isOn )
            {
                guiBook.GetWord ( wordIndex )?.SetColor ( MISREAD_COLOR );
            }
            else
            {
                guiBook.GetWord ( wordIndex )?.RevertColor ();
            }
        }

        /// <summary>
        /// Creates a manual type 7 attention on the clicked word lasting TEACHER_ATTENTION_DURATION
        /// from the current time, clipped to the current page. It is added to the data, saved, its
        /// type toggled on, given an icon, and playback jumps to its start with it framed.
        /// </summary>
        private void OnWordAddClicked(int wordIndex)
        {
            if (!isActiveAndEnabled)
                return;

            // With page changes at 10 s and 25 s, a time of 22 s and a duration of 5 s give the
            // span 22 to 25.
            var markerSpan = GetClampedTime(player.GetTime(), Configuration.TEACHER_ATTENTION_DURATION);

            var manualAttention = new WordAttention()
            {
                SessionId = args.Data.GetInfo(player.GetTime()).Id,
                TypeId = 7,
                WordIndex = wordIndex,
                Hidden = false,
                Manmade = true,
                StartTime = markerSpan.Item1,
                EndTime = markerSpan.Item2,
                Strength = 10 // float.MinValue/Max doesnt work because of math
            };

            manualAttention.Manmade = true;

            args.Data.AddAttention ( manualAttention );
            SaveAttention ( manualAttention );
            attentionToggles.ToggleAttention(manualAttention.TypeId, true);

            var resolved = args.Data.GetResolvedAttention(manualAttention);
            resolvedAttentions.Add(resolved);
            attIconHandler.AddAttention(resolved, AttentionClicked);
            ReflectToggleAttentions();

            SetTime(markerSpan.Item1, true, resolved);
        }

        /// <summary>
        /// Jumps to the clicked event's time and forces a redraw so the book state matches it.
        /// </summary>
        private void OnSessionEventClicked(SessionEvent sessionEvent)
        {
            if (!isActiveAndEnabled || sessionEvent == null)
            {
                return;
            }

            SetTime(sessionEvent.Time, forceUpdate: true);
        }

        /// <summary>
        /// Hovering shows the word's add control and paints it red; leaving restores the misread
        /// colour or the normal one.
        /// </summary>
        private void OnWordHover ( MonoBehaviour source, bool isHover )
        {
            if ( !isActiveAndEnabled )
                return;

            var word = source.GetComponent <Word> ();

            // Negative indices are not real words.
            if ( word.GetIndex () < 0 )
                return;

            word.ToggleAdd ( isHover );

            if ( isHover )
            {
                word.SetColor ( MISREAD_COLOR );
            }
            else
            {
                SetMisreadColor ( word.GetIndex () );
            }
        }
        #endregion

        /// <summary>
        /// Makes a hidden attention visible again, saves it and re-adds its icon.
        /// </summary>
        private void OnAttentionUndoHide(MonoBehaviour source, object payload)
        {
            var att = payload as ResolvedAttention;
            att.Attention.Hidden = false;

            SaveAttention(att.Attention);
            attIconHandler.AddAttention(att, AttentionClicked);
            ReflectToggleAttentions();
        }

        /// <summary>
        /// Ignores changes made by Initialize; otherwise sends the flag for the session at the
        /// current time.
        /// </summary>
        private void ToggleCorrected(bool isOn)
        {
            if (!userInput)
                return;

            var sessionId = args.Data.GetInfo(player.GetTime()).Id;
            Server.SetSessionCorrected(sessionId, isOn);
        }
        #endregion

        #region Positioning
        private void SetBookBorder ( Rect bookRect )
        {
            bookBorder.rectTransform.position = bookRect.center;
            bookBorder.rectTransform.sizeDelta = bookRect.size;
            bookBorder.enabled = true;
        }

        /// <summary>
        /// When coming from a GuiStudent screen, names the session owner found in Users; otherwise
        /// names the previous screen.
        /// </summary>
        private void SetBackButtonText()
        {
            string text;

            if (ScreenInfo.GetPreviousScreen() is GuiStudent) // Name the student on the back button instead of the previous screen
            {
                text = LanguageManager.Instance.GetTextValueFormatted("replay.back", args.Users[args.Data.GetInfo(0.0f).UserId].GetNamePossessive());
            }
            else
            {
                text = LanguageManager.Instance.GetTextValueFormatted("student.back", ScreenInfo.GetPreviousScreen().GetLocalizedName());
            }

            header.EnableBack(text);
        }

        /// <summary>
        /// Clips a span starting at targetStart and lasting duration so it stays between the
        /// surrounding page changes, using zero and the player length when there is none.
        /// </summary>
        private Tuple<float, float> GetClampedTime(float targetStart, float duration)
        {
            var prevPageChange = args.Data.GetPreviousPageChange(targetStart);
            var nextPageChange = args.Data.GetNextPageChange(targetStart);
            float start = Mathf.Max(prevPageChange == null ? 0 : prevPageChange.Time, targetStart);
            float end = Mathf.Min(nextPageChange == null ? player.GetLength() : nextPageChange.Time, targetStart + duration);
            return new Tuple<float, float>(start, end);
        }
        #endregion

        #region Update Functions
        /// <summary>
        /// Returns every pooled fixation point first so only bubbles placed in this redraw remain;
        /// then draws scanpath and bubbles, the attention rectangle, and the highlight rectangle.
        /// </summary>
        private void DrawOverlays(float relativeTime)
        {
            prefabCache.ReturnAll(fixationPointPrefab);
            
            DrawScanpath ( relativeTime );

            MarkAttentionWord(relativeTime);

            MarkHighlightWord(relativeTime);
        }

        /// <summary>
        /// Recolours every word in the inclusive visible range by its misread state at the current
        /// player time.
        /// </summary>
        private void ColorMisreadWords()
        {
            if (!isActiveAndEnabled)
                return;

            var visibleWordRange = guiBook.GetVisibleWordIndices ();

            if (visibleWordRange == null)
                Debug.LogWarning ( "GuiBook not initialized since it cant provide GetVisibleWordIndices()" );

            // An uninitialised book or a page without words gives no range, so nothing is
            // coloured.
            if (visibleWordRange == null || visibleWordRange.Item1 < 0 || visibleWordRange.Item2 < 0)
                return;

            var time = player.GetTime ();

            var misreads = args.Data.GetMisread ( time );

            for ( int i = visibleWordRange.Item1; i <= visibleWordRange.Item2; i++ )
            {
                var guiWord = guiBook.GetWord ( i );

                if ( guiWord == null )
                    Debug.LogWarning("GuiBook word misssing in ColorMisreadWords()");
                else if (misreads != null && misreads.Contains(i) && mistakesToggle.isOn)
                    guiBook.GetWord(i).SetColor(MISREAD_COLOR);
                else
                    guiBook.GetWord(i).RevertColor();
            }
        }

        /// <summary>
        /// Draws the blue highlight rectangle only while the current highlight's time is
        /// approximately the player time, and clears it otherwise.
        /// </summary>
        private void MarkHighlightWord ( float relativeTime )
        {
            var hl = highlightContainer.GetCurrentHighlight ();

            var wordData = args.Data.GetFixations ();

            if ( hl != null && hl.TimeSelector.Invoke ( args.Data ).TimeApprox ( relativeTime ) )
            {
                var index = hl.WordIndexSelector.Invoke ( args.Data );

                if ( index != null )
                    DrawRect(ref highlightLine, index.Value, relativeTime, DRASATORConstants.COLOR_BLUE_HIGHLIGHT);

                Debug.LogFormat("Highlight on WordIndex={0} CurTime={1} HLTime={2}", index, relativeTime, hl.TimeSelector.Invoke ( args.Data ));
            }
            else
            {
                VectrosityUtils.Clear(highlightLine);
            }
        }

        /// <summary>
        /// Keeps curAttention while its span covers the time; otherwise picks the first attention
        /// at this time whose icon is shown and enabled. Type 1 is framed around the page image
        /// unless reading help is showing; other types are framed around their word at this time.
        /// The note area shows the framed attention's notes, and among its icons only its own stays
        /// active.
        /// </summary>
        private void MarkAttentionWord ( float relativeTime)
        {
            // Check if the current frame requires change
            if (curAttention == null || curAttention.IsTimeWithin(relativeTime) == false)
            {
                // If no candidate is found, the old curAttention stays and the next check sends
                // the else branch below.
                var nextAtt = GetAttentionsForTime(relativeTime).FirstOrDefault(att => attIconHandler.ShownAndEnabled(att));

                if (nextAtt != null)
                    curAttention = nextAtt;
            }

            // Display current attentions of any
            if (curAttention != null && curAttention.IsTimeWithin(relativeTime))
            {
                var wordIndex = curAttention.GetWordIndex(relativeTime);

                // Draw markers.
                if (wordIndex != null || curAttention.Attention.TypeId == 1) // Attention with no word: reflection
                {
                    if ( curAttention.Attention.TypeId == 1 ) // Reflection
                    {
                        if ( !args.Data.IsReadingHelpShowing ( relativeTime ) )
                        {
                            DrawRectImage(ref rectangleLine, relativeTime, curAttention.GetColor(relativeTime));
                        }
                    }
                    else
                    {
                        DrawRect(ref rectangleLine, wordIndex.Value, relativeTime, curAttention.GetColor(relativeTime));
                    }
                }
                else
                {
                    VectrosityUtils.Clear(rectangleLine);
                }

                attNoteArea.SetNotes(curAttention.Attention.Notes);
                attNoteArea.Show();

                // Find the associated attention icons and deactivate every other one
                foreach (var guiAttention in attIconHandler.GetAttentionIcons(curAttention))
                {
                    guiAttention.SetActive(curAttention == guiAttention.GetAttention());
                }
            }
            else
            {
                attNoteArea.Hide();

                if (rectangleLine != null)
                    VectrosityUtils.Clear(rectangleLine);

                // Re-activate all GuiAttentions
                foreach (var guiAttention in attIconHandler.GetAttentionIcons(curAttention))
                {
                    guiAttention.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Draws only the last part of the gaze: the tail is Configuration.REPLAY_TAIL seconds, cut
        /// at the latest page or session change. With a 3 s tail, time 20 and a page change at 18.5
        /// the window is 18.5 to 20.
        /// </summary>
        private void DrawScanpath ( float relativeTime )
        {
            if ( !args.Data.GetScanpath ().IsEmpty () )
            {
                float backLook = Configuration.REPLAY_TAIL; // seconds

                var pageChangeTime = TimeSinceLastPageChange(relativeTime, backLook);
                var time = relativeTime - pageChangeTime;

                var cleanScanpath = args.Data.GetScanpathBetween(relativeTime - pageChangeTime, relativeTime);
                DrawScanpath(time, relativeTime, cleanScanpath, false, ref cleanedScanpathLine, cleanedScanpathColor);
                
                // The raw scanpath is drawn in red on top, only for full sessions that recorded
                // raw points.
                if ((args.Data is SessionData) && (args.Data as SessionData).RawScanpath.Count > 0)
                {
                    var fullSession = args.Data as SessionData;
                    var rawScanpath = fullSession.GetScanpathBetween(relativeTime - pageChangeTime, relativeTime, true);
                    DrawScanpath(time, relativeTime, rawScanpath, true, ref rawScanpathLine, Color.red);
                }
            }
        }

        /// <summary>
        /// Normalises raw gaze coordinates by the layout resolution and places them inside the
        /// scaled book rect, then draws a line whose segments fade with age; fixation bubbles are
        /// drawn even when there is too little for a line.
        /// </summary>
        private void DrawScanpath(float startTime, float relativeTime, IEnumerable<SessionData.ScanpathPoint> scanpathPoints, bool isRaw, ref VectorLine scanpathLine, Color lineColor)
        {
            Rect bookRect = guiBook.GetScaledPos();

            if ( scanpathPoints.Count() > 1 )
            {
                var points = scanpathPoints
                                .Select(p => new Vector2(p.XRaw / args.Data.GetBookLayout(relativeTime).Resoultion[0], p.YRaw / args.Data.GetBookLayout(relativeTime).Resoultion[1]))
                                .Select(p => bookRect.RelativeInside(p.x, p.y))
                                .ToList();

                // Smoothly move the first scanpath point
                float projectionLerp = (scanpathPoints.First().EndTime - startTime) / scanpathPoints.First().Duration;
                if (projectionLerp > 0) // Shift by the amount of time gone since endtime
                {
                    points[0] = Vector2.Lerp(points[1], points[0], projectionLerp);
                }

                if ( scanpathLine == null )
                {
                    // Created lazily with width 5; later redraws only swap its points.
                    scanpathLine = new VectorLine("Scanpath", points, 5.0f, LineType.Continuous);
                    scanpathLine.smoothColor = true;
                }
                else
                {
                    scanpathLine.points2.Clear(); 
                    scanpathLine.points2.AddRange(points);
                }

                // One colour per segment, with alpha equal to the share of the window elapsed at
                // that point's end, capped at 1: window 18.5 to 20 and an end of 19.25 give alpha
                // 0.5, so older segments are fainter.
                var colors = scanpathPoints
                                .Skip(1)
                                .Select(p => (Color32) lineColor.WithAlpha(Mathf.Lerp(0f, 1f, Math.Min(1.0f, (p.EndTime - startTime) / (relativeTime - startTime)))))
                                .ToList();

                scanpathLine.SetColors(colors);
                scanpathLine.Draw();
            }
            else if ( scanpathLine != null )
            {
                VectrosityUtils.Clear(scanpathLine);
            }

            DrawFixationBubbles(scanpathPoints, startTime, relativeTime, bookRect);
        }

        /// <summary>
        /// Places one pooled bubble per fixation that overlaps the window. Its scale grows from
        /// FIXATION_START_SIZE to 1 over FIXATION_MAX_SIZE seconds through the ease curve, and its
        /// alpha rises to FIXATION_MAX_ALPHA with how recent it is. For window 18.5 to 20 and a
        /// fixation from 19.0 to 19.6: scaleRaw 0.3, growthProgress about 0.73, alpha about 0.55.
        /// </summary>
        private void DrawFixationBubbles(IEnumerable<SessionData.ScanpathPoint> windowClusters, float startTime, float relativeTime, Rect bookReplayArea)
        {
            if (windowClusters == null || windowClusters.Count() == 0)
                return;

            // Scale
            var bookLayout = args.Data.GetBookLayout(relativeTime);
            FixationCollection normalizedFixations = GetCurrentArguments().Data.GetFixations();

            // The overlap test spans from the first cluster's start to the last cluster's end.
            var absoluteFixations = normalizedFixations.Where(fixation =>
                fixation.IntersectsWith(windowClusters.First().StartTime, windowClusters.Last().EndTime)).ToList();

            foreach (var absFix in absoluteFixations)
            {
                var avgFix = absFix.GetWeightedAverage();

                var fixationPoint = bookReplayArea.RelativeInside(avgFix.X / bookLayout.Resoultion[0], avgFix.Y / bookLayout.Resoultion[1]);

                float growthProgress = (absFix.EndTime - startTime) / (relativeTime - startTime);

                // Ease this value for better visualisation
                float scaleRaw = Mathf.Min(1.0f, (Mathf.Min(absFix.EndTime, relativeTime) - absFix.StartTime) / FIXATION_MAX_SIZE);
                float scale = Mathf.Lerp(FIXATION_START_SIZE, 1.0f, fixationPointEase.Evaluate(scaleRaw));

                float alpha = Mathf.Lerp(0f, FIXATION_MAX_ALPHA, growthProgress);
                float textAlpha = Mathf.Min(1.0f, Mathf.Lerp(0f, 1.0f, growthProgress));

                // Create an instance of the FixationImage from a cache
                var cacheInstance = prefabCache.Get<FixationPoint>(fixationPointPrefab);

                cacheInstance.transform.SetParent(fixationContainer, false);
                cacheInstance.transform.position = fixationPoint;

                var markdown = cacheInstance.GetMarkdownTrigger();
                if (markdown == null)
                    markdown = MarkdownFactory.Create(cacheInstance.gameObject);

                // Only the newest fixation keeps its help markdown enabled.
                if (markdown != null)
                {
                    markdown.TextAssetKey = "help.replay.fixation";
                    markdown.enabled = absFix == absoluteFixations.Last();
                }

                var ci = cacheInstance.GetCircle();
                ci.transform.localScale = Vector3.one * scale;

                ci.color = ci.color.WithAlpha(alpha);

                var text = cacheInstance.GetLabel();
                text.SetColorAlpha(textAlpha);

                // Fixation indices appear only in debug mode with the toggle on and playback
                // paused.
                if (Configuration.DEBUG && toggleShowFixId.isOn && player.CurrentState != PlayState.Playing)
                    text.SetTextSafe(absFix.Index.ToString());
                else
                    text.SetTextSafe(string.Empty);
            }
        }

        /// <summary>
        /// Applies the toggled attention types to the icons and redraws with a fresh attention
        /// choice.
        /// </summary>
        private void ReflectToggleAttentions()
        {
            attIconHandler.ReflectAttentionTypeToggle (attentionToggles.GetToggledPatterns());
            ForceUpdate ();
        }

        /// <summary>
        /// Returns how far back the scanpath may reach: maxBack when no page or session change lies
        /// in the last maxBack seconds, else the time since the latest one.
        /// </summary>
        private float TimeSinceLastPageChange ( float relativeTime, float maxBack )
        {
            var lastEvents = args.Data.GetEventsBetween(relativeTime - maxBack, relativeTime, SessionEventType.PageChange, SessionEventType.SessionChange);

            // Most happens in the timespan
            if (lastEvents.Count() == 0)
                return maxBack;

            var lastEvent = lastEvents.Last();

            return (relativeTime - lastEvent.Time);
        }
        
        /// <summary>
        /// Rebuilds resolvedAttentions and their icons from the data; type 8 is dropped unless the
        /// focus toggle is active and on, and that toggle is hidden outside debug mode.
        /// </summary>
        private void CreateAttentions()
        {
            UnityDebug.LogMethod();

            attIconHandler.RemoveAttentions();
            resolvedAttentions = args.Data.GetResolvedAttentions();

            if (!toggleShowFocusAtt.isActiveAndEnabled || toggleShowFocusAtt.isOn == false)
            {
                resolvedAttentions = resolvedAttentions.Where(a => a.Attention.TypeId != 8).ToList();
            }

            foreach (var attention in resolvedAttentions)
            {
                attIconHandler.AddAttention ( attention, AttentionClicked );
            }
        }

        /// <summary>
        /// Frames a word in screen space: clears the line when the word is not on the page of the
        /// latest page change, uses the matching help centre word while reading help is showing,
        /// and falls back to the layout's word rect.
        /// </summary>
        private void DrawRect ( ref VectorLine line, int wordIndex, float time, Color color )
        {
            var replayArgs = GetCurrentArguments ();
            var data = replayArgs.Data;
            var bookLayout = data.GetBookLayout ( time );

            // A negative index returns before drawing and leaves the line as it was.
            if ( wordIndex < 0 )
                return;

            var curPageChange = data.GetPreviousPageChange(time);

            // Safety for prequels that are played with the wrong time coordinate which results in wordIndexes that begin on lower pages
            if (curPageChange != null && bookLayout.GetPage ( wordIndex ) != curPageChange.GetValueInt () )
            {
                VectrosityUtils.Clear ( line );
                return;
            }

            var readingHelpEvent = data.GetReadingHelpShowing ( time );
            JsonRect relativeInBook = null;

            if ( readingHelpEvent != null ) // Try to find a available center word
            {
                var helpMode = readingHelpEvent.GetValue <HelpSelectedEventValue> ().HelpMode;
                var page = bookLayout.GetPageLayout ( data.GetBookLayout ( time ).GetPage ( wordIndex ) );

                var word = page.CenterWords
                    .Where ( cw => cw.Key.WordIndex == wordIndex && cw.Key.HelpId == helpMode )
                    .Select ( cw => cw.Value ).FirstOrDefault ();

                if ( word != null )
                    relativeInBook = word.Rect;
            }

            if ( relativeInBook == null )// No special words: Falls back to normal words
            {
                var wordMeasure = bookLayout.GetWord ( wordIndex );

                if ( wordMeasure == null )
                    Debug.LogWarningFormat ( "Unable to find wordIndex={0}", wordIndex );

                relativeInBook = wordMeasure.Rect;
            }

            var rectOnScreen = SessionBookAreaToGlobal ( relativeInBook, time );
            VectrosityUtils.DrawRect ( ref line, rectOnScreen, color, 3 );
        }

        /// <summary>
        /// Frames the image of the book's current page, or clears the line when the page has no
        /// image.
        /// </summary>
        private void DrawRectImage ( ref VectorLine line, float time, Color color )
        {
            var bookLayout = GetCurrentArguments().Data.GetBookLayout(time);

            int curPage = guiBook.GetPage();
            var bookLayoutPage = bookLayout.GetPageLayout(curPage);

            var relativeInBook = bookLayoutPage.ImageRect;

            if (relativeInBook != null)
            {
                var rectOnScreen = SessionBookAreaToGlobal(relativeInBook, time);
                VectrosityUtils.DrawRect(ref line, rectOnScreen, color, 3);
            }
            else
            {
                Debug.LogWarningFormat("Tried to draw rect of Image, but there is no image on page {0}", curPage);
                VectrosityUtils.Clear(line);
            }
        }

        /// <summary>
        /// Converts a rect in layout pixels to a screen rect inside bookBorder, mapping YMax to the
        /// top edge. With resolution 1000x1400, a border from (100, 50) sized 500x700, and X 200,
        /// YMax 700, width 100, height 40: x 200, y 400, w 50, h 20, giving (200, 380) to (250,
        /// 400).
        /// </summary>
        private Rect SessionBookAreaToGlobal ( JsonRect rect, float time )
        {
            var bookLayoutResolution = guiBook.GetResolution ();

            var screenRect = bookBorder.GetGUIPosition();

            float x = screenRect.xMin + rect.X / bookLayoutResolution.x * screenRect.width;
            float y = screenRect.yMin + rect.YMax / bookLayoutResolution.y * screenRect.height;
            float w = rect.Width / bookLayoutResolution.x * screenRect.width;
            float h = rect.Height / bookLayoutResolution.y * screenRect.height;

            return Rect.MinMaxRect ( x, y - h, x + w, y );
        }

        /// <summary>
        /// Truncates to whole seconds and pads them to two digits: 125.7 shows as "2:05".
        /// </summary>
        private void UpdateTimeLabel(TMP_Text label, float time)
        {
            int seconds = ((int) time) % 60;
            int minutes = ( (int) time ) / 60;
            label.SetTextSafe($"{minutes}:{seconds:00}");
        }
        #endregion

        /// <summary>
        /// Applies the events between the two times to the book. A window starting at zero first
        /// gets a SessionChange, PageChange and HelpSelected inserted for each type it lacks, taken
        /// from the session at time zero, so seeking back fully resets the state.
        /// </summary>
        private void PerformEvents(float lastTime, float currentTime)
        {
            var newEvents = args.Data.GetEventsBetween(lastTime, currentTime).ToList();

            // Initializing for the first time if the session is from the middle
            if (lastTime == 0)
            {
                if (newEvents.All(e => e.EventType != SessionEventType.SessionChange))
                    newEvents.Insert(0, new SessionEvent(SessionEventType.SessionChange, GetCurrentArguments().Data.GetInfo(time: 0).Id, 0));
                if (newEvents.All(e => e.EventType != SessionEventType.PageChange))
                    newEvents.Insert(1, new SessionEvent(SessionEventType.PageChange, GetCurrentArguments().Data.GetInfo(time: 0).FirstPage, 0));
                if (newEvents.All(e => e.EventType != SessionEventType.HelpSelected))
                    newEvents.Insert(2, new SessionEvent(SessionEventType.HelpSelected, new HelpSelectedEventValue(null, ReadingHelpType.None), 0));
            }

            // A dismissal in the window overrides warnings in it; with neither, the last earlier
            // warning decides, and if it is absent or false the warning is hidden at once without
            // fading.
            if (newEvents.Any(e => e.EventType == SessionEventType.HeadboxDismissed)) // There is a recent data point
            {
                newEvents = newEvents.Where(e => e.EventType != SessionEventType.HeadboxWarning).ToList();
            }
            else if (!newEvents.Any(e => e.EventType == SessionEventType.HeadboxWarning)) // If nothing has changed, check for previous states
            {
                var prevStates = args.Data.GetEventsBetween(0, lastTime, SessionEventType.HeadboxWarning);
                if (prevStates.Count == 0 || prevStates.Last().GetValue <bool> () == false)
                {
                    headboxWarning.alpha = 0f;
                }
            }

            // Execute events in sets of 1 pagechange and 1 helpselect
            var orderedGroups = newEvents.GroupBy(e => e.EventType).OrderBy(g => newEvents.IndexOf(g.Last()));
            foreach (var group in orderedGroups)
            {
                switch (group.Key)
                {
                    case SessionEventType.SessionChange:
                    case SessionEventType.PageChange:
                    case SessionEventType.HelpSelected:
                    case SessionEventType.HelpCharacter:
                    case SessionEventType.HeadboxWarning:
                    case SessionEventType.HeadboxDismissed:
                        ExecuteEvent(new Tuple<SessionEventType, IEnumerable<SessionEvent>>(group.Key, group));
                        break;
                    case SessionEventType.HeadboxResume:
                        break;
                    default:
                        Debug.LogWarningFormat("{0} Events ({1}) not handled in Replay:\n{2}", group.Count(), group.Key, group.BuildString("\n"));
                        break;
                }
            }
        }

        private void ExecuteEvent(SessionEvent curEvent)
        {
            if (curEvent == null)
                return;
            ExecuteEvent(new Tuple <SessionEventType, IEnumerable <SessionEvent>> ( curEvent.EventType, new[] { curEvent }) );
        }

        /// <summary>
        /// Applies one group using its last usable event; any exception goes to both the error
        /// logger and the console so the remaining groups still run.
        /// </summary>
        private void ExecuteEvent ( Tuple<SessionEventType, IEnumerable<SessionEvent>> curEventGroup)
        {
            try
            {
                if (curEventGroup == null)
                    return;

            switch (curEventGroup.Item1)
            {
                case SessionEventType.SessionChange:
                        var sessionChange = curEventGroup.Item2.Last();
                        var sessionId = sessionChange.GetValue<long>();
                        // The book is reloaded only when the session really changes, using the
                        // event time to pick the layout.
                        if (lastSessionId != sessionId)
                            SetDisplayBook(sessionChange.Time);
                    break;
                case SessionEventType.PageChange:
                        var pageChange = curEventGroup.Item2.Last();
                        var newPageIndex = pageChange.GetValueInt();
                        if (guiBook.GetPage() != newPageIndex)
                            guiBook.SetPage(newPageIndex);
                    break;
                case SessionEventType.HelpSelected:
                    SessionEvent curHelpSelect = null;

                    try
                    {
                        // Only consider Enabled Help-Languages
                        curHelpSelect = curEventGroup.Item2.LastOrDefault(e => e.GetValue<HelpSelectedEventValue>().HelpMode != ReadingHelpType.MirrorWord) 
                            ?? null;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException ( ex );
                        Debug.LogWarningFormat( "Unable to parse last HelpSelected value:\n{0}", curEventGroup.Item2.BuildString( e => e.Value != null ? e.ToString () : "null" ) );
                    }

                    if (curHelpSelect == null) // Nothing usable, so cancel
                        break;

                    var value = curHelpSelect.GetValue<HelpSelectedEventValue>();

                    guiBook.SecureHelpMode(value.HelpMode);

                    if (value.HelpMode == ReadingHelpType.None) // Remove HelpSelector if none
                    {
                        guiBook.DismissHelpSelector();
                    }
                    else if (value.WordIndex != null) // Place it at the position of the helpWord
                    { 
                            if (value.HelpMode != ReadingHelpType.MirrorWord) // No help selector is given when it presents a mirrored word
                            guiBook.ShowHelpSelector(value);
                    }
                    else // Invalid data. No help mode given no word index either.
                    {
                        Debug.LogWarningFormat("HelpSelectedEvent contained HelpMode ({0}) but no WordIndex.", value.HelpMode);
                    }
                    break;
                case SessionEventType.HelpCharacter:
                    var hce = curEventGroup.Item2.Last().GetValue<HelpCharacterEventValue>();
                    guiBook.ColorHelpCharacters(hce.CharacterIndices);
                    break;
                case SessionEventType.HeadboxWarning:
                case SessionEventType.HeadboxDismissed:
                    bool isShowing = headboxWarning.alpha > 0f;
                    var hse = curEventGroup.Item2.Last();
                    // A dismissal always hides; a warning shows or hides by its boolean value,
                    // fading over 0.1 s to half alpha or to zero.
                    bool shouldShow = hse.EventType != SessionEventType.HeadboxDismissed && hse.GetValue<bool>();

                    if ( !isShowing && shouldShow ) // FadeIn
                    {
                        headboxWarning.DOFade(0.5f, 0.1f);
                    }
                    else if (isShowing && !shouldShow) // FadeOut
                    {
                        headboxWarning.DOFade(0f, 0.1f);
                    }
                    break;
                default:
                    Debug.LogWarningFormat("Session Event type \"{0}\" sent for execution but not handled.", curEventGroup.Item1);
                    break;
            }
        }
            catch ( Exception ex)
            {
                ExceptionLogger.LogException ( ex );
                Debug.LogException ( ex );
            }
        }

        /// <summary>
        /// Pauses on every tab switch and hides the book while the review tab is open.
        /// </summary>
        private void OnTabChanged ( int index )
        {
            player.Pause ();
            
            switch (index)
            {
                case 0:
                    guiBook.gameObject.SetActive(true);
                    break;
                case 1:
                    guiBook.gameObject.SetActive(false);
                    break;
            }
        }

        /// <summary>
        /// Keeps the order of resolvedAttentions, so MarkAttentionWord prefers earlier entries.
        /// </summary>
        private List<ResolvedAttention> GetAttentionsForTime(float time)
        {
            return resolvedAttentions.Where(mr => (mr.IsTimeWithin(time))).ToList();
        }
    }
}
