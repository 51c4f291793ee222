/*
 * Holds the named word highlight sets: UpdateHighlights replaces them all from transfer data, and
 * GetHighlightLookup<T> finds the one whose name equals the simple name of T, or null.
 */
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Highlighting;
using SytaRen.TransferModel.Book;
using Zenject;

namespace SytaRen.Help {
    public class WordHighlightEngine : IWordHighlightEngine {

        private List<WordHighlightSet> HighlightSets = new List<WordHighlightSet>();

        public void UpdateHighlights(List<HighLightingSet> sets) {
            
            HighlightSets.Clear();

            foreach (var set in sets) {
                WordHighlightSet newSet = new WordHighlightSet();
                newSet.LoadSet(set.SetName, set.Sequences);
                HighlightSets.Add(newSet);
            }
        }

        public IWordHighlightSet GetHighlightLookup<T>() {
            // With duplicate names the first loaded set wins.
            return HighlightSets.FirstOrDefault(hs => hs.Name == typeof(T).Name);
        }

    }

}
