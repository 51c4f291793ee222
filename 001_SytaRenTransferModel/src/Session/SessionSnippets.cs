/*
 * Joins time intervals cut from several recorded sessions into one continuous timeline and exposes
 * them through the same ISessionData interface as a single session. Intervals list the source
 * session id and a start and end in that session's own time. Data holds the child sessions. A
 * timeline time is mapped by finding its interval through cumulative start offsets and adding the
 * remainder to that interval's own start. Events and scanpath points are copied with shifted times
 * and cached, and fixations are cached too. None of these caches are cleared when Intervals or
 * Data change, so they should be filled before the first use or before Init.
 */
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Utilities.Fixation;
using SytaRen.Utilities.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SytaRen.TransferModel.Session
{
    public class SessionSnippets : ISessionData
    {
        /// <summary>
        /// StartTime and EndTime are positions in the source session's timeline, not in the joined
        /// timeline.
        /// </summary>
        public class Interval
        {
            [JsonProperty(PropertyName = "id")]
            public long SessionId { get; set; }
            [JsonProperty(PropertyName = "start")]
            public float StartTime { get; set; }
            [JsonProperty(PropertyName = "end")]
            public float EndTime { get; set; }

            [JsonIgnore]
            public float Duration => EndTime - StartTime;
        }

        [JsonProperty(PropertyName = "parts")]
        public List<Interval> Intervals { get; set; }
        [JsonProperty(PropertyName = "data")]
        public List<ISessionData> Data { get; set; }

        /// <summary>
        /// Lazy caches. The scanpath is kept as one list per interval so GetScanpathBetween can
        /// select a single interval's points.
        /// </summary>
        IEnumerable<SessionData.SessionEvent> _events = null;
        List<List<SessionData.ScanpathPoint>> _scanpath = null;
        FixationCollection _fixations = null;
        /// <summary>
        /// Holds the cumulative offset where each interval begins in the joined timeline, parallel
        /// to Intervals.
        /// </summary>
        List<float> startTimes;

        public SessionSnippets()
        {
            Intervals = new List<Interval>();
            Data = new List<ISessionData>();
            // Intervals is still empty here, so this yields an empty list. SecureStartTimes
            // rebuilds it later once the counts differ.
            startTimes = GetSnippetStartTimes();
        }

        /// <summary>
        /// Builds and caches the events and scanpath up front, so later calls reuse them.
        /// </summary>
        public void Init()
        {
            GetEvents();
            GetScanpath();
        }

        public override string ToString()
        {
            SecureStartTimes();
            StringBuilder builder = new StringBuilder();
            builder.Append($"SessionSnippets[");
            for( var i=0; i<Intervals.Count; i++)
            {
                var interval = Intervals[i];
                builder.Append($"{interval.SessionId}: t0={interval.StartTime}, t1={interval.EndTime} snippetStartTime={startTimes[i]}, ");
            }
            return builder.ToString();
        }

        #region ISessionData

        /// <summary>
        /// Example: intervals 2..5 and 10..11 give 3 + 1 = 4.
        /// </summary>
        public float LengthSeconds => Intervals.Sum(i => i.Duration);

        public IEnumerable<SessionInfo> GetSessionInfos() => Data.SelectMany(s => s.GetSessionInfos());

        public float GetSessionTime(float time) => GetChildTime(time);

        /// <summary>
        /// Always returns an empty set. AddAttention passes each attention to the first child whose
        /// info at time 0 has the matching session id, and drops it if no child matches.
        /// </summary>
        public IEnumerable<Attention> GetAttentions() => new Attention[] { };

        public void AddAttention(Attention att)
        {
            ISessionData data = Data.FirstOrDefault(s => s.GetInfo(0).Id == att.SessionId);
            if (data != null)
                data.AddAttention(att);
        }

        public BookLayout GetBookLayout(float time) => GetChildData(time).GetBookLayout(GetChildTime(time));

        public CalibrationResult GetCalibrationResult(float time) => GetChildData(time).GetCalibrationResult(GetChildTime(time));

        /// <summary>
        /// For each interval, the timeline time is the interval's joined start, so GetChildData
        /// resolves that interval's own child. Each interval first gets a SessionChange and a
        /// PageChange event at its joined start. The page is the last change before the interval's
        /// start, falling back to FirstPage if there is none. Copied events are then shifted: with
        /// an interval 10..11 at offset 3, an event at 10.4 becomes 3.4.
        /// </summary>
        public IEnumerable<SessionData.SessionEvent> GetEvents()
        {
            if (_events == null)
            {
                List<SessionData.SessionEvent> events = new List<SessionData.SessionEvent>();
                var time = 0f;
                foreach (Interval interval in Intervals)
                {
                    events.Add(new SessionData.SessionEvent { EventType = SessionData.SessionEventType.SessionChange, Time = time, Value = interval.SessionId });
                    var pageChange = GetChildData(time).GetPreviousPageChange(interval.StartTime);
                    events.Add(new SessionData.SessionEvent { EventType = SessionData.SessionEventType.PageChange, Time = time, Value = pageChange == null ? GetChildData(time).GetInfo(time).FirstPage : pageChange.GetValueInt() });
                    foreach (var e in GetChildData(time).GetEventsBetween(interval.StartTime, interval.EndTime))
                    {
                        var clone = e.Clone();
                        clone.Time = time + e.Time - interval.StartTime;
                        events.Add(clone);
                    }
                    time += interval.Duration;
                }
                _events = events;
            }
            return _events;
        }

        public IEnumerable<SessionData.ScanpathPoint> GetScanpath()
        {
            if (_scanpath == null)
            {
                List<List<SessionData.ScanpathPoint>> scanpath = new List<List<SessionData.ScanpathPoint>>();
                var time = 0f;
                for (var i = 0; i < Intervals.Count; i++)
                {
                    var interval = Intervals[i];
                    scanpath.Set(i, new List<SessionData.ScanpathPoint>());
                    // A point is kept if it overlaps the interval at all, and it is not clipped.
                    // For interval 10..12 at offset 4, a point at 9.5..10.5 becomes 3.5..4.5,
                    // starting before the snippet's offset.
                    foreach (SessionData.ScanpathPoint p in GetChildData(time).GetScanpath())
                    {
                        if (interval.StartTime < p.EndTime && interval.EndTime > p.StartTime)
                        {
                            var clone = p.Clone();
                            clone.StartTime = time + clone.StartTime - interval.StartTime;
                            clone.EndTime = time + clone.EndTime - interval.StartTime;
                            scanpath[i].Add(clone);
                        }
                    }
                    time += interval.Duration;
                }
                _scanpath = scanpath;
            }
            return _scanpath.SelectMany(l => l);
        }

        /// <summary>
        /// Only the interval that contains endTime is searched, so a range spanning two intervals
        /// returns points from the later one only. SkipWhile and TakeWhile expect the points to be
        /// in time order.
        /// </summary>
        public IEnumerable<SessionData.ScanpathPoint> GetScanpathBetween(float startTime, float endTime)
        {
            GetScanpath();
            var idx = GetSnippetIndex(endTime);
            return _scanpath[idx].SkipWhile(p => p.EndTime < startTime).TakeWhile(p => p.StartTime <= endTime).ToList();
        }

        public FixationCollection GetFixations()
        {
            if( _fixations == null)
            {
                // Computed once through the CalculateFixations extension from this object's data,
                // then reused.
                _fixations = this.CalculateFixations();
            }
            return _fixations;
        }

        /// <summary>
        /// These calls map the timeline time to one child and that child's own time, then delegate
        /// to it.
        /// </summary>
        public SessionInfo GetInfo(float time) => GetChildData(time).GetInfo(GetChildTime(time));

        public IEnumerable<int> GetMisread(float time) => GetChildData(time).GetMisread(GetChildTime(time));

        public IEnumerable<SurveyAnswer> GetSurveyAnswers(float time) => GetChildData(time).GetSurveyAnswers(GetChildTime(time));

        public void SetMisread(float time, int wordIndex, bool isOn) { GetChildData(time).SetMisread(GetChildTime(time), wordIndex, isOn); }

        #endregion

        /// <summary>
        /// Builds the running sum of durations. Durations 3, 1 and 2 give offsets 0, 3 and 4.
        /// </summary>
        private List<float> GetSnippetStartTimes()
        {
            var times = new List<float>(Intervals.Count);
            for( var i=0; i<Intervals.Count; i++)
            {
                if (i == 0)
                    times.Add(0f);
                else
                    times.Add(times[i - 1] + Intervals[i - 1].Duration);
            }
            return times;
        }

        private void SecureStartTimes()
        {
            // The cache is rebuilt only when it is missing or its count differs from the number of
            // intervals.
            if (startTimes==null || startTimes.Count != Intervals.Count)
                startTimes = GetSnippetStartTimes();
        }

        private int GetSnippetIndex(float time)
        {
            SecureStartTimes();
            // Finds the first offset that is later than time and steps back one. With offsets 0,
            // 3, 4, time 3.5 hits index 2 and gives 1, and time 3 also gives 1, so a boundary
            // belongs to the later interval. A result of 0 or less selects the last interval; a
            // negative time matches index 0 and so maps there too.
            var after = startTimes.IndexOf(t => t > time);
            return (after>0?after-1:Intervals.Count-1);
        }

        private ISessionData GetChildData(float time)
        {
            // Returns null when there are no intervals, so callers that chain on the result then
            // throw.
            if (Intervals.Count == 0)
                return null;
            var idx = GetSnippetIndex(time);
            Interval interval = Intervals[idx];
            var remainder = time - startTimes[idx];
            // Picks the child whose info at the mapped child time has the interval's session id,
            // or null if none does.
            return Data.FirstOrDefault(s => s.GetInfo(interval.StartTime+remainder).Id == interval.SessionId);
        }

        private float GetChildTime(float time)
        {
            // Example: offsets 0, 3, 4 with intervals 2..5, 10..11, 7..9. Time 3.5 gives index 1
            // and remainder 0.5, so the child time is 10.5. This needs at least one interval.
            var idx = GetSnippetIndex(time);
            var remainder = time - startTimes[idx];
            return Intervals[idx].StartTime + remainder;
        }
    }
}
