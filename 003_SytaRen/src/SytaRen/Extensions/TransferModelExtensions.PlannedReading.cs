/*
 * Helpers for planned readings: the page a reading starts on, a display title with a localized
 * fallback, and copies of a reading and its settings. The copies use new collections, so edits to
 * a copy leave the original's sets and lists untouched.
 */
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Planning;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using SmartLocalization;
using static SytaRen.TransferModel.Planning.ReadingSettings;

namespace SytaRen.Extensions
{
    public static partial class TransferModelExtensions
    {
        public static int GetStartPage(this PlannedReading reading, long? userId)
        {
            var rule = reading.Settings.StartRule;
            var value = reading.Settings.StartValue;

            // Page with a value of 12 starts at 12, and Page with no value starts at 0. Any other
            // rule logs a warning and falls back to 0.
            switch (rule)
            {
                case FromRule.Page:
                    return value??0;
                case FromRule.Beginning:
                    return 0;
                default:
                    Debug.LogWarningFormat("GetStartPage: FromRule of PR was {0} which is incompatible with a value of '{1}'", rule, value);
                    return 0;
            }
        }

        public static string GetTitle(this PlannedReading reading)
        {
            // A null or empty title falls back to the localized empty-title text.
            if (reading.Title != null && reading.Title.Length > 0)
                return reading.Title;
            return LanguageManager.Instance.GetTextValue("reading.title.empty");
        }

        public static PlannedReading Copy(this PlannedReading reading)
        {
            var result = new PlannedReading();
            result.Id = reading.Id;
            result.InstitutionId = reading.InstitutionId;
            result.CreationTime = reading.CreationTime;
            result.CreatorId = reading.CreatorId;
            result.GroupId = reading.GroupId;
            result.IsHidden = reading.IsHidden;
            result.MemberPerformed = reading.MemberPerformed;
            result.Title = reading.Title;

            // Settings go through the ReadingSettings overload and UsersExcluded into a new list,
            // so the copy's collections can change independently. All other members are assigned
            // directly.
            result.Settings = Copy(reading.Settings);
            result.UsersExcluded = reading.UsersExcluded.ToList();
            return result;
        }

        /// <summary>
        /// AllowedHelp and BookOptions are copied into new sets, and null stays null, so set edits
        /// on either instance do not reach the other. The remaining fields are plain assignments.
        /// </summary>
        public static ReadingSettings Copy(this ReadingSettings fields)
        {
            var result = new ReadingSettings();

            if (fields.AllowedHelp == null)
            {
                result.AllowedHelp = null;
            }
            else
            {
                result.AllowedHelp = new HashSet<ReadingHelpType>(fields.AllowedHelp);
            }

            if (fields.BookOptions == null)
            {
                result.BookOptions = null;
            }
            else
            {
                result.BookOptions = new HashSet<long>(fields.BookOptions);
            }

            // Font and font size are copied as they are.
            result.Font = fields.Font;
            result.FontSize = fields.FontSize;

            result.StartRule = fields.StartRule;
            result.StartValue = fields.StartValue;
            result.EndRule = fields.EndRule;
            result.EndValue = fields.EndValue;

            return result;
        }
    }
}
