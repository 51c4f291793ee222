/*
 * Shows one attention type chosen in a dropdown: its localized name, a small icon, how many times
 * it occurs across the sessions in the current range, and one clickable note line per matching
 * attention that has the current user's own note. SetConfig is the path through which all of this
 * updates, whether the call comes from outside or from the dropdown's listener. It runs Start
 * first, stores the type, refreshes header, icon and count, and rebuilds the "notes" elements only
 * when their texts change. A rebuild keeps each note's hidden flag by matching on its text.
 * Clicking a note pushes the replay screen, started at that attention.
 */
using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.Screen;
using static SytaRen.Screen.GuiReplay;
using SytaRen.Screen.Transition;
using SytaRen.Services;
using SytaRen.TransferModel.Session;
using SytaRen.Utilities.Extensions;
using SmartLocalization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Zenject;

namespace SytaRen.Reports
{
    public class AttentionRCV : ReportComponentView
    {
        /// <summary>
        /// Wraps the replay arguments in a push transition to GuiReplay; the actions built by
        /// CreateReplayAttentionEvent fire it through EventManager.
        /// </summary>
        [ScreenTransition]
        public static ScreenTransition TransitionShowReplay(ReplayArguments args)
        {
            return ScreenTransition.CreatePushTransition<GuiReplay, ReplayArguments>(args);
        }

        [Inject]
        public Configuration Configuration { private get; set; }
        [Inject]
        public ILoginManager Login { private get; set; }

        [SerializeField]
        private TMP_Dropdown ddAttentions = null;

        /// <summary>
        /// Null means no type is selected; GetConfig hands this value back, so it is also the
        /// persisted config.
        /// </summary>
        private long? attentionType = null;

        /// <summary>
        /// SetConfig calls Start itself and may run before Unity does. Without this guard, the
        /// dropdown options would be reset and the listener added a second time.
        /// </summary>
        private bool isStarted = false;

        protected override void Start()
        {
            if (!isStarted)
            {
                base.Start();

                // Options are an "unselected" entry tagged null, then types 1 to 7 tagged with
                // their id.
                ddAttentions.SetOptions(GetAttentionTypeOptions(), resetValue: true);
                ddAttentions.onValueChanged.AddListener(AttentionOptionChanged);
                isStarted = true;
            }
        }

        private void Update()
        {

        }

        public override void SetConfig(object componentConfig)
        {
            // The dropdown must be filled before SetValueByTag selects the type further down.
            Start();
            base.SetConfig(componentConfig);

            // GetConfig still returns the old attentionType here. If the same type arrives again,
            // nothing is rebuilt: for example, a stored 3 followed by SetConfig(3) returns at
            // once. A null config skips this check and reaches the reset branch.
            if (componentConfig != null && componentConfig.Equals(GetConfig()))
            {
                return;
            }

            // Only a boxed long gives a value; any other type, including a boxed int, yields null.
            attentionType = componentConfig as long?;
            if (attentionType != null)
            {
                List<Tuple<string, Action>> notes = CreateNotes();
                // Texts of the existing note elements, in on-screen sibling order, so they can be
                // compared with the new list.
                List<string> currentNotes = GetElements()
                    .Where((e) => e.Name.StartsWith("notes"))
                    .OrderBy((e) => e.transform.GetSiblingIndex())
                    .Select((e) => e.GetData() as string)
                    .ToList();

                GetElement("header").SetData(SessionUtils.GetAttentionTypeLocalizedName((long)attentionType));
                GetElement("icon").SetData(SessionUtils.GetAttentionIconKey((long)attentionType)+ "_small_default");

                int count = GetAttentionCount((long)attentionType);
                GetElement("count").SetData(count.ToString());

                // Header, icon and count are already refreshed. Identical note texts in the same
                // order leave the note elements, dropdown and layout untouched.
                if (currentNotes.SequenceEqual(notes.Select((t) => t.Item1)))
                {
                    return;
                }

                // Captures text and hidden flag of every element before the notes are destroyed,
                // so a note whose text survives keeps the visibility the user set.
                var currentNoteVisibilities = GetElements().Select((e) => new Tuple<string, bool>(e.GetData() as string, e.IsHidden())).ToArray();

                DestroyElements("notes");
                for (int i = 0; i < notes.Count; i++)
                {
                    // The first note is "notes" and the rest are "notes1", "notes2" and so on. All
                    // of them match the "notes" prefix filter used above.
                    string elementName = "notes" + (i > 0 ? i.ToString() : "");

                    var textREV = GetElement(elementName) as TextREV;
                    textREV.SetData(notes[i].Item1);

                    // When several elements share a text, the first match's hidden flag is used.
                    var visibility = currentNoteVisibilities.FirstOrDefault((t) => t.Item1 == notes[i].Item1);
                    if (visibility != null)
                    {
                        textREV.SetHidden(visibility.Item2);
                    }

                    var action = notes[i].Item2;
                    // The "no notes" placeholder has a null action, so it gets no click listener.
                    if (textREV.onClick != null && action != null)
                    {
                        textREV.onClick.AddListener(action.Invoke);
                    }
                }

                // Keeps the dropdown in step when the type came from outside rather than from the
                // dropdown itself.
                ddAttentions.SetValueByTag(attentionType);

                NotifyDataChanged();

            }
            else
            {
                // A null or non-long config restores the source's default data.
                SetData(GetSource().DefaultData, null);
            }

            ReorderElements();
        }

