/*
 * Answers questions about a next-reading bundle: whether a book has progress recorded, and which
 * reading settings apply. Settings come from the planned reading if there is one, otherwise from
 * the user's default reading. Failing both, a built-in set offers every bundled book and all help
 * types.
 */
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.User;

namespace SytaRen.Extensions
{
    public static partial class TransferModelExtensions
    {
        public static bool IsReading(this NextReadingBundle bundle, long bookId)
        {
            // Reading means recorded progress strictly above zero. A missing map or key counts as
            // not reading.
            return bundle.BookProgress != null && bundle.BookProgress.ContainsKey(bookId) && bundle.BookProgress[bookId] > 0;
        }

        public static ReadingSettings GetReadingSettings(this NextReadingBundle bundle) {
            if (bundle.PlannedReading == null)
            {
                if (bundle.UserSettings == null || bundle.UserSettings.DefaultReading == null) {
                    // Old default values for legacy purposes:
                    var result = new ReadingSettings();
                    // The fallback enumerates the bundle's BookOptions, so it needs that
                    // collection to be non-null.
                    result.BookOptions = new HashSet<long>(bundle.BookOptions.Select(b => b.Id));
                    result.AllowedHelp = new HashSet<ReadingHelpType>(GetAllReadingHelpTypes());
                    result.FontSize = 50;
                    result.StartRule = ReadingSettings.FromRule.Free;
                    result.StartValue = null;
                    result.EndRule = ReadingSettings.TerminationRule.None;
                    result.EndValue = null;
                    result.Font = "Quicksand";
                    return result;
                } else {
                    return bundle.UserSettings.DefaultReading;
                }
            }
            else
            {
                return bundle.PlannedReading.Settings;
            }
        }

        private static IEnumerable<ReadingHelpType> GetAllReadingHelpTypes()
        {
            // Every enum value except None, so the fallback permits all actual help kinds.
            return System.Enum.GetValues(typeof(ReadingHelpType))
                .Cast<ReadingHelpType>()
                .Where(h => h != ReadingHelpType.None);
        }
    }
}
