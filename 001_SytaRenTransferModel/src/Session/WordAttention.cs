/*
 * Extends Attention with a word index and start and end times, serialized as "word_index", "start"
 * and "end".
 */
using SytaRen.TransferModel.Book;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Session
{
    public class WordAttention : Attention
    {
        [JsonProperty(PropertyName = "word_index")]
        public int WordIndex { get; set; }
        [JsonProperty(PropertyName = "start")]
        public float StartTime { get; set; }
        [JsonProperty(PropertyName = "end")]
        public float EndTime { get; set; }
    }
}
