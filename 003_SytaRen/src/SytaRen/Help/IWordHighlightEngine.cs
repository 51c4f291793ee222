using System.Collections.Generic;
using SytaRen.TransferModel.Highlighting;

namespace SytaRen.Help {
    /// <summary>
    /// Holds the highlighting sets and gives the one that belongs to a help type.
    /// </summary>
    public interface IWordHighlightEngine {

        void UpdateHighlights(List<HighLightingSet> sets);

        IWordHighlightSet GetHighlightLookup<T>();
    }
}
