using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Enum;
using SytaRen.TransferModel.Extensions;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.User;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SytaRen.TransferModel.Session {
  /// <summary>
  /// Header data for one session: the reader, class, book, counts and teacher annotations.
  /// </summary>
  public class SessionInfo : IIdentity {
    public SessionInfo() {
      // -1 marks a session that has not yet been stored.
      this.Id = -1;
      this.Notes = new Dictionary<long, string>();
      // Keyed by word index with the word text as the value, so each word is flagged at most once.
      this.MisreadWords = new Dictionary<int, string>();
    }

    #region Properties

    /// <summary>
    /// Unique ID of the session
    /// </summary>
    [JsonProperty(PropertyName = "id")]
    public long Id { get; set; }

    /// <summary>
    /// Semantic version of the client device (currently on the web platform)
    /// </summary>
    /// <value>The client version.</value>
    [JsonProperty(PropertyName = "client_version")]
    public string ClientVersion { get; set; }

    /// <summary>
    /// Global start time of the reading.
    /// </summary>
    /// <value>The global start time.</value>
    [JsonProperty(PropertyName = "start_time")]
    public DateTimeOffset GlobalStartTime { get; set; }

    /// <summary>
    /// Session length without calibration before recording
    /// </summary>
    /// <value>The length seconds.</value>
    [JsonProperty(PropertyName = "length")]
    public float LengthSeconds { get; set; }

    /// <summary>
    /// High-level flag marking this reading as existing in the currently valid session repository.
    /// </summary>
    /// <value><c>true</c> if hidden; otherwise, <c>false</c>.</value>
    [JsonProperty(PropertyName = "hidden")]
    public bool Hidden { get; set; }

    /// <summary>
    /// This flag sets if the session was started with eye-tracker connected or not.
    /// </summary>
    /// <value><c>true</c> if this instance is eye tracked; otherwise, <c>false</c>.</value>
    [JsonProperty(PropertyName = "eyetracked")]
    public bool IsEyeTracked { get; set; }

    /// <summary>
    /// Eye-tracker manufacturer
    /// </summary>
    [JsonProperty(PropertyName = "eyetracker")]
    public string EyeTracker { get; set; }
    
    /// <summary>
    /// Eye-tracker model
    /// </summary>
    [JsonProperty(PropertyName = "eyetracker_model")]
    public string EyeTrackerModel { get; set; }

    /// <summary>
    /// Eye-tracker identifier
    /// </summary>
    [JsonProperty(PropertyName = "tracker_id")]
    public string TrackerId { get; set; }

    /// <summary>
    /// Bool value informing if audio session was recorded
    /// </summary>
    [JsonProperty(PropertyName = "has_audio")]
    public bool IsAudioRecorded { get; set; }

    /// <summary>
    /// Link ID for <see cref="SytaRen.TransferModel.PlannedReading"/>
    /// </summary>
    [JsonProperty(PropertyName = "reading_id")]
    public long? ReadingId { get; set; }
    /// <summary>
    /// This property sets what was the session termination looking forward the <see cref="PlannedReadingChain"/>
    /// behaviour. This property sets what should be the client strategy for following references to this chain,
    /// however it does not restrict server itself when serving clients requests.
    /// </summary>
    [JsonProperty(PropertyName = "reading_chain")]
    public PlannedReadingChain.ChainInfo ChainInfo { get; set; }

    /// <summary>
    /// Marks a session after submission or if we evaluated it. This is the high-enough log level if called JSON download API call.
    /// </summary>
    /// <value><c>true</c> if this instance is completed; otherwise, <c>false</c>.</value>
    [JsonProperty(PropertyName = "complete")]
    public bool IsCompleted { get; set; }
    /// <summary>
    /// Session termination status (ie whether user aborted the session manually of if the user didnt and app quit).
    /// </summary>
    /// <value>The termination.</value>
    [JsonProperty(PropertyName = "term")]
    public SessionTermination Termination { get; set; }

    /// <summary>
    /// Book db unique ID
    /// </summary>
    [JsonProperty(PropertyName = "book_id")]
    public long BookId { get; set; }

    /// <summary>
    /// Reader user (subject) ID.
    /// </summary>
    [JsonProperty(PropertyName = "user_id")]
    public long UserId { get; set; }
    /// <summary>
    /// User (subject) even with name and proper ID.
    /// </summary>
    [JsonProperty(PropertyName = "user")]
    public User.User User { get; set; }
    /// <summary>
    /// Institution (school class) unique ID.
    /// </summary>
    [JsonProperty(PropertyName = "inst_id")]
    public long InstitutionId { get; set; }

    /// <summary>
    /// User reading settings.
    /// </summary>
    [JsonProperty(PropertyName = "settings")]
    public ReadingSettings ReadingSettings { get; set; }
    /// <summary>
    /// Information about the Book reference read.
    /// </summary>
    [JsonProperty(PropertyName = "book")]
    public Book.BookInfo Book { get; set; }

    /// <summary>
    /// First read page in the file list.
    /// </summary>
    [JsonProperty(PropertyName = "first_page")]
    public int FirstPage { get; set; }

    /// <summary>
    /// Last read page in the file list.
    /// </summary>
    [JsonProperty(PropertyName = "last_page")]
    public int LastPage { get; set; }

    /// <summary>
    /// Count (number) of the words wat the user read and we can correlate that with the session scanpath.
    /// </summary>
    /// <value>The seen words count.</value>
    [JsonProperty(PropertyName = "seen_words")]
    public int SeenWordsCount { get; set; }
    /// <summary>
    /// Count (number) of the words presented to the user.
    /// </summary>
    /// <value>The presented words count.</value>
    [JsonProperty(PropertyName = "presented_words")]
    public int PresentedWordsCount { get; set; }

    /// <summary>
    /// Gets or sets the WPMs for all the watched words.
    /// </summary>
    /// <value>The seen WPM.</value>
    [JsonProperty(PropertyName = "seen_wpm")]
    public float SeenWPM { get; set; }
    /// <summary>
    /// Gets or sets the WPMs for all the presented words.
    /// </summary>
    /// <value>The presented WPM.</value>
    [JsonProperty(PropertyName = "presented_wpm")]
    public float PresentedWPM { get; set; }

    /// <summary>
    /// Status of the session preparation for download for archive, etc.
    /// </summary>
    [JsonProperty(PropertyName = "ready")]
    public SessionProcessed IsProcessed { get; set; }

    /// <summary>
    /// Mime type of the audio file recorded with the session reading (if recorded).
    /// </summary>
    /// <value>The audio format.</value>
    [JsonProperty(PropertyName = "audio_format")]
    public string AudioFormat { get; set; }

    /// <summary>
    /// Notes to the session set by the teacher.
    /// </summary>
    /// <value>The user notes to the session.</value>
    [JsonProperty(PropertyName = "notes")]
    public Dictionary<long, string> Notes { get; set; }
    /// <summary>
    /// Words marked as misread.
    /// </summary>
    /// <value>The misread words.</value>
    [JsonProperty(PropertyName = "misread", Order = 1)]
    public Dictionary<int, string> MisreadWords { get; set; }
    /// <summary>
    /// Flag marking this session as corrupted by human interaction (scanpath, attentions) and should not be used for scoring, etc.
    /// </summary>
    /// <value><c>true</c> if this instance is corrected; otherwise, <c>false</c>.</value>
    [JsonProperty(PropertyName = "corrected")]
    public bool IsCorrected { get; set; }

    /// <summary>
    /// Flag if the data were seen by a second person and then uploaded, eg. to the cloud service.
    /// </summary>
    /// <value><c>true</c> if this session is seen; otherwise, <c>false</c>.</value>
    [JsonProperty(PropertyName = "is_seen")]
    public bool IsSeen { get; set; }

    #endregion


    /// <summary>
    /// Determines whether the specified <see cref="object"/> is equal to the current <see cref="SytaRen.TransferModel.Session.SessionInfo"/>.
    /// </summary>
    /// <param name="obj">The <see cref="object"/> to compare with the current <see cref="SytaRen.TransferModel.Session.SessionInfo"/>.</param>
    /// <returns><c>true</c> if the specified <see cref="object"/> is equal to the current
    /// <see cref="SytaRen.TransferModel.Session.SessionInfo"/>; otherwise, <c>false</c>.</returns>
    public override bool Equals(object obj) {
      // Equality goes through the shared identity check, so sessions are compared by Id.
      return this.IdentityEquals(obj);
    }

    /// <summary>
    /// Hashes the full long Id, so any Id value yields a hash.
    /// </summary>
    public override int GetHashCode() {
      return this.Id.GetHashCode();
    }
  }
}
