using SytaRen.Utilities.Extensions;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Utilities.Fixation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SytaRen.TransferModel.Session {
  /// <summary>
  /// Main data container for session, including events, survey answers, attentions, etc.
  /// </summary>
  public partial class SessionData : IIdentity, ISessionData {
    /// <summary>
    /// Types of the logged events and feature the user interacted with.
    /// </summary>
    public enum SessionEventType { 
      /// <summary>
      /// These values go into JSON as integers by default, so reordering or inserting members
      /// shifts the meaning of stored events; add new ones at the end.
      /// </summary>
      PageChange, 
      HelpSelected,
      HelpCharacter,
      AudioFilePlayed,
      HeadboxWarning,
      HeadboxDismissed,
      SessionChange,
      HeadboxResume,
      WordCalibrationDone,
    }

    /// <summary>
    /// Simple class, persisting all the session events that seems to be important enough to be included in the download JSON
    /// </summary>
    public partial class SessionEvent {
      /// <summary>
      /// Event type as defined in SessionEventType
      /// </summary>
      /// <value>The type of the event.</value>
      [JsonProperty(PropertyName="event_type")]
      public SessionEventType EventType { get; set; }
      /// <summary>
      /// Pure value of the event the changed on, ie List&lt;string&gt; for Page turning which tells which file was turned to
      /// </summary>
      /// <value>The value.</value>
      [JsonProperty(PropertyName="value")]
      public object Value { get; set; }
      /// <summary>
      /// Time when the event was logged
      /// </summary>
      /// <value>The time.</value>
      [JsonProperty(PropertyName="time")]
      public float Time { get; set; }

      /// <remarks>
      /// The JSON deserialization requires default constructor.
      /// </remarks>
      public SessionEvent() {
      }

      /// <summary>
      /// relativeTime is seconds from the session start, the same scale as the scanpath times.
      /// </summary>
      public SessionEvent(SessionEventType type, object value, float relativeTime) {
        this.EventType = type;
        this.Value = value;
        this.Time = relativeTime;
      }

      /// <summary>
      /// Json.NET reads whole numbers as long, so a deserialized value arrives as long even though
      /// it was written as int; values outside the int range wrap when narrowed.
      /// </summary>
      public int GetValueInt() {
        if (Value is int) {
          return this.GetValue<int>();
        } else if (Value is long) {
          return (int)this.GetValue<long>();
        }

        // A null Value fails both checks and reaches this line, and Value.GetType() then throws
        // NullReferenceException instead of the cast error.
        throw new InvalidCastException(
          string.Format("Unable to cast value of type {0} to int", this.Value.GetType().Name));
      }

      public override string ToString() {
        string valStr = this.Value != null? this.Value.ToString(): "null";
        string typeStr = this.Value != null? this.Value.GetType().ToString(): "Null";
        return string.Format("{0} {1} ({2} as {3})", this.Time, this.EventType.ToString(), valStr, typeStr);
      }

      /// <returns>An independent copy of this event.</returns>
      public SessionEvent Clone() {
        // Value is copied by reference, so a mutable payload such as a list is shared with the
        // original.
        return new SessionEvent {
          EventType = this.EventType,
          Value = this.Value,
          Time = this.Time,
        };
      }
    }

    /// <summary>
    /// One gaze sample or segment. X and Y are the relative position and XRaw and YRaw the
    /// unprocessed position; StartTime and EndTime are session seconds.
    /// </summary>
    public class ScanpathPoint {
      /// <summary>
      /// Parent is not serialized, which avoids a cycle, and OnDeserialized sets it again after
      /// loading.
      /// </summary>
      [JsonIgnore]
      public SessionData Parent { get; set; }

      [JsonProperty(PropertyName="hit")]
      public HitType Hit { get; set; }
      [JsonProperty(PropertyName="word_index")]
      public Int32? WordIndex { get; set; }
      [JsonProperty(PropertyName="char")]
      public int? CharacterIndex { get; set; }
      [JsonProperty(PropertyName="x")]
      public float XRel { get; set; }
      [JsonProperty(PropertyName="y")]
      public float YRel { get; set; }
      [JsonProperty(PropertyName="xRaw")]
      public float XRaw { get; set; }
      [JsonProperty(PropertyName="yRaw")]
      public float YRaw { get; set; }
      [JsonProperty(PropertyName="left_eye")]
      public JsonVector2 LeftEye { get; set; }
      [JsonProperty(PropertyName="right_eye")]
      public JsonVector2 RightEye { get; set; }

      /// <summary>
      /// Derived from the two times, so it is not stored; start 1.2 and end 1.5 give 0.3 seconds.
      /// </summary>
      [JsonIgnore]
      public float Duration { 
        get {
          return this.EndTime - this.StartTime;
        }
      }

      [JsonProperty(PropertyName="start")]
      public float StartTime { get; set; }
      [JsonProperty(PropertyName="end")]
      public float EndTime { get; set; }

      [JsonProperty(PropertyName="pupil_left")]
      public float? PupilLeft { get; set; }
      [JsonProperty(PropertyName="pupil_right")]
      public float? PupilRight { get; set; }

      [JsonProperty(PropertyName="cluster")]
      public int ClusterCount { get; set; }
      [JsonProperty(PropertyName="fixation")]
      public Int32? Fixation { get; set; }

      public enum HitType { 
        Unknown = 0,
        Word = 1,
        Image = 2,
      }

      public override string ToString() {
        var builder = new System.Text.StringBuilder();
        builder.Append("ScanpathPoint:[hit=");
        builder.Append(this.Hit);
        builder.Append(" index=");
        builder.Append(this.WordIndex);
        builder.Append(" startTime=");
        builder.Append(this.StartTime);
        // StartTime is appended twice, under the same label.
        builder.Append(" startTime=");
        builder.Append(this.StartTime);
        builder.Append(" endTime=");
        builder.Append(this.EndTime);
        builder.Append(" xRaw=");
        builder.Append(this.XRaw);
        builder.Append(" yRaw=");
        builder.Append(this.YRaw);
        builder.Append(" xRel=");
        builder.Append(this.XRel);
        builder.Append(" yRel=");
        builder.Append(this.YRel);
        builder.Append(" clusterCount=");
        builder.Append(this.ClusterCount);
        builder.Append("]");
        return builder.ToString();
      }

      /// <summary>
      /// LeftEye and RightEye are not copied, so the clone has them null; Parent stays the same
      /// session.
      /// </summary>
      public ScanpathPoint Clone() {
        ScanpathPoint clone = new ScanpathPoint();
        clone.Parent = this.Parent;
        clone.Hit = this.Hit;
        clone.WordIndex = WordIndex;
        clone.CharacterIndex = CharacterIndex;
        clone.XRel = this.XRel;
        clone.YRel = this.YRel;
        clone.XRaw = this.XRaw;
        clone.YRaw = this.YRaw;
        clone.StartTime = this.StartTime;
        clone.EndTime = this.EndTime;
        clone.PupilLeft = this.PupilLeft;
        clone.PupilRight = this.PupilRight;
        clone.ClusterCount = this.ClusterCount;
        clone.Fixation = this.Fixation;

        return clone;
      }
    }

    /// <summary>
    /// Json.NET runs this after the whole object is filled in, so both scanpaths exist here unless
    /// the JSON set them to null, which would throw.
    /// </summary>
    [OnDeserialized]
    internal void OnDeserialized(StreamingContext context) {
      this.CleanedScanpath.ForEach(p => p.Parent = this);
      this.RawScanpath.ForEach(p => p.Parent = this);
    }

    /// <summary>
    /// Default constructor (.IO/Json reader ready)
    /// </summary>
    public SessionData() {
      // -1 marks an unsaved session, but Info is still null at this point, so the setter drops the
      // value.
      this.Id = -1;
      this.Events = new List<SessionEvent>();
      this.RawScanpath = new LinkedList<ScanpathPoint>();
      this.CleanedScanpath = new LinkedList<ScanpathPoint>();
      this.Attentions = new Dictionary<long, List<Attention>>();
      this.SurveyAnswers = new List<SurveyAnswer>();
    }

    /// <summary>
    /// Cached on the first GetFixations call and never cleared, so later scanpath edits are not
    /// reflected in it.
    /// </summary>
    private FixationCollection _fixations = null;

    /// <summary>
    /// A link to the <see cref="SytaRen.TransferModel.SessionInfo.Id">SessionInfo Id</see>.
    /// </summary>
    [JsonIgnore]
    public long Id {
      // Throws NullReferenceException while Info is null, which includes a freshly constructed
      // SessionData.
      get {
        return this.Info.Id;
      }
      // Writes are ignored while Info is null.
      set {
        if (this.Info != null) {
          this.Info.Id = value;
        }
      }
    }

    /// <summary>
    /// Duration of the session in second.
    /// </summary>
    /// <returns>The length seconds.</returns>
    public float LengthSeconds {
      get {
        return this.Info.LengthSeconds;
      }
    }

    #region Properties

    /// <summary>
    /// Main session informations.
    /// </summary>
    /// <value>The Session info.</value>
    [JsonProperty(PropertyName="info")]
    public SessionInfo Info { get; set; }
    /// <summary>
    /// Calibration result data.
    /// </summary>
    /// <value>The calibration result.</value>
    [JsonProperty(PropertyName="calib")]
    public CalibrationResult CalibrationResult { get; set; }
    /// <summary>
    /// Logged list of events.
    /// </summary>
    /// <value>The events.</value>
    /// <seealso cref="SytaRen.TransferModel.Session.SessionData.SessionEvent"/>
    [JsonProperty(PropertyName="events", Order=2)]
    public List<SessionEvent> Events { get; set; }
    /// <summary>
    /// All stored attception categories.
    /// </summary>
    /// <value>The attenions of a session grouped by their respective AttentionType.</value>
    [JsonProperty(PropertyName="atts", Order=2)]
    public Dictionary<long, List<Attention>> Attentions { get; set; }
    /// <summary>
    /// List of raw scanpath.
    /// </summary>
    /// <value>The raw scanpath.</value>
    [JsonProperty(PropertyName="scanpath_raw", Order=2)]
    public LinkedList<ScanpathPoint> RawScanpath { get; set; }
    /// <summary>
    /// List of cleaned scanpath.
    /// </summary>
    /// <value>The cleaned scanpath.</value>
    [JsonProperty(PropertyName="scanpath_clean", Order=2)]
    public LinkedList<ScanpathPoint> CleanedScanpath { get; set; }
    /// <summary>
    /// Layout of the book read in the session.
    /// </summary>
    /// <value>The book layout.</value>
    [JsonProperty(PropertyName="layout", Order=3)]
    public BookLayout BookLayout { get; set; }
    /// <summary>
    /// List of surveys (e.g. planned survey, question, answer and a time perfectly marking the whole survey).
    /// </summary>
    /// <value>The survey answers.</value>
    [JsonProperty(PropertyName="survey")]
    public List<SurveyAnswer> SurveyAnswers { get; set; }

    #endregion

    /// <summary>
    /// Gets all session informations.
    /// </summary>
    /// <returns>The session infos.</returns>
    public IEnumerable<SessionInfo> GetSessionInfos() {
      // Always yields exactly one entry, even when Info is null.
      yield return this.Info;
    }

    /// <summary>
    /// Gets client time translated to session internal time.
    /// </summary>
    /// <value>The client-to-session time translation.</value>
    public float GetSessionTime(float time) {
      // Session time and client time are the same here, so the value passes through unchanged.
      return time;
    }

    /// <summary>
    /// Gets the session informations.
    /// </summary>
    /// <returns>The session informations.</returns>
    /// <param name="time">Time relative to the session beginning.</param>
    public SessionInfo GetInfo(float time) {
      // The time parameter is ignored; the same Info is returned for any time.
      return this.Info;
    }

    /// <summary>
    /// Gets the list of all session events.
    /// </summary>
    /// <returns>The events.</returns>
    public IEnumerable<SessionEvent> GetEvents() {
      return this.Events;
    }

    /// <summary>
    /// Gets the cleaned scanpath
    /// </summary>
    /// <remarks>This data is not directly mapped from/to JSON</remarks>
    public IEnumerable<ScanpathPoint> GetScanpath() {
      return this.CleanedScanpath;
    }

    /// <summary>
    /// Gets the cleaned scanpath limited by session time since the beginning in second.
    /// </summary>
    /// <returns>List of scanpaths limited by given time.</returns>
    /// <param name="startTime">Start time of the scanpath in seconds.</param>
    /// <param name="endTime">End time of the scanpath in second.</param>
    public IEnumerable<ScanpathPoint> GetScanpathBetween(float startTime, float endTime) {
      return this.GetScanpathBetween(startTime, endTime, false);
    }

    /// <summary>
    /// Computed lazily from CalculateFixations on first use and then returned as the same cached
    /// instance.
    /// </summary>
    public FixationCollection GetFixations() {
      if (this._fixations == null) {
        this._fixations = this.CalculateFixations();
      }
      return this._fixations;
    }

    /// <summary>
    /// Gets the calibration result.
    /// </summary>
    /// <returns>The calibration result at then given time.</returns>
    /// <param name="time">Time relative to the session beginning.</param>
    public CalibrationResult GetCalibrationResult(float time) {
      return this.CalibrationResult;
    }

    /// <summary>
    /// Gets the survey answers.
    /// </summary>
    /// <returns>The survey answers at the given time.</returns>
    /// <param name="time">Time relative to the session beginning.</param>
    public IEnumerable<SurveyAnswer> GetSurveyAnswers(float time) {
      return this.SurveyAnswers;
    }

    /// <summary>
    /// Gets the book layout manager.
    /// </summary>
    /// <returns>The book layout manager.</returns>
    /// <param name="time">Time relative to the session beginning.</param>
    public BookLayout GetBookLayout(float time) {
      return this.BookLayout;
    }

    /// <summary>
    /// Gets the whole list of all recorded attentions as a flat sequence.
    /// </summary>
    /// <returns>Sequence of attention informations.</returns>
    public IEnumerable<Attention> GetAttentions() {
      // The query is deferred, so it reflects attentions added after this call, as long as
      // enumeration starts later.
      return (from kv in this.Attentions 
        from a in kv.Value
        select a);
    }

    /// <summary>
    /// Adds the attention to the internal dictionary under the given AttentionType category number.
    /// </summary>
    /// <param name="att">Att.</param>
    public void AddAttention(Attention att) {
      // SessionId is overwritten with the session's Id, which throws if Info is null.
      att.SessionId = this.Id;
      // The bucket for a type is created only when the first attention of that TypeId is added;
      // the same object can be added twice.
      if (!this.Attentions.ContainsKey(att.TypeId)) {
        this.Attentions[att.TypeId] = new List<Attention>();
      }
      this.Attentions[att.TypeId].Add(att);
    }

    /// <summary>
    /// Gets the misread flags turned by the teacher.
    /// </summary>
    /// <returns>List of words marked as misread at the given time.</returns>
    /// <param name="time">Time relative to the session beginning.</param>
    public IEnumerable<int> GetMisread(float time) {
      // Returns a live view of the keys, so changes made later through SetMisread show up while it
      // is enumerated.
      return this.Info.MisreadWords.Keys;
    }

    /// <summary>
    /// Sets the misread flag to a word. Assigns the word automatically by given word index.
    /// </summary>
    /// <remarks>Note that the word index is always connected to view instance of the book layout
    /// uses view index space.</remarks>
    /// <param name="time">Time relative to the session beginning.</param>
    /// <param name="wordIndex">Index of the word (in the book layout).</param>
    /// <param name="isOn">If set to <c>true</c> word will be marked as misread and stored to MisreadWords.</param>
    public void SetMisread(float time, int wordIndex, bool isOn) {
      if (isOn) {
        // The word text is stored next to the index; GetWord throws or fails on an index that the
        // layout does not contain, and BookLayout must be set.
        this.Info.MisreadWords[wordIndex] = this.GetBookLayout(time).GetWord(wordIndex).Word;
      } else {
        // Removing an index that is not flagged does nothing.
        this.Info.MisreadWords.Remove(wordIndex);
      }
    }

    /// <summary>
    /// Gets the scanpath (either raw or cleaned).
    /// </summary>
    /// <param name="startTime">Start time of the scanpath.</param>
    /// <param name="endTime">End time of the scanpath.</param>
    /// <param name="raw">If set to <c>true</c>, raw scanpath will be returned.</param>
    public IEnumerable<ScanpathPoint> GetScanpathBetween(float startTime, float endTime, bool raw) {
      var scanpath = raw? this.RawScanpath: this.CleanedScanpath;

      // Assumes points are sorted by time. It skips points that end before startTime and stops at
      // the first point that starts after endTime, so overlapping points at both edges are kept;
      // with 0–1, 1–2 and 2–3 and a window of 1.5 to 1.8, only 1–2 is returned.
      return scanpath
        .SkipWhile(p => p.EndTime < startTime)
        .TakeWhile(p => p.StartTime <= endTime)
        .ToList();
    }

    /// <summary>
    /// Determines whether the specified <see cref="object"/> is equal to the current <see cref="SytaRen.TransferModel.Session.SessionData"/>.
    /// </summary>
    /// <param name="obj">The <see cref="object"/> to compare with the current <see cref="SytaRen.TransferModel.Session.SessionData"/>.</param>
    /// <returns><c>true</c> if the specified <see cref="object"/> is equal to the current
    /// <see cref="SytaRen.TransferModel.Session.SessionData"/>; otherwise, <c>false</c>.</returns>
    public override bool Equals (object obj) {
      return this.IdentityEquals(obj);
    }

    /// <summary>
    /// Uses Info.Id, so this throws if Info is null.
    /// </summary>
    public override int GetHashCode () {
      return this.Id.GetHashCode();
    }
  }
}
