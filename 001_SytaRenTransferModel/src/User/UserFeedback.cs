/*
 * Carries one piece of user feedback: the sender's id, when it was given, the text itself, the
 * screen it was written on and a contact string, all serialized under short JSON keys.
 */
using Newtonsoft.Json;
using System;

namespace SytaRen.TransferModel.User
{
    public class UserFeedback
    {
        [JsonProperty(PropertyName = "user_id")]
        public long UserId { get; set; }
        
        [JsonProperty(PropertyName = "time")]
        public DateTimeOffset Timestamp { get; set; }
        
        [JsonProperty(PropertyName = "text")]
        public string Text { get; set; }
        
        [JsonProperty(PropertyName = "screen")]
        public string AtScreen { get; set; }
        
        [JsonProperty(PropertyName = "contact")]
        public string Contact { get; set; }
    }
}
