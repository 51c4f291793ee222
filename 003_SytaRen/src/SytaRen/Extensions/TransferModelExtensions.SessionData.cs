/*
 * Extensions on session data covering misread lookups, survey answers, attention access and
 * resolution, word timing and eye-tracking logging. Gaze samples become scanpath points appended
 * to the raw scanpath. Events and points get times relative to the session's global start, with
 * GlobalToRelativeTime as the shared conversion. Attentions are resolved by their concrete kind,
 * and invalid results are left out with a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.AttentionPatterns;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Session;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using static SytaRen.TransferModel.Session.SessionData;
using static SytaRen.TransferModel.Session.SessionData.SessionEvent;

namespace SytaRen.Extensions
{
    public static partial class TransferModelExtensions
    {
        public static bool HasMisread(this ISessionData data, int wordIndex, float time)
        {
            // True when the word index is among the misread words that GetMisread reports for that
            // time.
            return data.GetMisread(time).Contains(wordIndex);
        }

        public static SurveyAnswer AddSurveyAnswer(this SessionData data, long surveyId, string question, object answer, float time)
        {
            // Null data returns null and records nothing.
            if (data != null)
            {
                // The answer carries this session's id along with the survey, question, value and
                // time, and it is also returned to the caller.
                var a = new SurveyAnswer(data.Id, surveyId, question, answer, time);
                data.SurveyAnswers.Add(a);
                return a;
            }
            return null;
        }

        public static IEnumerable<Attention> GetAttentions(this SessionData data, long attType)
        {
            // An attention type with no entry yields an empty array rather than throwing.
            if (!data.Attentions.ContainsKey(attType))
            {
                return new Attention[0];
            }
            return data.Attentions[attType];
        }

        public static float GetFirstWordShowing(this ISessionData data, int wordIndex)
        {
            try
            {
                // The first book layout maps the word to its page, and the time then comes from
                // the first change to that page.
                int page = data.GetBookLayout(0).GetPage(wordIndex);
                var eventPC = data.GetFirstPageChange(page);
                // Add tiny time offset since word is displayed ever so slightly after the page is.
                return eventPC.Time+0.01f;
            }
            catch (NullReferenceException nre)
            {
                // A null anywhere along that path ends up here; the error is logged and 0 is
                // returned.
                Debug.LogError(nre.ToString());
            }

            return 0;
        }

        public static bool IsTimeWithin(this ScanpathPoint point, float time)
        {
            if (point != null)
            {
                // Strictly inside the point's time span, or approximately equal to either edge as
                // judged by TimeApprox.
                return (time > point.StartTime && time < point.EndTime) || time.TimeApprox(point.StartTime) || time.TimeApprox(point.EndTime);
            }
            else
            {
                Debug.LogWarningFormat("IsTimeWithin. ScanpathPoint is null");
                return false;
            }
        }

        public static Vector2 GetRawCoords(this ScanpathPoint point)
        {
            return new Vector2(point.XRaw, point.YRaw);
        }

        public static Vector2 GetRelCoords(this ScanpathPoint point)
        {
            return new Vector2(point.XRel, point.YRel);
        }

        public static List<ResolvedAttention> GetResolvedAttentions(this ISessionData data)
        {
            var list = new List<ResolvedAttention>();
            foreach (var att in data.GetAttentions())
            {
                var resolved = data.GetResolvedAttention(att);
                // Invalid resolutions are not returned. Their type, their id and the session ids
                // are logged instead.
                if (resolved.IsValid())
                {
                    list.Add(resolved);
                }
                else
                {
                    Debug.LogWarningFormat("{0} (id={1}) was not resolved successfully given the ISessionData (ids={2})", att.GetType().Name, att.Id, data.GetSessionInfos().BuildString(s => s.Id.ToString(), ","));
                }
            }
            return list;
        }

        public static ResolvedAttention GetResolvedAttention(this ISessionData data, Attention att)
        {
            // Kinds are checked in the order fixation, word, scanpath, and any other attention
            // kind returns null.
            if (att is FixationAttention)
            {
                var fixAtt = att as FixationAttention;
                var fixResolved = new ResolvedFixationAttention(fixAtt, data);
                return fixResolved;
            }
            else if (att is WordAttention)
            {
                return new ResolvedWordAttention(att as WordAttention, data);
            }
            else if (att is ScanpathAttention)
            {
                return new ResolvedScanpathAttention(att as ScanpathAttention, data);
            }
            return null;
        }

        public static IEnumerable<string> GetPresentedWords(this SessionData data)
        {
            // Each page shown at least once is taken once, and pages without a word layout are
            // skipped. Words are deduplicated across pages, so a word shown on two pages appears
            // once.
            return data.GetEvents(SessionEventType.PageChange)
                .Distinct(e => e.GetValueInt())
                .Where(p => data.BookLayout?.GetPageLayout(p)?.Words != null)
                .SelectMany(p => data.BookLayout
                    .GetPageLayout(p).Words
                    .Select(w => w.Word)
                ).Distinct();
        }

        #region Eye Tracking Framework
        public static void LogScanpathUnknown(this SessionData data, JsonVector2 raw, JsonVector2 leftEye, JsonVector2 rightEye, DateTime start, DateTime end, float? avgLeftPupil, float? avgRightPupil, int clusterCount)
        {
            // Unknown hits carry no word or character index and a default-constructed relative
            // position.
            data.LogScanpath(ScanpathPoint.HitType.Unknown, null, null, new JsonVector2(), raw, leftEye, rightEye, start, end, avgLeftPupil, avgRightPupil, clusterCount);
        }
        public static void LogScanpathImage(this SessionData data, int imagePage, JsonVector2 rel, JsonVector2 raw, JsonVector2 leftEye, JsonVector2 rightEye, DateTime start, DateTime end, float? avgLeftPupil, float? avgRightPupil, int clusterCount)
        {
            // Image pages are stored in WordIndex as negated values; for example, page 3 is stored
            // as -3.
            data.LogScanpath(ScanpathPoint.HitType.Image, -imagePage, null, rel, raw, leftEye, rightEye, start, end, avgLeftPupil, avgRightPupil, clusterCount);
        }
        public static void LogScanpathWord(this SessionData data, string word, int wordIndex, int tokenIndex, int charIndex, JsonVector2 rel, JsonVector2 raw, JsonVector2 leftEye, JsonVector2 rightEye, DateTime start, DateTime end, float? avgLeftPupil, float? avgRightPupil, int clusterCount)
        {
            data.LogScanpath(ScanpathPoint.HitType.Word, wordIndex, charIndex, rel, raw, leftEye, rightEye, start, end, avgLeftPupil, avgRightPupil, clusterCount);
        }

        private static void LogScanpath(this SessionData data, ScanpathPoint.HitType type, int? wordIndex, int? charIndex, JsonVector2 rel, JsonVector2 raw, JsonVector2 leftEye, JsonVector2 rightEye, DateTime start, DateTime end, float? avgLeftPupil, float? avgRightPupil, int clusterCount)
        {
            // Start and end become seconds since the session's global start, and each point keeps
            // a Parent link back to this session.
            data.RawScanpath.AddLast(new ScanpathPoint()
            {
                Parent = data,
                Hit = type,
                ClusterCount = clusterCount,
                WordIndex = wordIndex,
                CharacterIndex = charIndex,
                XRel = rel.X,
                YRel = rel.Y,
                XRaw = raw.X,
                YRaw = raw.Y,
                LeftEye = leftEye,
                RightEye = rightEye,
                StartTime = data.GlobalToRelativeTime(start),
                EndTime = data.GlobalToRelativeTime(end),
                PupilLeft = avgLeftPupil,
                PupilRight = avgRightPupil
            });
        }

        public static float GlobalToRelativeTime(this SessionData data, DateTimeOffset time)
        {
            // Without a global start set, every time maps to 0. For example, a start at 10:00:00
            // and a sample at 10:00:02.5 gives 2.5.
            if (data.Info.GlobalStartTime != default(DateTimeOffset))
            {
                return (float)(time - data.Info.GlobalStartTime).TotalSeconds;
            }
            return 0;
        }

        public static void AddEvent(this SessionData data, float relativeTime, SessionEventType type, object eventValue)
        {
            // Events are appended in call order and are not sorted by time.
            data.Events.Add(new SessionEvent(type, eventValue, relativeTime));
        }

        public static void AddEvent(this SessionData data, DateTime globalTime, SessionEventType type, object eventValue)
        {
            // The DateTime is implicitly converted to a DateTimeOffset before its offset from the
            // global start is taken.
            data.AddEvent(data.GlobalToRelativeTime(globalTime), type, eventValue);
        }

        public static void AddAudioEvent(this SessionData data, float relativeTime, string path)
        {
            // Audio playback is recorded as an ordinary event whose value is the file path.
            data.AddEvent(relativeTime, SessionEventType.AudioFilePlayed, path);
        }

        public static void AddAudioEvent(this SessionData data, DateTime globalTime, string path)
        {
            // The time is converted to relative time first and then recorded as an audio event.
            data.AddAudioEvent(data.GlobalToRelativeTime(globalTime), path);
        }
        #endregion
    }
}
