/*
 * Display helpers for users and groups: a possessive form of a name, a check for a pending
 * password change, and a group title with a localized fallback.
 */
using System;
using System.Linq;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.User;
using SytaRen.Utilities.Extensions;
using SmartLocalization;

namespace SytaRen.Extensions
{
    public static partial class TransferModelExtensions
    {
        public static string GetNamePossessive(this User user)
        {
            if (user?.FullName == null) return string.Empty;
            // A name ending in s or S gets only an apostrophe appended. Any other name gets a
            // plain s with no apostrophe.
            return user.FullName + (user.FullName.EndsWith("s", StringComparison.OrdinalIgnoreCase) ? "'" : "s");
        }

        public static bool ToChangePassword(this User user)
        {
            // True if any notice on the user has ChangePassword as its first value.
            return user.Notices.Any(t => t.First == UserNotice.ChangePassword);
        }

        public static string GetTitle(this ReadingGroup group)
        {
            if (group.Title != null && group.Title.Length > 0)
                return group.Title;
            return LanguageManager.Instance.GetTextValue("reading.title.empty");
        }
    }
}
