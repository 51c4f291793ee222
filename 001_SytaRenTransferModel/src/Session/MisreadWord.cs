/*
 * Holds one session's misread flag and time for a word index, mapped to JSON keys by
 * Newtonsoft.Json attributes.
 */
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Session {
  public class MisreadWord {
    #region Properties

    [JsonProperty("session")]
    public long SessionId { get; set; }
    /// <summary>
    /// The "word" key carries an integer index, not the word text.
    /// </summary>
    [JsonProperty("word")]
    public int WordIndex { get; set; }
    [JsonProperty("misread")]
    public bool WasMisread { get; set; }
    [JsonProperty("time")]
    public float Time { get; set; }

    #endregion
  }
}
