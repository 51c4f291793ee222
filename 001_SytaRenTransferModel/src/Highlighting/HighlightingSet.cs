/*
 * Named list of HighlightSequence entries, with no logic.
 */
using System.Collections.Generic;

namespace SytaRen.TransferModel.Highlighting
{
    public class HighLightingSet
    {
        public string SetName { get; set; }
		public List<HighlightSequence> Sequences { get; set; }
    }
}