        /// <summary>
        /// Attentions is keyed by session id. Only entries whose key is a session in the range are
        /// counted, and the counting itself is left to SessionUtils.
        /// </summary>
        private int GetAttentionCount(long attType)
        {
            IEnumerable<SessionInfo> validInfos = GetRange().Sessions;
            IEnumerable<Attention> validAtts = GetRange().SessionStats.Attentions
                    .Where((kv) => validInfos.Any((i) => i.Id == kv.Key))
                    .SelectMany((kv) => kv.Value);

            return SessionUtils.GetAttentionCount(validAtts, attType);
        }

        public override object GetConfig()
        {
            return (attentionType != null)? attentionType: null;
        }

        /// <summary>
        /// Returns null without a type or range. Otherwise each attention of the type is paired
        /// with its session from the range. An empty result becomes a single localized placeholder,
        /// so there is always at least one note line.
        /// </summary>
        private List<Tuple<string, Action>> CreateNotes()
        {
            if (attentionType != null && GetRange() != null)
            {
                var attsWInfos = GetRange().SessionStats.Attentions
                    .SelectMany((kv) => kv.Value)
                    .Where((a) => a.TypeId == attentionType)
                    .Select((a) => new Tuple<Attention, SessionInfo>(a, GetRange().Sessions.First((s) => s.Id == a.SessionId)));
                List<Tuple<string, Action>> noteActions = GetAttentionNotes(attsWInfos);
                if (noteActions.Count == 0)
                {
                    noteActions.Add(new Tuple<string, Action>(LanguageManager.Instance.GetTextValue("report.comp.attention.nonotes"), null));
                }
                return noteActions;
            }
            return null;
        }

        /// <summary>
        /// Choosing the first option passes a null tag to SetConfig, which resets the component.
        /// </summary>
        private IEnumerable<Tuple<string, object>> GetAttentionTypeOptions()
        {
            yield return new Tuple<string, object>(LanguageManager.Instance.GetTextValue("report.comp.attention.unselected"), null);
            for (long i = 1; i <= 7; i++)
            {
                string localized = SessionUtils.GetAttentionTypeLocalizedName(i);
                yield return new Tuple<string, object>(localized, i);
            }
            yield break;
        }

        /// <summary>
        /// The option index is ignored; the selected option's tag carries the type.
        /// </summary>
        private void AttentionOptionChanged(int index)
        {
            SetConfig(ddAttentions.GetTag<long?>());
        }

        private List<Tuple<string, Action>> GetAttentionNotes(IEnumerable<Tuple<Attention, SessionInfo>> atts)
        {
            List<Tuple<string, Action>> notes = new List<Tuple<string, Action>>();
            // Sorting by session start time and then attention Id gives a stable order across
            // calls, which the SequenceEqual check in SetConfig relies on. Hidden attentions and
            // those without the current user's own note are dropped.
            atts = atts
                .OrderBy((t) => t.Item2.GlobalStartTime)
                .ThenBy((t) => t.Item1.Id)
                .Where((t) => !string.IsNullOrEmpty(t.Item1.GetOwnNote(Login.CurrentUser.Id)) && !t.Item1.Hidden);
            foreach(Tuple<Attention, SessionInfo> t in atts)
            {
                Tuple<string, Action> note = new Tuple<string, Action>(AttentionToString(t.Item1, t.Item2), CreateReplayAttentionEvent(t.Item1));
                notes.Add(note);
            }

            return notes;
        }

        /// <summary>
        /// Produces "note - (start time)", with the note trimmed and the session start in local
        /// time, formatted with the configured culture.
        /// </summary>
        private string AttentionToString(Attention att, SessionInfo info)
        {
            return string.Format("{0} - ({1})", 
                att.GetOwnNote(Login.CurrentUser.Id).Trim(), 
                info.GlobalStartTime.LocalDateTime.ToString(DRASATORConstants.TIMESTAMP_FORMAT_LOCALTIME, Configuration.LANGUAGE_CULTURE));
        }

        /// <summary>
        /// The arguments are built once, when the note is created: replay that attention's session,
        /// start at the attention, and toggle its type on. Every click reuses this same object.
        /// </summary>
        private Action CreateReplayAttentionEvent(Attention att)
        {
            ReplayArguments args = new ReplayArguments(att.SessionId);
            args.StartObject = att;
            args.ToggledAttentions.Add(att.TypeId);

            return delegate
            {
                EventManager.TriggerEvent(EventManager.Event.InvokeTransition, null, TransitionShowReplay(args));
            };
        }
    }
}
