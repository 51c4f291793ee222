/*
 * Resolves a word index against a book layout into the word's measure, its page and, for words on
 * a page, its line and its position within that line.
 */
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Extensions;

namespace SytaRen.TransferModel.Utilities
{
    public class WordLayout
    {
        public WordMeasure Measure { get; }

        public int PageIndex { get; }

        public int LineIndex { get; }

        public int LinePos { get; }

        public WordLayout(BookLayout layout, int wordIndex)
        {
            Measure = layout.GetWord(wordIndex);

            PageIndex = layout.GetPage(wordIndex);

            // Line data is only looked up for a page index of 0 or more; otherwise LineIndex and
            // LinePos stay 0.
            if (PageIndex >= 0)
            {
                var lineData = layout.GetLine(wordIndex);

                LineIndex = lineData[0];

                LinePos = lineData[1];
            }
        }
    }
}
