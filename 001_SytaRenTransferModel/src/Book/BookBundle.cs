/*
 * JSON transfer shape for a book bundle: an id, a name and a sort order, each bound to a short
 * lowercase JSON key.
 */
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Book
{
    public class BookBundle : IIdentity
    {
        [JsonProperty(PropertyName = "id")]
        public long Id
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "name")]
        public string Name
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "order")]
        public long SortOrder
        {
            get;
            set;
        }

    }
}
