/*
 * Shows the results of one reading session: words read, reading time and the longest words, each
 * for this session and for the user's overall total, and then animates them in. Initialize stores
 * the SessionData and sets the title. AddAsyncJobs resets the widgets and queues a server request
 * for the user's stats. The response handler stores the first UserStats under the key "stats", or
 * null with a toast on failure. ProcessResult reads that value back, derives the session and
 * earlier values, and plays one DOTween sequence.
 */
using System;
using System.Linq;
using DG.Tweening;
using SytaRen.DI;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Table;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using Newtonsoft.Json.Linq;
using SmartLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace SytaRen.Screen
{
    public class GuiBookResult : GuiScreen, IInitializable<SessionData>, IAsyncInitialization
    {
        // Back
        [SerializeField] private Button btnBooks = null;
        [SerializeField] private Button btnLogout = null;

        // Header
        [SerializeField] private TMP_Text bookTitle = null;
        [SerializeField] private GuiTeacherHeader header = null;

        // Awards
        [SerializeField] private Image[] stars = null;

        // Stats
        [SerializeField] private TMP_Text wordsLabel = null;
        [SerializeField] private TMP_Text wordsValue = null;
        [SerializeField] private TMP_Text wordsNowLabel = null;
        [SerializeField] private TMP_Text wordsTotalValue = null;
        [SerializeField] private TMP_Text wordsTotalLabel = null;

        [SerializeField] private TMP_Text timeLabel = null;
        [SerializeField] private TMP_Text timeNowLabel = null;
        [SerializeField] private TMP_Text timeTotalLabel = null;

        [SerializeField] private RadialBarChart currentTimeProgress = null;
        [SerializeField] private RadialBarChart totalTimeProgress = null;
        
        [SerializeField] private TMP_Text longestLabel = null;
        [SerializeField] private TMP_Text[] longestWords = null;
        [SerializeField] private TMP_Text longestNowLabel = null;
        [SerializeField] private TMP_Text[] totalLongestWords = null;
        [SerializeField] private TMP_Text totalLongestLabel = null;

        [Inject]
        public IErrorLogger ExceptionLogger { private get; set; }
        [Inject]
        public LanguageManager Language { private get; set; }
        [Inject]
        public IToast Toast { private get; set; }

        /// <summary>
        /// The "Before" values are the user's totals with this session taken out, clamped at zero;
        /// ClearValues shows them as the starting point of the total counters.
        /// </summary>
        private int wordsNow = 0;
        private int wordsBefore = 0;
        private float timeNow = 0;
        private float timeBefore = 0;
        private string[] longestNow;
        private string[] longestTotal;
        private SessionData data;

        /// <summary>
        /// Durations in seconds; ANIMATION_STEP_TIME is also split into sixths for the six
        /// longest-word fades.
        /// </summary>
        private static readonly float ANIMATION_IN_TIME = 1f;
        private static readonly float ANIMATION_STEP_TIME = 2f;
        private static readonly float ANIMATION_STAR_TIME = 0.5f;


        private void Start()
        {

            btnBooks.onClick.AddListener(() => EventManager.TriggerEvent(EventManager.Event.OnEndOfResult));
            btnBooks.GetComponentInChildren<TMP_Text>().text = LanguageManager.Instance.GetTextValue("bookresult.continue");

            btnLogout.onClick.AddListener(() => EventManager.TriggerEvent(EventManager.Event.OnLogout, this, null));
            btnLogout.GetComponentInChildren<TMP_Text>().text = LanguageManager.Instance.GetTextValue("menu.logout");

            header.SetTitle(LanguageManager.Instance.GetTextValue("bookresult.header"));
            wordsLabel.text = LanguageManager.Instance.GetTextValue("bookresult.wordsread");
            wordsNowLabel.text = LanguageManager.Instance.GetTextValue("main.now");
            wordsTotalLabel.text = LanguageManager.Instance.GetTextValue("main.total");
            timeLabel.text = LanguageManager.Instance.GetTextValue("bookresult.timeread");
            timeNowLabel.text = LanguageManager.Instance.GetTextValue("main.now");
            timeTotalLabel.text = LanguageManager.Instance.GetTextValue("main.total");
            longestLabel.text = LanguageManager.Instance.GetTextValue("bookresult.longestwords");
            longestNowLabel.text = LanguageManager.Instance.GetTextValue("main.now");
            totalLongestLabel.text = LanguageManager.Instance.GetTextValue("main.total");

            longestWords.First().GetComponentInParent<TableLayoutGroup>().SetColumnWeak(2);
            totalLongestWords.First().GetComponentInParent<TableLayoutGroup>().SetColumnWeak(2);
        }

        private void Update()
        {
        }

        public override float Hide(bool immediately)
        {
            // Deactivates at once whatever immediately says, and returns 0f.
            gameObject.SetActive(false);
            return 0f;
        }

        public override float Show(bool reset, bool refresh, System.Collections.Generic.IEnumerable<IGuiScreen> subscreens)
        {
            //show immediately
            gameObject.SetActive(true);
            return 0f;
        }

        public override string GetScreenNameKey()
        {
            return "screen.bookresult";
        }

        public override GuiMenu.MenuOption[] GetMenuOptions()
        {
            return new[] { GuiMenu.MenuOption.Logout, GuiMenu.MenuOption.Exit };
        }
        public void Initialize(SessionData data)
        {
            this.data = data;
            // The null-conditional chain leaves an empty title when any link from data to Metadata
            // is missing.
            bookTitle.text = data?.Info?.Book?.Metadata?.Title ?? "";
        }


        public void AddAsyncJobs(LoadingTask loadAsync, out bool loadBeforeShow)
        {
            // Hides the stars, counters and word labels so an earlier result is not visible while
            // loading; the total counters use wordsBefore and timeBefore from the previous
            // ProcessResult, or zero the first time.
            ClearValues();

            // data.Info must be set here. Both the success and the error callbacks go to one
            // handler, with the error passing null, so the job is completed either way.
            loadBeforeShow = false;

            // Get User Stats
            loadAsync.AddJob("GetUserStats", t => t.Server.GetUserStats(
                new long[] { data.Info.UserId }, data.Info.InstitutionId,
                (r, code) => OnStudentResultStatsResponse(t, r),
                (err, code) => OnStudentResultStatsResponse(t, null)));
        }

        /// <summary>
        /// The request takes an array of user ids; only one id is sent, so only the first entry of
        /// the list is used.
        /// </summary>
        private void OnStudentResultStatsResponse(LoadingTask task, System.Collections.Generic.List<UserStats> response)
        {
            UserStats stats;

            if (response != null && response.Count > 0)              //SUCCESS
            {
                stats = response.First();
            }
            else //FAIL
            {
                stats = null;

                Toast.Show(Language.GetTextValue("bookresult.error.conn"), false);
            }

            // The key "stats" must match the one ProcessResult reads. It differs from the job name
            // "GetUserStats". The third argument tells whether stats were found.
            task.MarkJobComplete("stats", stats, stats != null);
        }
        public void ProcessResult(LoadingCarry carry)
        {
            // With no stats, an empty UserStats stands in, so each "before" value is clamped to
            // zero and the totals equal the session values. The header's back toggle is set only
            // when stats exist, because it reads stats.User.
            var stats = carry.GetValue<UserStats>("stats");

            if (stats == null)
            {
                stats = new UserStats();
            }
            else
            {
                header.ToggleBack(Controller, stats.User.IsTeacher);
            }


            if (data != null && data.Info != null && data.Info.Book != null)
            {
                bookTitle.text = data.Info.Book.Metadata.Title;
            }
            else
            {
                // Logs which link of the chain was null. It stops only when Info is missing,
                // because everything below reads data.Info; with only Book missing, the numbers
                // still show.
                bookTitle.text = string.Empty;

                var hasData = data != null;
                var hasInfo = hasData && data.Info != null;
                var hasBook = hasInfo && data.Info.Book != null;
                var bookId = hasBook ? data.Info.Book.Id : -1;
                ExceptionLogger.LogError("SessionResultBookNull", $"session={data?.Id}\ndata?={hasData}\ndata.Info?={hasInfo}\ndata.Info.Book?={hasBook}\nbookId={bookId}", LogType.Warning, false, false);
                if (!hasInfo)
                {
                    return;
                }
            }

            timeNow = data.Info.LengthSeconds;
            // The server total already includes this session: a total of 900 s and a session of
            // 300 s give timeBefore 600. A total of 200 s gives 0 rather than -100.
            timeBefore = Math.Max(0f, stats.TotalTime - timeNow);
            // Eye-tracked sessions count the words actually seen; other sessions count the words
            // presented.
            if (data.Info.IsEyeTracked)
            {
                wordsNow = data.Info.SeenWordsCount;
                wordsBefore = Math.Max(0, stats.SeenWordsCount - data.Info.SeenWordsCount);
            }
            else
            {
                wordsNow = data.Info.PresentedWordsCount;
                wordsBefore = Math.Max(0, stats.PresentedWordsCount - data.Info.PresentedWordsCount);
            }

            // Longest first, ties alphabetical, cut to the number of session labels: with three
            // labels, "cat", "house", "a" and "mouse" give house, mouse, cat.
            longestNow = data.GetPresentedWords()
                .OrderByDescending(w => w.Length)
                .ThenBy(w => w)
                .Take(longestWords.Length)
                .ToArray();

            if (stats.LongestPresentedWords != null)
            {
                // Merges the session words with the stored ones, without duplicates, and reorders
                // them the same way so the total column holds the overall longest; its length is
                // also capped by longestWords.Length.
                longestTotal = longestNow
                    .Union(stats.LongestPresentedWords)
                    .Distinct()
                    .OrderByDescending(w => w.Length)
                    .ThenBy(w => w)
                    .Take(longestWords.Length)
                    .ToArray();
            }
            else
            {
                longestTotal = longestNow;
            }
        
            // Resets the widgets again, now with the new before values, so the total counters
            // start from the earlier amount.
            StartAnimations();
        }

        private void StartAnimations()
        {
            ClearValues();

            ChainAnimations();
        }

        private void ClearValues()
        {
            stars.ForEach(s => s.rectTransform.localScale = Vector3.zero);

            // The session counter counts up from 0 and the total counter counts up from
            // wordsBefore.
            wordsValue.text = 0.ToString();
            wordsTotalValue.text = wordsBefore.ToString();

            wordsValue.rectTransform.localScale = Vector3.zero;
            wordsTotalValue.rectTransform.localScale = Vector3.zero;

            currentTimeProgress.ClearTime();
            totalTimeProgress.TotalSeconds = timeBefore;

            // The labels become transparent; only their alpha is animated later.
            longestWords.ForEach(l => l.color = l.color.WithAlpha(0f));
            totalLongestWords.ForEach(l => l.color = l.color.WithAlpha(0f));
        }

        /// <summary>
        /// Runs in this order: both word counters scale in together (1 s); they count up together
        /// (2 s); the session time runs (2 s), then the total time (2 s); the six longest words
        /// fade in one by one (2 s in all); all stars scale in together (0.5 s). That is 9.5 s in
        /// all.
        /// </summary>
        private void ChainAnimations()
        {
            Sequence mySequence = DOTween.Sequence();

            mySequence.Append(wordsValue.rectTransform.DOScale(1f, ANIMATION_IN_TIME).SetEase(Ease.OutQuart));
            mySequence.Join(wordsTotalValue.rectTransform.DOScale(1f, ANIMATION_IN_TIME).SetEase(Ease.OutQuart));

            var newTotal = wordsBefore + wordsNow;
            mySequence.Append(wordsValue.DOTextInt(wordsNow, ANIMATION_STEP_TIME).SetEase(Ease.OutQuart));
            mySequence.Join(wordsTotalValue.DOTextInt(newTotal, ANIMATION_STEP_TIME).SetEase(Ease.OutQuart));

            // The cast drops fractions: 600.4 + 300.9 gives 901.
            var newTotalSeconds = (int)(timeBefore + timeNow);
            mySequence.Append(currentTimeProgress.DOSeconds((int)timeNow, ANIMATION_STEP_TIME)).SetEase(Ease.OutQuart);
            mySequence.Append(totalTimeProgress.DOSeconds(newTotalSeconds, ANIMATION_STEP_TIME)).SetEase(Ease.OutQuart);

            // 2 s / 6 ≈ 0.33 s per word, so the six fades together take one step time.
            var longestStep = ANIMATION_STEP_TIME / 6;
            // Labels beyond the words available are blanked, so a session with two words leaves
            // the third label empty.
            for (var i = 0; i < longestWords.Length; i++)
            {
                if (longestNow.Length > i)
                {
                    longestWords[i].text = longestNow[i];
                }
                else
                {
                    longestWords[i].text = string.Empty;
                }
            }
            // Indexes 0 to 2 are fixed, so each word-label array needs at least three entries.
            mySequence.Append(longestWords[0].DOColorAlpha(1f, longestStep));
            mySequence.Append(longestWords[1].DOColorAlpha(1f, longestStep));
            mySequence.Append(longestWords[2].DOColorAlpha(1f, longestStep));

            for (var i = 0; i < totalLongestWords.Length; i++)
            {
                if (longestTotal.Length > i)
                {
                    totalLongestWords[i].text = longestTotal[i];
                }
                else
                {
                    totalLongestWords[i].text = string.Empty;
                }
            }
            mySequence.Append(totalLongestWords[0].DOColorAlpha(1f, longestStep));
            mySequence.Append(totalLongestWords[1].DOColorAlpha(1f, longestStep));
            mySequence.Append(totalLongestWords[2].DOColorAlpha(1f, longestStep));

            // Join links stars 1 and 2 to star 0, so all three appear after the last word.
            mySequence.Append(AwardStar(0));
            mySequence.Join(AwardStar(1));
            mySequence.Join(AwardStar(2));
        }

        private Tweener AwardStar(int index)
        {
            return stars[index].rectTransform.DOScale(1f, ANIMATION_STAR_TIME).SetEase(Ease.OutQuart);
        }
    }
}
