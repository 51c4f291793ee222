using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using SytaRen.TransferModel.Extensions;

namespace SytaRen.TransferModel.Session {
  /// <summary>
  /// Base class for manual attention markings. 
  /// </summary>
  public abstract class Attention : IIdentity {
    #region Properties

    /// <summary>
    /// Identifier of the attention entry.
    /// </summary>
    [JsonProperty(PropertyName="id")]
    public long Id { get; set; }
    /// <summary>
    /// Identifier of the relative session and book data.
    /// </summary>
    [JsonProperty(PropertyName="session_id")]
    public long SessionId { get; set; }
    /// <summary>
    /// Identifier of the related attention check session.
    /// </summary>
    [JsonProperty(PropertyName="type_id")]
    public long TypeId { get; set; }
    /// <summary>
    /// Strength of the attention (how good is the current session for the specific category).
    /// </summary>
    [JsonProperty(PropertyName="strength")]
    public float Strength { get; set; }
    /// <summary>
    /// Notes introduced by the teacher on this attention check.
    /// </summary>
    [JsonProperty(PropertyName="notes")]
    public Dictionary<long, string> Notes { get; set; }
    /// <summary>
    /// Status on the attention type, whether it takes part of the session analysis.
    /// </summary>
    [JsonProperty(PropertyName="hidden")]
    public bool Hidden { get; set; }
    /// <summary>
    /// Status determining whether this attention type was inserted manually (true) or automatically (false).
    /// </summary>
    [JsonProperty(PropertyName="manmade")]
    public bool Manmade { get; set; }

    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="Attention"/> class.
    /// </summary>
    public Attention () {
      // Attentions built here count as automatic until a caller sets Manmade, and Notes starts
      // empty so callers can add entries without a null check.
      Manmade = false;
      Notes = new Dictionary<long, string>();
    }

    /// <summary>
    /// Determines whether the specified <see cref="object"/> is equal to the current <see cref="Attention"/>.
    /// </summary>
    /// <param name="obj">The <see cref="object"/> to compare with the current <see cref="Attention"/>.</param>
    /// <returns><c>true</c> if the specified <see cref="object"/> is equal to the current
    /// <see cref="Attention"/>; otherwise, <c>false</c>.</returns>
    public override bool Equals (object obj) {
      // Equality goes through the shared identity check, so two attentions with the same Id are
      // treated as one entry in sets and dictionary keys.
      return this.IdentityEquals(obj);
    }

    /// <summary>
    /// Hashes the full long Id, so any Id value can be a hash key.
    /// </summary>
    public override int GetHashCode () {
      return this.Id.GetHashCode();
    }
  }
}
