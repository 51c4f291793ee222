/*
 * Produces a session's display title depending on whether it belongs to a planned reading, whether
 * it is completed and whether it has chain info. Notes are stored per user id.
 */
using SytaRen.TransferModel.Session;
using SytaRen.Utilities.Extensions;
using SmartLocalization;

namespace SytaRen.Extensions
{
    public static partial class TransferModelExtensions
    {
        public static string GetTitle(this SessionInfo info)
        {
            // Without a reading id the title is the unplanned text. An incomplete planned session
            // gets the incomplete text, and a completed one shows the chain title in quotes when
            // chain info exists.
            if (info.ReadingId != null)
            {
                if (info.IsCompleted)
                {
                    if (info.ChainInfo == null)
                    {
                        return LanguageManager.Instance.GetTextValue("session.title.pr");
                    }
                    else
                    {
                        return $"\"{info.ChainInfo.Title}\"";
                    }
                }
                else
                {
                    return LanguageManager.Instance.GetTextValue("session.title.pr.incomplete");
                }
            }
            else
            {
                return LanguageManager.Instance.GetTextValue("session.title.unplanned");
            }
        }


        public static string GetOwnNote(this SessionInfo info, long userId) => info.Notes.TryGetWithDefault(userId);

        public static void SetOwnNote(this SessionInfo info, string newNote, long userId)
        {
            // Writing the note replaces any earlier note for that user.
            info.Notes[userId] = newNote;
        }
    }
}
