using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SytaRen.TransferModel.Extensions;

namespace SytaRen.TransferModel.Session {
  /// <summary>
  /// Identifies an attention check type and its properties in a persistent way.
  /// </summary>
  public class AttentionType : IIdentity {
    #region Properties

    /// <summary>
    /// Static property with a list of currently existing attention check types.
    /// </summary>
    /// <remarks>The id and properties must match tables lists in the DB.</remarks>
    private static IEnumerable<AttentionType> attTypes = null;

    /// <summary>
    /// Gets the attention types factory.
    /// </summary>
    /// <returns>The attention types factory.</returns>
    /// <remarks>The id and properties must match tables lists in the DB.</remarks>
    public static IEnumerable<AttentionType> AttentionTypesFactory() {
      // The list is built once on first call and the same instance is returned afterwards; two
      // threads arriving together may each build one, and the last assignment wins.
      if(attTypes == null) {
        attTypes = new List<AttentionType>() {
          new AttentionType {
            // These ids are stored in Attention.TypeId and used as keys in SessionData.Attentions,
            // so changing an id or reusing one breaks existing data.
            Id = 1, NameKey = "attention.image", IsActive = true
          },
          new AttentionType {
            Id = 2, NameKey = "attention.jumpback", IsActive = true 
          },
          new AttentionType {
            Id = 3, NameKey = "attention.longgaze", IsActive = true
          },
          new AttentionType {
            Id = 4, NameKey = "attention.peripheral", IsActive = true
          },
          new AttentionType {
            Id = 5, NameKey = "attention.search", IsActive = false
          },
          new AttentionType {
            Id = 6, NameKey = "attention.shortgaze", IsActive = true
          },
          new AttentionType {
            Id = 7, NameKey = "attention.teacher", IsActive = true
          },
        };
      }

      // Callers get the shared list typed as IEnumerable, but it is a List underneath and a cast
      // would let them change it for everyone.
      return attTypes;
    }

    /// <summary>
    /// Identifier of the Attention Type.
    /// </summary>
    [JsonProperty("id")]
    public long Id { get; set; }
    /// <summary>
    /// Describes whether this attention check type is included in session analysis or not.
    /// </summary>
    [JsonProperty("active")]
    public bool IsActive { get; set; }
    /// <summary>
    /// Localization key of this attention check type.
    /// </summary>
    [JsonProperty("key")]
    public string NameKey { get; set; }

    #endregion

    /// <summary>
    /// Determines whether the specified <see cref="object"/> is equal to the current <see cref="AttentionType"/>.
    /// </summary>
    /// <param name="obj">The <see cref="object"/> to compare with the current <see cref="AttentionType"/>.</param>
    /// <returns><c>true</c> if the specified <see cref="object"/> is equal to the current
    /// <see cref="AttentionType"/>; otherwise, <c>false</c>.</returns>
    public override bool Equals(object obj) {
      return this.IdentityEquals(obj);
    }

    /// <summary>
    /// Hashing by Id matches the id-based equality.
    /// </summary>
    public override int GetHashCode() {
      return this.Id.GetHashCode();
    }
  } 
}
