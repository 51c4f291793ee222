/*
 * Payload of a help-character event: a word index and the positions of characters within that
 * word, sent as "index" and "charIndex".
 */
using Newtonsoft.Json;

namespace SytaRen.TransferModel.EventValues
{
    public class HelpCharacterEventValue
    {
        [JsonProperty(PropertyName = "index")]
        public int WordIndex
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "charIndex")]
        public int[] CharacterIndices
        {
            get;
            set;
        }

        public HelpCharacterEventValue()
        {

        }

        public HelpCharacterEventValue(int wordIndex, int[] chars)
        {
            WordIndex = wordIndex;
            CharacterIndices = chars;
        }

        /// <summary>
        /// Puts a single character into a one-element array, so one character is sent in the same
        /// form as several.
        /// </summary>
        public HelpCharacterEventValue(int wordIndex, int character)
            : this(wordIndex, new int[] { character })
        {

        }
    }
}
