/*
 * Builds display strings for a report's basis: either a group title or the first names of the
 * included users. It also builds a localized date range for reports based on users.
 */
using System.Globalization;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.User;
using SytaRen.Utilities.Extensions;
using SmartLocalization;
using UnityEngine;

namespace SytaRen.Extensions
{
    public static partial class TransferModelExtensions
    {


        public static string GetBasisText(this ReportInfo report)
        {
            if (report.BasisGroup != null)
            {
                return SmartLocalization.LanguageManager.Instance.GetTextValueFormatted("report.basis.group", report.BasisGroup.ReadingGroupTitle);
            }
            else if (report.BasisUsers != null)
            {
                // Only the part of each full name before its first space is shown, and the names
                // are joined with commas.
                return report.InclUsers.BuildString(u => u.FullName.Split(' ')[0], ", ");
            }
            return null;
        }


        public static string GetRangeText(this ReportInfo report, CultureInfo culture)
        {
            if (report.BasisUsers != null)
            {
                var dayMonthFormat = culture.DateTimeFormat.MonthDayPattern;
                // The culture's month-day pattern is followed by a two-digit year. Both are
                // applied to the local time of the start and end dates.
                var dateFormat = "{0:" + dayMonthFormat + "} {0:yy}";
                return $"{string.Format(dateFormat, report.BasisUsers.DateStart.LocalDateTime)} - {string.Format(dateFormat, report.BasisUsers.DateEnd.LocalDateTime)}";
            }
            else return null;
        }


    }
}
