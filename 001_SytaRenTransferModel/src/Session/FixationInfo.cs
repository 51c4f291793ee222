using System.Linq;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Session {
  /// <summary>
  /// Fixation informations, loaded from DB read-only view
  /// </summary>
  public class FixationInfo {
    /// <summary>
    /// Identifier of the session including this fixation
    /// </summary>
    /// <value>The session identifier.</value>
    [JsonProperty("session")]
    public long SessionId { get; set; }
    /// <summary>
    /// Gets or sets the index of the fixation in the session.
    /// </summary>
    /// <value>The index of the fixation in the session.</value>
    [JsonProperty("fixation_index")]
    public int FixationIndex { get; set; }
    /// <summary>
    /// Gets or sets the index of the primary word assigned to this fixation.
    /// </summary>
    /// <value>The index of the the word in the book (file, not page) or <c>null</c> if
    /// the fixation did not hit any word.</value>
    [JsonProperty("word_index")]
    public int? WordIndex { get; set; }
    /// <summary>
    /// Word primarily intersecting the fixation.
    /// </summary>
    /// <value>The word.</value>
    [JsonProperty("word")]
    public string Word { get; set; }
    /// <summary>
    /// Gets or sets the time of the primary intersection between the scanpath and this fixation.
    /// </summary>
    /// <value>The time of the primary intersection between the scanpath and this fixation.</value>
    /// <remarks>Unit is second.</remarks>
    [JsonProperty("duration")]
    public float Duration { get; set; }
  }
}
