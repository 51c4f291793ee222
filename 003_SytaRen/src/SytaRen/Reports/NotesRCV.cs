using UnityEngine;
using SytaRen.Screen;
using SytaRen.Screen.Transition;
using System.Globalization;
using Zenject;
using UnityEngine.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Extensions;
using SmartLocalization;

using SessionInfo = SytaRen.TransferModel.Session.SessionInfo;
using ReplayArguments = SytaRen.Screen.GuiReplay.ReplayArguments;

namespace SytaRen.Reports {
    /// <summary>
    /// Report part that lists the current user's own notes on the sessions in range, oldest first;
    /// each entry opens that session's replay when clicked.
    /// </summary>
    public class NotesRCV : ReportComponentView
    {

        [Inject]
        public CultureInfo Culture { private get; set; }
        [Inject]
        public SytaRen.Services.ILoginManager Login { private get; set; }

        #region Transitions
        [ScreenTransition]
        public static ScreenTransition TransitionShowReplay(ReplayArguments args)
        {
            return ScreenTransition.CreatePushTransition<GuiReplay, ReplayArguments>(args);
        }
        #endregion

        public override void SetConfig(object componentConfig)
        {
            base.SetConfig(componentConfig);

            // create notes first to get their order
            var notes = CreateNotes();

            // check if notes order is same as before => return if so
            var order = GetElements().Where(e => e.Name.StartsWith("notes")).OrderBy(e => e.transform.GetSiblingIndex()) // order by hierarchy
                .Select(e => e.GetData() as string) // get actual order
                .ToList();
            // Element data holds each note's text, so an unchanged list of texts in the same order
            // skips the rebuild and keeps existing elements and listeners.
            if (order.SequenceEqual(notes.Select(t => t.Item1))) return; // if order has not changed => return

            // remember shown-status
            var shown = GetElements()
                .Select(e =>  new Tuple<string, bool>(e.Name, e.IsHidden()))
                .ToArray();

            // destroy old notes
            DestroyElements("notes");

            // create new notes
            for(int i = 0; i < notes.Count; ++i)
            {
                // Element names follow "notes", "notes1", "notes2"..., so the first note has no
                // suffix; the hidden-state lookup below relies on this naming.
                string name = "notes" + (i > 0 ? i.ToString() : "");
                var txt = GetElement(name) as TextREV;
                txt.SetData(notes[i].Item1);
                txt.SetEditMode(IsEditMode());

                // apply shown status
                var state = shown.FirstOrDefault(t => t.Item1 == name);
                // Hidden flags were captured by name before destruction; a note at a new index
                // takes over whatever state that name had.
                if (state != null) txt.SetHidden(state.Item2);

                // replay action if set
                var onClick = notes[i].Item2;
                // The "no notes" placeholder carries a null action, so it gets no click listener.
                if(txt.onClick != null && onClick != null)
                    txt.onClick.AddListener(onClick.Invoke);
            }

            // update hierarchy
            NotifyDataChanged();
        }
        
        /// <returns>List of tuples with note-text, and replay event trigger</returns>
        private List<Tuple<string, Action>> CreateNotes()
        {
            // Without a range there is no list; SetConfig then fails at notes.Select, so a range
            // must be set before configuring.
            if (GetRange() == null) return null;

            var sessions = GetRange().Sessions;

            // order sessions by global start time & filter sessions without note
            var notes = sessions
                    .OrderBy(s => s.GlobalStartTime)
                    .Where(s => !string.IsNullOrWhiteSpace(s.GetOwnNote(Login.CurrentUser.Id)))
                    .Select(s => new Tuple<string, Action>(FormatSessionNote(s), CreateReplayEvent(s)))
                    .ToList();

            // An empty result still yields one entry, the localized "no notes" text, so the view
            // always shows at least one line.
            if (notes.Count == 0)
                notes.Add(new Tuple<string, Action>(LanguageManager.Instance.GetTextValue("report.comp.attention.nonotes"), null));

            return notes;
        }

        /// <summary>
        /// Format per session in notes-list
        /// </summary>
        private string FormatSessionNote(SessionInfo session)
        {
            // Start time is shown in the device's local time, formatted with the injected culture.
            string localtime = session.GlobalStartTime.LocalDateTime.ToString(DRASATORConstants.TIMESTAMP_FORMAT_LOCALTIME, Culture);
            return string.Format("{0}: {1}", localtime, session.GetOwnNote(Login.CurrentUser.Id));
        }

        private Action CreateReplayEvent(SessionInfo session)
        {
            // create replay action
            var args = new ReplayArguments(session.Id);
            // The transition is built when clicked rather than in advance, so each click pushes a
            // fresh replay screen for this session.
            return () => EventManager.TriggerEvent(EventManager.Event.InvokeTransition, null, TransitionShowReplay(args));
        }
    }
}
