/*
 * Queries a session's recorded events by type and time, and builds fixations from its scanpath.
 * Most time queries go through GetEventsBetween, which cuts the event list with SkipWhile and
 * TakeWhile. It therefore needs GetEvents to return events in ascending Time, because an
 * out-of-order event ends the cut early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.EventValues;
using SytaRen.TransferModel.Session;
using static SytaRen.TransferModel.Session.SessionData;
using SytaRen.Utilities.Extensions;
using SytaRen.TransferModel.Utilities.Fixation;
using SytaRen.TransferModel.Utilities;

namespace SytaRen.TransferModel.Extensions
{
    public static class SessionExtensions
    {
        public static bool IsReadingHelpShowing(this ISessionData data, float time)
        {
            return data.GetReadingHelpShowing(time) != null;
        }

        public static SessionEvent GetReadingHelpShowing(this ISessionData data, float time)
        {
            // Takes the latest HelpSelected event at or before time whose mode is not Audio, so
            // choosing audio help does not hide a visual help already showing. A later None
            // selection is found here and turned into null below. With a non-audio help at 2s and
            // None at 8s, time 6 gives the 2s event and time 9 gives null.
            SessionEvent curHelpEvent = data.GetEvents().LastOrDefault(e => e.EventType == SessionEventType.HelpSelected
                && time >= e.Time && (e.GetValue<HelpSelectedEventValue>().HelpMode == ReadingHelpType.None
                || e.GetValue<HelpSelectedEventValue>().HelpMode != ReadingHelpType.Audio));
            if(curHelpEvent == null || curHelpEvent.GetValue<HelpSelectedEventValue>().HelpMode == ReadingHelpType.None) {
                return null;
            }
            return curHelpEvent;
        }

        public static FixationCollection CalculateFixations(this SessionData data, bool isRaw)
        {
            // isRaw picks RawScanpath or CleanedScanpath; the ISessionData overload below uses
            // GetScanpath instead.
            return CalculateFixations(data, isRaw, isRaw ? data.RawScanpath : data.CleanedScanpath);
        }

        public static FixationCollection CalculateFixations(this ISessionData data)
        {
            return CalculateFixations(data, false, data.GetScanpath());
        }

        private static FixationCollection CalculateFixations(this ISessionData data, bool isRaw, IEnumerable<SessionData.ScanpathPoint> scanpath)
        {
            return new FixationCollection(data, scanpath);
        }

        public static List<SessionEvent> GetEvents(this ISessionData data, SessionEventType ofType)
        {
            return data.GetEvents().Where(e => e.EventType == ofType).ToList();
        }

        public static List<SessionEvent> GetEventsBetween(this ISessionData data, float relativeStart, float relativeEnd,
            params SessionEventType[] ofType)
        {
            // Both bounds are inclusive, so start 2 and end 5 keep events at 2, 3.5 and 5. A null
            // or empty type array keeps every type.
            return data.GetEvents().SkipWhile(e => e.Time < relativeStart).TakeWhile(e => e.Time <= relativeEnd)
                .Where(e => ofType == null || ofType.IsEmpty() || ofType.Contains(e.EventType)).ToList();
        }

        public static List<SessionEvent> GetAudioEvents(this ISessionData data)
        {
            return data.GetEvents(SessionEventType.AudioFilePlayed);
        }

        public static SessionEvent GetEventBefore(this ISessionData data, SessionEvent curEvent, SessionEventType targetType)
        {
            // The search runs from 0 up to curEvent's time, so an event at the same time as
            // curEvent counts as before it even when it is listed after it.
            return data.GetEventsBetween(0f, curEvent.Time).LastOrDefault(e =>
                e != curEvent && e.EventType == targetType);
        }

        public static SessionEvent GetEventBefore(this ISessionData data, SessionEvent curEvent)
        {
            return data.GetEventsBetween(0f, curEvent.Time).LastOrDefault(e => e != curEvent);
        }

        public static SessionEvent GetPreviousPageChange(this ISessionData data, float time)
        {
            // The match must be strictly before time, while GetNextPageChange includes time
            // itself. A page change at 10 is therefore next, not previous, for time 10.
            return data.GetEventsBetween(0f, time).LastOrDefault(e => e.EventType == SessionEventType.PageChange
                && time > e.Time);
        }

        public static SessionEvent GetNextPageChange(this ISessionData data, float time)
        {
            return data.GetEventsBetween(time, float.MaxValue, SessionEventType.PageChange).FirstOrDefault();
        }

        public static SessionEvent GetFirstPageChange(this ISessionData data, int pageIndex)
        {
            return data.GetEvents(SessionEventType.PageChange).FirstOrDefault(e => e.GetValueInt() == pageIndex);
        }
    }
}
