using System.Collections.Generic;
using SytaRen.TransferModel.Book;

namespace SytaRen.Help {

    /// <summary>
    /// A set of word sequences to highlight; tells whether the word at an index belongs to one,
    /// and the file name that goes with that sequence.
    /// </summary>
    public interface IWordHighlightSet {

        (bool, string) ShouldHighlight(List<WordMeasure> words, int index);
    }
}
