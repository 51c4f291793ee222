/*
 * Payload of a help-selected event: the chosen help mode plus an optional word index and an
 * optional character index. The parameterless constructor leaves both indices null for JSON to
 * fill.
 */
using SytaRen.TransferModel.Planning;
using Newtonsoft.Json;

namespace SytaRen.TransferModel.EventValues
{
    public class HelpSelectedEventValue
    {
        [JsonProperty(PropertyName = "index")]
        public int? WordIndex
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "mode")]
        public ReadingHelpType HelpMode
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "char")]
        public int? CharacterIndex
        {
            get;
            set;
        }

        public HelpSelectedEventValue()
        {

        }

        public HelpSelectedEventValue(int? wordIndex, ReadingHelpType mode)
        {
            WordIndex = wordIndex;
            HelpMode = mode;
        }

        public HelpSelectedEventValue(int? wordIndex, ReadingHelpType mode, int? charIndex) : this(wordIndex, mode)
        {
            CharacterIndex = charIndex;
        }

        public override string ToString()
        {
            // CharacterIndex is left out, and a null WordIndex prints as nothing, e.g.
            // "HelpEvent:[index=, mode=Audio]".
            return string.Format("HelpEvent:[index={0}, mode={1}]", WordIndex, HelpMode);
        }
    }
}
