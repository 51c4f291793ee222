/*
 * Collects session statistics for JSON: source ids, attention lists keyed by a long id, per-word
 * evidence entries, and the longest fixations. The constructor starts all four collections empty.
 * WordProblemEvidence has no constructor, so its Evidence list is null until it is set.
 */
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Utilities.Fixation;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SytaRen.TransferModel.Session
{
    public class SessionStats
    {
        public class WordProblemEvidence
        {
            [JsonProperty(PropertyName = "word")]
            public string Word { get; set; }
            /// <summary>
            /// Each entry is a pair of a long and an int. CountSeen is stored separately and is not
            /// derived from this list.
            /// </summary>
            [JsonProperty(PropertyName = "evidence")]
            public List<JsonTuple<long, int>> Evidence { get; set; }
            [JsonProperty(PropertyName = "count")]
            public int CountSeen { get; set; }
        }

        [JsonProperty(PropertyName = "source")]
        public List<long> Source { get; set; }
        [JsonProperty(PropertyName = "atts")]
        public Dictionary<long, List<Attention>> Attentions { get; set; }
        [JsonProperty(PropertyName = "problem_words")]
        public List<WordProblemEvidence> WordProblemEvidences { get; set; }
        [JsonProperty(PropertyName = "longest_fix")]
        public List<FixationInfo> LongestFixations { get; set; }

        public SessionStats()
        {
            Source = new List<long>();
            Attentions = new Dictionary<long, List<Attention>>();
            WordProblemEvidences = new List<WordProblemEvidence>();
            LongestFixations = new List<FixationInfo>();
        }        
    }
}
