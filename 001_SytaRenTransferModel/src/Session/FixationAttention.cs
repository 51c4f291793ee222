using System.Collections.Generic;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Session {
  /// <summary>
  /// Attention type linking to the list of fixations, by indices
  /// </summary>
  public class FixationAttention : Attention {
    #region Properties

    /// <summary>
    /// List of indices of the linked fixations
    /// </summary>
    [JsonProperty(PropertyName="links")]
    public List<int> FixationIndices { get; set; }
    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="SytaRen.TransferModel.Session.FixationAttention"/> class.
    /// </summary>
    public FixationAttention () {
      // Starts with an empty list, so a new attention links to no fixations until indices are
      // added.
      this.FixationIndices = new List<int>();
    }
  }
}
