using System.Collections.Generic;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Session {
  /// <summary>
  /// Attention whose Links hold indices into the session scanpath.
  /// </summary>
  public class ScanpathAttention : Attention {
    #region Properties

    /// <summary>
    /// List of indices of the linked scanpath
    /// </summary>
    [JsonProperty(PropertyName="links")]
    public List<int> Links { get; set; }

    #endregion

    /// <summary>
    /// Links starts empty rather than null.
    /// </summary>
    public ScanpathAttention() {
      this.Links = new List<int>();
    }
  }
}
