/*
 * A JSON-mapped metadata record for a book: descriptive text fields, references to content and
 * cover, a word count, two float figures and counts of words per type. It has no logic beyond
 * construction.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Book
{

    public class ZipBookMeta
    {
        [JsonProperty(PropertyName = "title")]
        public string Title
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "creator")]
        public string Creator
        {
            get;
            set;
        }
        /// <summary>
        /// The JSON key is spelled "desciption" exactly as written; data under any other spelling
        /// is not read into this property.
        /// </summary>
        [JsonProperty(PropertyName = "desciption")]
        public string Description
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "publisher")]
        public string Publisher
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "language")]
        public string Language
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "identifier")]
        public string Identifier
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "content")]
        public string ContentRef
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "cover")]
        public string CoverRef
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "word_count")]
        public int WordCount
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "lix")]
        public float Lix
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "let")]
        public float Lettal
        {
            get;
            set;
        }
        [JsonProperty(PropertyName = "word_type_count")]
        public Dictionary<string, int> WordTypeCounts
        {
            get;
            set;
        }

        public ZipBookMeta()
        {
            // Starts empty so callers can add counts without a null check; a word_type_count value
            // in the JSON replaces this instance.
            this.WordTypeCounts = new Dictionary<string, int>();
        }
    }
}
