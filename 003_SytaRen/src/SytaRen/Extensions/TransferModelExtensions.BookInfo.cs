/*
 * Derives display figures from a book's metadata: a rounded readability value and a word type's
 * share as a percentage, with 0 returned when metadata is missing.
 */
using UnityEngine;
using SytaRen.TransferModel.Book;
using SytaRen.Utilities.Extensions;

namespace SytaRen.Extensions
{
    public static partial class TransferModelExtensions
    {
        public static int GetLixInt(this BookInfo book)
        {
            if (book.Metadata != null)
            {
                return Mathf.RoundToInt(book.Metadata.Lix);
            }
            return 0;
        }
        public static float GetWordTypePercent(this BookInfo book, string wordType)
        {
            if (book.Metadata == null || book.Metadata.WordCount <= 0)
            {
                return 0;
            }

            // For example, 30 words of the type out of 200 gives 15.
            return 100f * ((float)book.Metadata.WordTypeCounts.TryGetWithDefault(wordType) / book.Metadata.WordCount);
        }
    }
}
