using SytaRen.TransferModel.Basic;
using UnityEngine;

namespace SytaRen.Help {

    /// <summary>
    /// Draws highlights behind words on a book page.
    /// </summary>
    public interface IBookWordHighlighter {

        void SetBackgroundColor(Word word, Color color, JsonRect rect);
    }
}
