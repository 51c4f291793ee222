using System;
using System.Collections.Generic;
using SytaRen.TransferModel.Extensions;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Book
{
    /// <summary>
    /// Book record exchanged as JSON; equality goes through IIdentity, so two instances with the
    /// same Id compare equal whatever their other fields hold.
    /// </summary>
    public class BookInfo : IIdentity
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("meta")]
        public ZipBookMeta Metadata { get; set; }
        [JsonProperty("bundles")]
        public List<BookBundle> BookBundles { get; set; }
        [JsonProperty("access")]
        public bool IsAccessible { get; set; }
        [JsonProperty("file_version")]
        public int FileVersion { get; set; }
        [JsonProperty("deleted")]
        public bool IsDeleted { get; set; }
        public override bool Equals(object obj)
        {
            return this.IdentityEquals(obj);
        }
        /// <summary>
        /// The hash is taken from the full long Id, so ids of any size can be hashed.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
