/*
 * Fills one row of a session list with a reading session's date, book title, readability score,
 * cover, reading-speed bar diagram and word counts, and lets the user open a replay of that
 * session. The nested factory instantiates the row prefab through the DI container and then calls
 * SetSession, so the injected Server and Culture are already set when it runs. SetSession starts
 * two server requests whose callbacks fill in the cover and, for eye-tracked sessions, a table of
 * the longest fixations. Each cell of that table opens a replay that highlights its word.
 * Eye-tracked sessions show seen-word figures and other sessions show presented-word figures.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using System.Linq;
using System.Collections.Generic;
using SytaRen.Screen;
using SytaRen.TransferModel.Session;
using SytaRen.Table;
using TMPro;
using SmartLocalization;
using System.Globalization;
using static SytaRen.Screen.GuiReplay;
using SytaRen.Extensions;
using SytaRen.Screen.Transition;
using SytaRen.Web;
using Zenject;
using System.Net;
using SytaRen.TransferModel.Utilities.Fixation;

namespace SytaRen
{
    public class GuiSessionDetailsRow : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text dateText = null;
        [SerializeField]
        private TMP_Text titleText = null;
        [SerializeField]
        private TMP_Text lixText = null;
        [SerializeField]
        private Image coverImage = null;
        [SerializeField]
        private Button btnScanpath = null;

        [SerializeField]
        private TMP_Text gazeHeader = null;
        [SerializeField]
        private TMP_Text gazeSubtitle = null;
        [SerializeField]
        private TableLayoutGroup gazeTable = null;
        [SerializeField]
        private TMP_Text textPrefab = null;

        [SerializeField]
        private TMP_Text boxHeader = null;
        [SerializeField]
        private TMP_Text boxSubtitle = null;
        [SerializeField]
        private GuiBarDiagram boxPlot = null;

        [SerializeField]
        private TMP_Text wordsHeader = null;
        [SerializeField]
        private TMP_Text wordsNow = null;
        [SerializeField]
        private TMP_Text wordsTotal = null;

        [SerializeField]
        private TMP_Text wordsNowLabel = null;
        [SerializeField]
        private TMP_Text wordsTotalLabel = null;

        /// <summary>
        /// Builds the push transition to GuiReplay that both the play button and the fixation table
        /// cells send through EventManager.
        /// </summary>
        [ScreenTransition]
        public static ScreenTransition TransitionShowReplay(ReplayArguments args)
        {
            return ScreenTransition.CreatePushTransition<GuiReplay, ReplayArguments>(args);
        }

        [Inject] public EventManager EventManager { private get; set; }
        [Inject] public IToast Toast { private get; set; }
        [Inject] public CultureInfo Culture { private get; set; }
        [Inject] public IServerAPI Server { private get; set; }

        private void Start()
        {
            gazeHeader.text = LanguageManager.Instance.GetTextValue("student.profile.words.header");
            gazeSubtitle.text = LanguageManager.Instance.GetTextValue("student.profile.words.subtitle");

            boxHeader.text = LanguageManager.Instance.GetTextValue("student.sessions.readingspeed");

            wordsHeader.text = LanguageManager.Instance.GetTextValue("bookresult.wordsread");
            wordsNowLabel.text = LanguageManager.Instance.GetTextValue("student.sessions.words.now");
            wordsTotalLabel.text = LanguageManager.Instance.GetTextValue("student.sessions.words.total");

            // Only a row with no sprite yet is reset, so a cover that was already assigned before
            // Start runs is kept.
            if (coverImage.sprite == null)
            {
                coverImage.SetSprite(null);
            }
        }

        private void Update()
        {

        }

        /// <summary>
        /// Reads the Button on the row's own GameObject on each access, so the row prefab must
        /// carry a Button component.
        /// </summary>
        public Button.ButtonClickedEvent onClick
        {
            get { return GetComponent<Button>().onClick; }
        }

        public void SetSession(SessionInfo info, IEnumerable<SessionInfo> before)
        {
            // Union drops duplicates, so info is counted once even if before contains it, and the
            // list is sorted newest first. For example, sessions at 10:00 and 11:00 plus info at
            // 12:00 give [12:00, 11:00, 10:00], and index 1 is the 11:00 session.
            List<SessionInfo> bookSessions = before
                .Union(new SessionInfo[] { info })
                .OrderByDescending(s => s.GlobalStartTime)
                .ToList();

            dateText.text = info.GlobalStartTime.LocalDateTime.ToString(DRASATORConstants.TIMESTAMP_FORMAT_LOCALTIME, Culture);
            // Each call to SetSession adds another listener; the lambda captures info so the
            // button always replays this row's session.
            btnScanpath.onClick.AddListener(() => OnPlayClicked(info));
            btnScanpath.GetComponentInChildren<TMP_Text>().text = LanguageManager.Instance.GetTextValue("student.sessions.play");

            lixText.text = LanguageManager.Instance.GetTextValueFormatted("bookselect.lix", info.Book.GetLixInt());
            titleText.text = info.Book.Metadata != null ? info.Book.Metadata.Title : string.Empty;

            Server.GetBookCover(info.BookId, OnBookCoverResponse);

            if (info.IsEyeTracked)
            {
                // Caps the server reply at seven fixations, which become at most seven table rows
                // in OnLongestFixResponse.
                int toDisplay = 7;
                Server.GetSessionLongestFix(info.Id, toDisplay, OnLongestFixResponse);
            }

            float latest;
            float previous;
            float average;
            string boxTitle;
            if (info.IsEyeTracked)
            {
                latest = info.SeenWPM;
                // When info is the only session, there is no earlier entry and the previous bar is
                // 0.
                previous = bookSessions.Count() > 1 ? bookSessions[1].SeenWPM : 0;
                average = bookSessions.GetAverageSeenWPM();
                boxTitle = LanguageManager.Instance.GetTextValue("teacher.students.columns2");
            }
            else
            {
                latest = info.PresentedWPM;
                previous = bookSessions.Count() > 1 ? bookSessions[1].PresentedWPM : 0;
                average = bookSessions.GetAveragePresentedWPM();
                boxTitle = LanguageManager.Instance.GetTextValue("teacher.students.columns3");
            }

            // The diagram takes its values in the order previous, latest, average; the
            // eye-tracking branch above decides which WPM figures fill them.
            boxPlot.SetValues(previous, latest, average);
            boxSubtitle.text = boxTitle;

            if (info.IsEyeTracked)
            {
                wordsNow.text = info.SeenWordsCount.ToString();
                wordsTotal.text = bookSessions.GetTotalSeenWords().ToString();
            }
            else
            {
                wordsNow.text = info.PresentedWordsCount.ToString();
                wordsTotal.text = bookSessions.GetTotalPresentedWords().ToString();
            }
        }

        private void OnPlayClicked(SessionInfo info)
        {
            // Replay is offered for any processing state except Ongoing; a session still being
            // processed only shows a toast.
            if(info.IsProcessed != TransferModel.Enum.SessionProcessed.Ongoing)
            {
                EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionShowReplay(new ReplayArguments(info.Id)));
            }
            else
            {
                Toast.Show(LanguageManager.Instance.GetTextValue("session.processing"), true);
            }
        }

        private void OnLongestFixResponse(List<FixationInfo> mostSeen, HttpStatusCode status)
        {
            // if the response is unsuccessful or has no data, stop
            if(status != HttpStatusCode.OK || mostSeen == null)
            {
                return;
            }

            // if the view has been removed, stop
            if(gazeTable == null)
            {
                // Unity's == null is also true for a destroyed component, so a reply that arrives
                // after the row was removed writes nothing.
                return;
            }

            for (int i = 0; i < mostSeen.Count; i++)
            {
                // curFix is declared inside the loop, so each lambda below captures its own
                // fixation and not the last one.
                FixationInfo curFix = mostSeen[i];
                string word = string.Empty;
                string text = string.Empty;
                Action onClick = null;

                // Finds the fixation in the loaded session data whose Index matches this one and
                // uses its StartTime as the highlight time. First throws if no fixation matches.
                Func<ISessionData, float> order = s => s.GetFixations().First(f => f.Index == curFix.FixationIndex).StartTime;
                // The word index is constant for this highlight and does not depend on the session
                // data.
                Func<ISessionData, int?> indexGetter = s => curFix.WordIndex;

                ReplayArguments args = new ReplayArguments(curFix.SessionId);
                args.AddHighlightDynamic(curFix.Word, order, indexGetter);

                // Both cells of a row share this action, so clicking the word or its duration
                // opens the same replay.
                onClick = () => EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionShowReplay(args));

                word = curFix.Word;
                // Duration is formatted with two decimals in the injected culture.
                text = curFix.Duration.ToLocalString(2, Culture);

                // Row i holds the word in column 0 and its duration in column 1, each one cell
                // wide and high.
                TableLayoutUtils.WriteToCellPrefab(i, 0, 1, 1, word, textPrefab, gazeTable, onClick);
                var label = TableLayoutUtils.WriteToCellPrefab(i, 1, 1, 1, text, textPrefab, gazeTable, onClick);
                // Only the duration cell is recoloured and right-aligned, and only when the helper
                // returned a label.
                if(label != null)
                {
                    label.color = DRASATORConstants.COLOR_PROFILE_NUMBER;
                    label.alignment = TextAlignmentOptions.BaselineRight;
                }
            }
        }

        private void OnBookCoverResponse(Sprite response, HttpStatusCode status)
        {
            // The status code is ignored; any null sprite, including one from a failed request,
            // falls back to the missing-cover sprite.
            coverImage.SetSprite(response == null ? DRASATORUtils.GetMissingSprite() : response);
        }

        /// <summary>
        /// Declares the Zenject factory signature, so callers can create a row from a session and
        /// its earlier sessions.
        /// </summary>
        public class Factory : PlaceholderFactory<SessionInfo, IEnumerable<SessionInfo>, GuiSessionDetailsRow>
        {
            public class Custom : IFactory<SessionInfo, IEnumerable<SessionInfo>, GuiSessionDetailsRow>
            {
                [Inject]
                public DiContainer Container { get; set; }

                public GuiSessionDetailsRow Create(SessionInfo session, IEnumerable<SessionInfo> before)
                {
                    // Loads the prefab from Resources and injects it before SetSession runs, which
                    // the injected Server and Culture require.
                    GuiSessionDetailsRow row = Container.InstantiatePrefabResourceForComponent<GuiSessionDetailsRow>("Instantiate/General/GuiSessionDetailsRow");
                    row.SetSession(session, before);
                    return row;
                }
            }
        }
    }
}
