/*
 * Describes a word for text analysis: its forms, syllables, morphemes, a probability and its
 * letter sounds. The sounds are serialized as a string and rebuilt into a WordLetterSounds when
 * read back.
 */
using SytaRen.Utilities.Text;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SytaRen.TransferModel.Words
{
    public class WordStats
    {
        [JsonProperty(PropertyName = "word")]
        public string Word { get; set; }

        [JsonProperty(PropertyName = "forms")]
        public List<string> Forms { get; set; }

        [JsonProperty(PropertyName = "syl")]
        public List<string> Syllables { get; set; }

        [JsonProperty(PropertyName = "morph")]
        public List<string> Morphemes { get; set; }

        [JsonProperty(PropertyName = "prob")]
        public double Probability { get; set; }

        [JsonProperty(PropertyName = "sound")]
        public string SoundsRaw
        {
            get
            {
                return Sounds.ToString();
            }
            set
            {
                Sounds = new WordLetterSounds(value);
            }
        }

        [JsonIgnore]
        public WordLetterSounds Sounds { get; set; }
    }
}
