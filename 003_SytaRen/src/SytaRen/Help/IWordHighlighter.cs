using System.Collections.Generic;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;

namespace SytaRen.Help {

    /// <summary>
    /// A reading help that marks words while a page is laid out.
    /// </summary>
    public interface IWordHighlighter {

        void HighLightWord(List<WordMeasure> wordList, int index, Word word, JsonRect rect);
    }
}
