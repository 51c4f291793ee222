using Newtonsoft.Json;
using System.Collections.Generic;

namespace SytaRen.TransferModel.Mask
{
    /// <summary>
    /// Rules choosing which keys are sent; keys not listed follow the default rule.
    /// </summary>
    public class TransferMask
    {
        [JsonProperty(PropertyName = "default")]
        public TransferMaskRule defaultRule { get; set; }

        [JsonProperty(PropertyName = "mask")]
        public List<TransferMaskItem> items { get; set; }

        /// <summary>
        /// Creates a new mask.
        /// </summary>
        /// <param name="defaultRule">This rule will apply by default to all not specifically masked items.</param>
        public TransferMask(TransferMaskRule defaultRule = TransferMaskRule.IncludeRecursive)
        {
            // Starts with no key rules, so only the default applies.
            items = new List<TransferMaskItem>();

            this.defaultRule = defaultRule;
        }
    }

    /// <summary>
    /// Rule for one key of the transferred data.
    /// </summary>
    public class TransferMaskItem
    {
        [JsonProperty(PropertyName = "key")]
        public string Key { get; set; }

        [JsonProperty(PropertyName = "mask")]
        public TransferMaskRule mask { get; set; }
    }
}
