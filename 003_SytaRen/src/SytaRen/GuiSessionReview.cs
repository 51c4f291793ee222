/*
 * Builds a review screen for one reading session with a reading-speed graph, the session notes,
 * attention notes grouped by type, the reading help used on each word, and the misread words.
 * SetSession stores the session and its users, but the content is only rebuilt in OnEnable, so the
 * session must be set before the screen is enabled or re-enabled. Each section clears its layout
 * and fills it again from SessionData. Clicks on entries build ReplayArguments and raise
 * InvokeTransition through EventManager with TransitionShowReplay. Submitted notes are saved
 * through the server API.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DG.Tweening;
using SytaRen.AttentionPatterns;
using SytaRen.Extensions;
using SytaRen.Help;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SytaRen.Table;
using SytaRen.TransferModel;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using SmartLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Zenject;
using Debug = UnityEngine.Debug;
using EventValues = SytaRen.TransferModel.EventValues;

namespace SytaRen
{

	public class GuiSessionReview : MonoBehaviour
	{

		[SerializeField] private TMP_Text headerReadingSpeed = null;
		[SerializeField] private TMP_Text subtitleReadingSpeed = null;
		[SerializeField] private MultiGraph readingSpeedGraph = null;
		[SerializeField] private UserNoteArea noteArea = null;
		[SerializeField] private GuiAttention attentionPrefab = null;
		[SerializeField] private TMP_Text attentionNotesTextPrefab = null;
		[SerializeField] private TMP_Text headerAttentionNotes = null;
		[SerializeField] private TableLayoutGroup attentionNotesTable = null;
		[SerializeField] private TMP_Text headerHelp = null;
		[SerializeField] private TableLayoutGroup helpTable = null;
		[SerializeField] private TMP_Text headerMisread = null;
		[SerializeField] private LayoutGroup layoutMisread = null;

        /// <summary>
        /// Upper bound on the number of points in the reading-speed graph; CalculateSplitSeconds
        /// widens the interval until the session length divided by it, floored, is at most this
        /// value.
        /// </summary>
        private const int MAXIMUM_SPLIT_TIMES = 8;

        /// <summary>
        /// Stays null until SetSession is called; while it is null, OnEnable builds nothing.
        /// </summary>
        private SessionData data = null;
		private IEnumerable<User> users = null;
		/// <summary>
		/// Guards the one-time setup in Start, which can be reached from Unity, OnEnable and
		/// SetSession; without it the SubmitEvent listener would be added again on each call, and
		/// one submit would save several times.
		/// </summary>
		private bool started = false;

        [Inject]
        public EventManager EventManager { private get; set; }

	    [Inject]
	    public ILoginManager Login { private get; set; }

	    [Inject]
	    public IServerAPI Server { private get; set; }

	    [Inject]
	    public DI.Factories.ReadingHelpFactory HelpFactory { private get; set; }

		private void Start()
		{
			if (!started)
			{
				headerReadingSpeed.text = LanguageManager.Instance.GetTextValue("review.speed.header");
				subtitleReadingSpeed.text = LanguageManager.Instance.GetTextValue("review.speed.subtitle");

				var notesHeader = LanguageManager.Instance.GetTextValue("review.notes.header");
				var notesPlaceholder = LanguageManager.Instance.GetTextValue("review.notes.placeholder");
				noteArea.SetLocalization(notesHeader, notesPlaceholder);

				headerAttentionNotes.text = LanguageManager.Instance.GetTextValue("review.attentions.header");

				headerHelp.text = LanguageManager.Instance.GetTextValue("review.help.header");

				headerMisread.text = LanguageManager.Instance.GetTextValue("review.misread.header");

				attentionNotesTable.SetColumnWeak(1);

				noteArea.SubmitEvent.AddListener(SaveSessionNote);

				started = true;
	    	}
		}

		/// <summary>
		/// Unity calls OnEnable before Start on first activation, so Start is called explicitly
		/// here to have the headers and the note listener ready before the content is built.
		/// </summary>
		public void OnEnable()
		{
			if (data != null)
			{
				Start();
				UpdateContent();
			}
		}

		/// <summary>
		/// Only stores the session and updates the note area's users; the review content is filled
		/// on the next OnEnable.
		/// </summary>
		public void SetSession(SessionData data, IEnumerable<User> users)
		{
			Start();

			this.data = data;
			this.users = users;

			noteArea.SetUsers(Login.CurrentUser, users);
        }

        /// <summary>
        /// The graph is cleared before new points are added, because PopulateReadingSpeedGraph only
        /// appends.
        /// </summary>
        private void UpdateContent()
        {
            readingSpeedGraph.Clear();
            readingSpeedGraph.ShowLegend(false);

            PopulateReadingSpeedGraph();

            SetSessionNotes();

            SetAttentionNotes();

            SetUsedHelp();

            SetMisreadWords();

        }

        /// <summary>
        /// MisreadWords maps a word index to the word text. Entries are grouped case-insensitively
        /// and ordered by their earliest index. For example, {5:"The", 12:"the", 30:"cat"} gives
        /// "The" with a count of 2 first, then "cat" alone in red.
        /// </summary>
        private void SetMisreadWords()
        {
            layoutMisread.ClearLayouted();

            var grouped =
                from kv in data.Info.MisreadWords
                group kv by kv.Value.ToLower() into g
                orderby g.Min(kv => kv.Key) // first occurrence in text
                select g;

            foreach (var group in grouped)
            {
                // The entry with the lowest index supplies the spelling that is shown.
                var word = group.MinBy(kv => kv.Key);
                var text = Instantiate(attentionNotesTextPrefab);
                string title;

                // A word misread once is shown plainly in red; repeated words use the count format
                // with the red color passed as hex.
                if (group.Count() == 1)
                {
                    title = word.Value;
                    text.color = Color.red;
                }
                else
                {
                    title =
                        string.Format(DRASATORConstants.MISREAD_COUNT_FORMAT, word.Value, group.Count(), DRASATORConstants.COLOR_RED_REPLAY_FOCUS.ToHex());
                }

                text.text = title;

                // The lambda captures the whole group, so one click highlights every occurrence of
                // the word in the replay.
                text.SecureComponent<Button>().onClick.AddListener(() => OnMisreadWordClicked(group));

                text.transform.SetParent(layoutMisread.transform, false);
            }
        }

        /// <summary>
        /// Each index is turned into the time the word was first shown, so the replay can jump to
        /// every misread occurrence.
        /// </summary>
        private void OnMisreadWordClicked(IEnumerable<KeyValuePair<int, string>> words)
	    {
            var args = new GuiReplay.ReplayArguments(data.Id);
	        args.Data = data;

	        foreach (var kv in words)
	        {
	            var seconds = data.GetFirstWordShowing(kv.Key); 

	            args.AddHighlight(kv.Value, seconds, kv.Key);
            }

            EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionShowReplay(args));
	    }

	    /// <summary>
	    /// Writes one row per word that received help, ordered by word index. Column 0 holds the
	    /// word, and column 1 + i holds the icon for the i-th help type in HelpFactory.CreateAll
	    /// order.
	    /// </summary>
	    private void SetUsedHelp()
	    {
	        helpTable.ClearLayouted();
	        var row = 0;

	        var grouped =
	            from e in data.GetEvents(SessionData.SessionEventType.HelpSelected) 
	            group e by e.GetValue<EventValues.HelpSelectedEventValue>().WordIndex into g
	            where g.Key.HasValue // Menu Open event, not a word
	            orderby g.Key
	            select g;

	        // Pairs each audio event with the HelpSelected event before it, ordered by audio time
	        // and deduplicated by that help event's word index. The audio column can then link to
	        // the earliest playback for each word.
	        var openBeforeEvents = LINQExtensions.DistinctBy(
	            (
	                from e in data.GetAudioEvents()
	                select new Tuple<SessionData.SessionEvent, SessionData.SessionEvent>
	                (
	                    e,
	                    data.GetEventBefore(e, SessionData.SessionEventType.HelpSelected)
	                )
	            ).OrderBy(t => t.Item1.Time), g => g.Item2.GetValue<EventValues.HelpSelectedEventValue>().WordIndex);

	        var allHelp = HelpFactory.CreateAll().ToArray();

            foreach (var wordHelp in grouped)
	        {
                // The earliest help event of the word is the target when the word text itself is
                // clicked.
                var firstEvent = wordHelp.MinBy(e => e.Time);

		        var action = new Action(() => OnUsedHelpClicked(firstEvent));

		        TableLayoutUtils.WriteToCellPrefab(row, 0, 1, 1, data.BookLayout.GetWord(wordHelp.Key.Value).Word, attentionNotesTextPrefab, helpTable, action);

		        for (var i = 0; i < allHelp.Length; i++)
		        {
		            var helpType = allHelp[i].GetHelpType();

		            SessionData.SessionEvent ofType = null;

                    // Audio use is found through the audio event pairing; every other help type
                    // matches the word's first selection event whose HelpMode equals that type.
                    if (helpType == ReadingHelpType.Audio)
                    {
                        var tuple = openBeforeEvents.FirstOrDefault(t => t.Item2.GetValue<EventValues.HelpSelectedEventValue>().WordIndex == wordHelp.Key);
                        if (tuple != null)
                        {
                            ofType = tuple.Item1;
                        }
                    } else
                    {
                        ofType = wordHelp.FirstOrDefault(e => e.GetValue<EventValues.HelpSelectedEventValue>().HelpMode == helpType);
                    }

		            if (ofType != null)
		            {
		                var clickAction = new UnityAction(() => OnUsedHelpClicked(ofType));
		                var icon = DRASATORUtils.GetReadingHelpIcon(allHelp[i], true);
		                // A help type without an icon leaves its cell empty, and the row still
		                // counts.
		                if (icon == null)
		                {
		                    continue;
		                }
		                icon.SecureComponent<Button>().onClick.AddListener(clickAction);
		                TableLayoutUtils.PlaceInCell(row, 1 + i, 1, 1, icon, helpTable);
		            }
		        }
                // The row advances once per word, whatever number of icons was placed.
                row++;
	        }
	    }

        private void OnUsedHelpClicked(SessionData.SessionEvent sessionEvent)
	    {
            var args = new GuiReplay.ReplayArguments(data.Id);
            args.Data = data;
            // For example, an event at 12.5 s starts the replay at 12.51 s.
            args.StartObject = sessionEvent.Time + 0.01f; // + 0.01s to overcome rounding precision problems and show the marker

            EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionShowReplay(args));
	    }

	    /// <summary>
	    /// Visible resolved attentions are grouped by TypeId in ascending order. Column 0 holds one
	    /// icon per group, showing the group's earliest attention and the size of the whole group,
	    /// including attentions without notes. Column 1 holds one row for each note.
	    /// </summary>
	    private void SetAttentionNotes()
	    {
	        var ownUser = Login.CurrentUser;
	        attentionNotesTable.ClearLayouted();

	        var row = 0;
	        var grouped =
	            from a in data.GetResolvedAttentions()
	            where !a.Attention.Hidden
	            group a by a.Attention.TypeId into g
	            orderby g.Key // type
	            select g;

	        foreach (var group in grouped)
	        {
	            var attentions = 
	                (from a in @group 
	                where a.Attention.Notes.Count > 0 
	                orderby a.GetStartTime() 
	                select a).ToArray();

	            var icon = Instantiate(attentionPrefab);

	            icon.SetAttention(group.MinBy(a => a.GetStartTime()));
	            icon.SetNumber(group.Count());
                icon.onClick.AddListener(() => OnAttentionIconClicked(icon));

	            icon.SecureComponent<TableLayoutElement>().verticalAlignment = TableLayoutElement.VerticalAlignment.Top;
	            // The icon spans the rows of the attentions that have notes, and at least one row.
	            icon.GetComponent<TableLayoutElement>().rowSpan = Mathf.Max(1, attentions.Count());

	            TableLayoutUtils.PlaceInCell(row, 0, 1, 1, icon, attentionNotesTable);

                for (var i = 0; i < attentions.Length; i++)
                {
                    var att = attentions[i];
                    string title;
                    // Type id 1 is titled by page, shown 1-based: page index 0 becomes 1.
                    if (group.Key == 1) // image attention
                    {
                        title = LanguageManager.Instance.GetTextValueFormatted("review.notes.imagepage", att.GetPageIndex() + 1);
                    }
                    else
                    {
                        title = att.GetFocusWord();
                    }

                    for (var j = 0; j < att.Attention.Notes.Count; j++)
                    {
                        // Notes are keyed by user id; Skip(j).First() walks to the j-th entry.
                        var userNote = att.Attention.Notes.Skip(j).First();
                        var clickAction = new Action(() => OnAttentionNoteClicked(att, userNote.Key));

                        // The user's own notes carry no name. Other notes show the author's
                        // FullName looked up in the users passed to SetSession.
                        var userName =
                            userNote.Key == ownUser.Id ? string.Empty : $@" <b>({users.First(u => u.Id == userNote.Key).FullName})</b>";

                        var attentionNoteTextFormat = string.Format(DRASATORConstants.ATTENTION_NOTE_FORMAT, title, userNote.Value, DRASATORConstants.COLOR_GRAY_BOOK_WORD.ToHex(),
                            userName);

                        var noteText = TableLayoutUtils.WriteToCellPrefab(row, 1, 1, 1, attentionNoteTextFormat,
                            attentionNotesTextPrefab, attentionNotesTable, clickAction);

                        noteText.GetComponent<LayoutElement>().enabled = false;

                        row++;

                        // The last note of a group gets a bottom margin of 5 instead of 2, which
                        // separates it from the next group.
                        if (i == attentions.Length - 1 && j == att.Attention.Notes.Count - 1)
                        {
                            noteText.margin = new Vector4(noteText.margin.x, 2, noteText.margin.z, 5);
                        }
                        else
                        {
                            noteText.margin = new Vector4(noteText.margin.x, 2, noteText.margin.z, 2);
                        }
                    }
                }

                // A group with no noted attentions still takes one row, so its icon does not share
                // a row with the next group.
                if (attentions.Count() == 0)
	            {
	                row++;
	            }
	        }
	    }

        /// <summary>
        /// The replay starts at this attention and the note author's id, with its attention type
        /// toggled on.
        /// </summary>
        private void OnAttentionNoteClicked(ResolvedAttention att, long userId)
	    {
            var args = new GuiReplay.ReplayArguments(data.Id);
	        args.Data = data;
	        args.ToggledAttentions.Add(att.Attention.TypeId);
	        args.StartObject = new Tuple<Attention, long>(att.Attention, userId);

	        UnityDebug.LogMethod(att.Attention.Id, userId);

            EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionShowReplay(args));
        }

	    /// <summary>
	    /// The replay starts at the attention the icon shows, which is the earliest in its group,
	    /// with that type toggled on.
	    /// </summary>
	    private void OnAttentionIconClicked(GuiAttention icon)
		{
			var args = new GuiReplay.ReplayArguments(data.Id);
			args.Data = data;
			args.StartObject = icon.GetAttention().Attention;
			args.ToggledAttentions.Add(icon.GetAttention().Attention.TypeId);

			this.EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, TransitionShowReplay(args));
		}

		private void SetSessionNotes()
		{
			noteArea.SetNotes(data.Info.Notes);
		}

		/// <summary>
		/// For example, a length of 200 s gives a split of 30 and six points: 0–30, … 150–200. The
		/// last point runs to the full length, so the leftover seconds are folded into it. Sessions
		/// shorter than the split give no points.
		/// </summary>
		private void PopulateReadingSpeedGraph()
		{
			int split = CalculateSplitSeconds(data.Info.LengthSeconds);
			int splitTimes = Mathf.FloorToInt(data.Info.LengthSeconds/split);
			for (int i = 0; i < splitTimes; i++)
			{
				int start = i * split;
				int end = i == splitTimes - 1 ? (int) data.Info.LengthSeconds : start + split;

				float speed = SessionUtils.GetSeenWordsPerMinute(data.CleanedScanpath, start, end);
				readingSpeedGraph.AddPoint
                (
                    string.Format(LanguageManager.Instance.GetTextValueFormatted("review.speed.seconds", start, end)), speed, null
                );
			}
		}

	    /// <summary>
	    /// Starts at 30 s, jumps to 60, then grows by 60. For example, with 600 s: 600/30 = 20 &gt;
	    /// 8, then 600/60 = 10 &gt; 8, then 600/120 = 5, so the result is 120.
	    /// </summary>
	    private int CalculateSplitSeconds(float length)
	    {
	        var spacing = 30;

            while (Mathf.FloorToInt(length/spacing) > MAXIMUM_SPLIT_TIMES)
	        {
	            if (spacing < 60)
	            {
	                spacing = 60;
	            } else
	            {
	                spacing += 60;
	            }
	        }

	        return spacing;
        }

		private void SaveSessionNote(string newNote)
		{
			// Skips the server call when the note is unchanged. The local copy is updated before
			// the request, and it is rolled back if saving fails, so the next submit sends it again.
			var info = data.Info;
			var userId = Login.CurrentUser.Id;
			var oldNote = info.GetOwnNote(userId);
			if (newNote != oldNote)
			{
                info.SetOwnNote(newNote, userId);
				Server.SetSessionNote(info.Id, newNote, (success, status) =>
				{
					// A later save may already have replaced the local copy; only this one is undone.
					if (!success && info.GetOwnNote(userId) == newNote)
					{
						info.SetOwnNote(oldNote, userId);
					}
					OnNoteSaved(success, status);
				});
			}
		}

		/// <summary>
		/// Only a successful save raises OnDataSaved; the rollback after a failure is done by the
		/// caller's callback.
		/// </summary>
		private void OnNoteSaved(bool success, HttpStatusCode status)
		{
		    if (success)
		    {
		        EventManager.TriggerEvent(EventManager.Event.OnDataSaved);
            }
        }

        /// <summary>
        /// Every click handler on this screen uses this to open the GuiReplay screen with the given
        /// arguments.
        /// </summary>
        [ScreenTransition]
	    public static ScreenTransition TransitionShowReplay(GuiReplay.ReplayArguments args)
	    {
	        return ScreenTransition.CreateCustomTransition<GuiReplay>(c =>
                c.SecureScreen<GuiReplay, GuiReplay.ReplayArguments>(args));
	    }

    }

}
