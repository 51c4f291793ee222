/*
 * Bundles what a user needs for their next reading: user and institution ids, their settings, the
 * planned reading, candidate books and progress per book id, all under short JSON keys.
 */
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Planning;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SytaRen.TransferModel.User
{
    public class NextReadingBundle
    {
        [JsonProperty(PropertyName = "user_id")]
        public long UserId { get; set; }

        [JsonProperty(PropertyName = "inst_id")]
        public long InstitutionId { get; set; }

        [JsonProperty(PropertyName = "user_settings")]
        public UserSettings UserSettings { get; set; }

        [JsonProperty(PropertyName = "reading")]
        public PlannedReading PlannedReading { get; set; }
        
        [JsonProperty(PropertyName = "books")]
        public List<BookInfo> BookOptions { get; set; }

        [JsonProperty(PropertyName = "progress")]
        public Dictionary<long, int> BookProgress { get; set; }

        public NextReadingBundle()
        {
            // -1 marks no institution chosen; only the book list is created here, so settings,
            // reading and progress stay null until assigned.
            InstitutionId = -1;

            BookOptions = new List<BookInfo>();
        }
    }
}
