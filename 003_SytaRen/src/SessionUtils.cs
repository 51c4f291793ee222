/*
 * Derives per-session reading statistics from recorded events, page layouts and eye-tracking
 * scanpaths, aggregates them across sessions, and fills a table of per-user results.
 * CalculateStatistics writes page range, presented words and presented WPM into the session info,
 * plus seen words and seen WPM when the session is eye tracked. Averages return -1 when there is
 * nothing to average, and the table shows any negative number as "-". The table code also lets
 * each user row be hidden: the row's labels are dimmed and the new visibility is sent to the
 * server.
 */
using SytaRen;
using SytaRen.Extensions;
using SytaRen.Services;
using SytaRen.Table;
using SytaRen.TransferModel.Customer;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Utilities.Extensions;
using SytaRen.Web;
using SmartLocalization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static SytaRen.Extensions.TransferModelExtensions;
using static SytaRen.TransferModel.Extensions.BookLayoutExtensions;
using static SytaRen.TransferModel.Session.SessionData;
using Component = UnityEngine.Component;

/// <summary>
///     A collection of helpers functions for SytaRen Model.
/// </summary>
public static class SessionUtils
{
    /// <summary>
    ///     Calculate some statistics (e.g. WPM) from the session data.
    /// </summary>
    /// <param name="data">The session data to calculate from</param>
    public static void CalculateStatistics(SessionData data)
    {
        data.Info.FirstPage = data.Events
            .Where(e => e.EventType == SessionData.SessionEventType.PageChange)
            .Min(e => e.GetValueInt(), 0);
        data.Info.LastPage = data.Events
            .Where(e => e.EventType == SessionData.SessionEventType.PageChange)
            .Max(e => e.GetValueInt(), 0);
        data.Info.PresentedWordsCount = GetPresentedWordsCount(data);
        data.Info.PresentedWPM = GetPresentedWordsPerMinute(data);
        if (data.Info.IsEyeTracked)
        {
            // The whole recording is measured, from time 0 up to the session length.
            data.Info.SeenWPM = GetSeenWordsPerMinute(data.RawScanpath, 0, data.Info.LengthSeconds);
            data.Info.SeenWordsCount = GetSeenWordsCount(data.RawScanpath, 0, data.Info.LengthSeconds);
        }
    }


    public static float GetFractionMisread(SessionInfo info, int misreadCount)
    {
        // Float division, so with zero presented words the result is Infinity, or NaN when
        // misreadCount is also zero.
        return (float)misreadCount / info.PresentedWordsCount;
    }

    public static float GetFractionMisread(SessionInfo info, SessionStats stats)
    {
        // Counts, across all word problem evidences, the evidence entries whose First is this
        // session's Id; for example, entries of 2 and 1 matching ids give 3 misread words.
        var misreadWords = stats.WordProblemEvidences
            .Sum(wpe => wpe.Evidence.Count(e => e.First == info.Id));
        return GetFractionMisread(info, misreadWords);
    }

    public static float GetAverageSeenWPM(this IEnumerable<SessionInfo> data)
    {
        var sessions = data.Where(s => s.IsEyeTracked);
        // -1 marks "no eye-tracked sessions", which FormatPositiveNumber later shows as "-".
        if (sessions.Count() == 0) return -1;
        return sessions.Average(s => s.SeenWPM);
    }

    public static float GetAveragePresentedWPM(this IEnumerable<SessionInfo> data)
    {
        // The sequence is enumerated twice, once to count and once to average.
        if (data.Count() == 0) return -1;
        return data.Average(s => s.PresentedWPM);
    }

    public static long WithMostAttentions(SessionStats stats, long attType)
    {
        // Returns the key of the attention list holding the most attentions of the given type.
        return stats.Attentions.MaxBy(kv => kv.Value.Count(a => a.TypeId == attType)).Key;
    }


    public static int GetTotalSeenWords(this IEnumerable<SessionInfo> data)
    {
        return data.Sum(s => s.SeenWordsCount);
    }

    public static int GetTotalPresentedWords(this IEnumerable<SessionInfo> data)
    {
        return data.Sum(s => s.PresentedWordsCount);
    }

    public static IEnumerable<Tuple<long, int>> GetAttentionCounts(SessionStats stats)
    {
        if (stats == null)
            return new Tuple<long, int>[0];
        // Flattens all attention lists, drops hidden ones, groups by type and sorts by count; for
        // example, visible types 3, 3 and 7 give (3, 2) then (7, 1).
        return stats.Attentions.SelectMany(kv => kv.Value).Where(a => !a.Hidden)
             .GroupBy(k => k.TypeId)
             .Select(g => new Tuple<long, int>(g.Key, g.Count())).OrderByDescending(t => t.Item2);
    }


    public static SessionInfo GetSessionForReading(IEnumerable<SessionInfo> infos, long readingId, long userId)
    {
        // Gives the first completed session of this user for this reading, or the default value
        // when none matches.
        return infos.FirstOrDefault(s => s.ReadingId == readingId && s.UserId == userId && s.IsCompleted);
    }

    public static string GetAttentionTypeLocalizedName(long attTypeId)
    {
        // The lookup key is "attention" followed by the id, so id 5 looks up "attention5".
        return LanguageManager.Instance.GetTextValue($"attention{attTypeId}");
    }

    public static string GetAttentionIconKey(long attTypeId)
    {
        return $"att_{attTypeId}";
    }

    public static int GetAttentionCount(IEnumerable<Attention> atts, long attType)
    {
        return atts.Count(a => a.TypeId == attType);
    }

    /// <summary>
    ///     Calculate the words per minute from a scanpath, counting only the time spent on non-skipped points.
    /// </summary>
    /// <param name="scanpath">The scanpath to calculate the words per minute from</param>
    /// <param name="startTime">The start of the time range</param>
    /// <param name="endTime">The end of the time range</param>
    /// <returns>The number of words per minute</returns>
    public static float GetSeenWordsPerMinute(IEnumerable<ScanpathPoint> scanpath, float startTime, float endTime)
    {
        // Gaps of up to half a second between word hits count as reading time; longer gaps are
        // treated as skipped time and left out.
        var maxTimeBetweenSamples = 0.5f;

        var nonSkippedSeconds = 0f;
        // Starts at 0, so the gap before the first word hit is measured from time 0 and counts
        // only if that hit starts within 0.5 s.
        var lastScanpathPoint = 0f;
        foreach (var scanpathPoint in scanpath
            .Where(r => r.StartTime >= startTime && r.StartTime < endTime))
        {
            // Non-word points are ignored and do not move lastScanpathPoint, so the next gap is
            // measured from the previous word hit.
            if (scanpathPoint.Hit != ScanpathPoint.HitType.Word)
                continue;
            // Example: a word hit ending at 2.0 s followed by one starting at 2.3 s adds a 0.3 s
            // gap plus the new hit's duration; a start at 3.0 s would add only the duration.
            var timeBetweenSamples = scanpathPoint.StartTime - lastScanpathPoint;
            if (timeBetweenSamples <= maxTimeBetweenSamples)
                nonSkippedSeconds += timeBetweenSamples;
            nonSkippedSeconds += scanpathPoint.Duration;
            lastScanpathPoint = scanpathPoint.EndTime;
        }
        // The word count uses its own filter, which takes in points that merely overlap the range
        // (EndTime >= startTime), while the loop above only takes points starting inside it.
        var words = GetSeenWordsCount(scanpath, startTime, endTime);
        var wpm = 0.0f;
        // With no words or no counted time the result stays 0 and no division happens.
        if (words > 0 && nonSkippedSeconds > 0.0f)
        {
            // Example: 30 distinct words over 45 counted seconds gives 30 / 0.75 = 40 WPM.
            wpm = words / (nonSkippedSeconds / 60);
        }
        return wpm;
    }

    public static int GetSeenWordsCount(IEnumerable<ScanpathPoint> scanpath, float startTime, float endTime)
    {
        // Distinct on WordIndex makes repeated fixations on the same word count once; points
        // without a word index are excluded.
        return scanpath
                .Where(r => r.Hit == ScanpathPoint.HitType.Word && r.EndTime >= startTime && r.StartTime < endTime && r.WordIndex != null)
                .Distinct(v => v.WordIndex)
                .Count();
    }

    /// <summary>
    ///     Calculate the number of presented words from the session data.
    /// </summary>
    /// <param name="data">The session data to calculate the number of presented words from</param>
    /// <returns>The number of presented words</returns>
    public static int GetPresentedWordsCount(SessionData data)
    {
        // Distinct page numbers, so revisiting a page does not count its words twice.
        var pages = data.Events
            .Where(e => e.EventType == SessionData.SessionEventType.PageChange)
            .Distinct(e => e.GetValueInt());

        // A missing layout, page or word list contributes 0 words.
        var nReadWords = pages
            .Sum(p => data.BookLayout?.GetPageLayout(p)?.Words?.Count ?? new List<SytaRen.TransferModel.Book.WordMeasure>().Count);

        return nReadWords;
    }

    /// <summary>
    ///     Calculate the words per minute (including overhead) from the session data.
    /// </summary>
    /// <param name="data">The session data to calculate the words per minute from</param>
    /// <returns>The number of words per minute</returns>
    private static float GetPresentedWordsPerMinute(SessionData data)
    {
        // Converts seconds to minutes; for example, 120 s and 300 words give 150 WPM, and zero
        // length gives Infinity, or NaN when there are also no words.
        var length = data.Info.LengthSeconds / 60f;

        var nReadWords = GetPresentedWordsCount(data);
        var wpm = nReadWords / length;

        return wpm;
    }



    public static string GetMultilineText(SessionInfo session, CultureInfo culture)
    {
        // The start timestamp is shown in local time using the caller's culture.
        var time = session.GlobalStartTime.LocalDateTime.ToString(DRASATORConstants.TIMESTAMP_FORMAT_LOCALTIME, culture);
        // Fills the localized template with the book title and its GetLixInt value.
        var middle = LanguageManager.Instance.GetTextValueFormatted("student.profile.graph.booklix", session.Book.Metadata.Title, session.Book.GetLixInt());

        return GetMultilineText(time, middle);
    }

    public static string GetMultilineText(string upper, string middle)
    {
        // The format receives upper text, middle text, title color and timestamp color as
        // arguments 0 to 3.
        var html = string.Format(DRASATORConstants.SESSION_TITLE_FORMAT,
            upper, middle, DRASATORConstants.COLOR_PLOT_TITLE.ToHex(), DRASATORConstants.COLOR_PLOT_TIMESTAMP.ToHex());
        return html;
    }

    /// <summary>
    ///     Show the user stats in a table, with an optional "HIDDEN" column
    /// </summary>
    public static void PopulateUsersTable(
        IEnumerable<UserStats> users,
        ILoginManager curLogin,
        IServerAPI saveServer,
        CultureInfo culture,
        MarkdownTrigger.Factory markdownFactory,
        TableView table,
        bool allowHide,
        bool showChanges,
        Action<UserStats> onUpdateRequired = null,
        Action<UserStats> onUserClicked = null)
    {
        // Clears old rows first, because rows are written by index starting at 0.
        table.Clear();

        // Help triggers go on header columns 1 to 5; column 0 gets none.
        DRASATORUtils.PlaceMarkdownTrigger(markdownFactory, table.GetHeader(1), "help.teacher.student.instgroup");
        DRASATORUtils.PlaceMarkdownTrigger(markdownFactory, table.GetHeader(2), "help.main.seenwpm");
        DRASATORUtils.PlaceMarkdownTrigger(markdownFactory, table.GetHeader(3), "help.main.shownwpm");
        DRASATORUtils.PlaceMarkdownTrigger(markdownFactory, table.GetHeader(4), "help.teacher.student.lastsession");
        DRASATORUtils.PlaceMarkdownTrigger(markdownFactory, table.GetHeader(5), "help.teacher.student.hidden");

        table.SetColumnWeak(5);

        int row = 0;
        foreach (var user in users)
        {
            var finalUser = user;
            // onUserClicked is optional; with null, clicking a row does nothing.
            Action onClick = () => onUserClicked?.Invoke(finalUser);

            // Negative values such as the -1 "no data" marker appear as "-".
            var seenWPM = FormatPositiveNumber(finalUser.SeenWPM, culture);
            var shownWPM = FormatPositiveNumber(finalUser.PresentedWPM, culture);
            var lastSession = ToLocalTime(finalUser.LastSession, culture);

            // Lists only the user's groups in the currently selected institution, joined with ",
            // ".
            var instGroupFilter = finalUser.User.InstitutionGroups.Where(igu => igu.InstitutionId == curLogin.SelectedInstitution.Id).BuildString(g => g.Name, ", ");
            // Fills columns 0 to 3 with name, groups, seen WPM and shown WPM; column 4 is written
            // separately with both the text and the raw timestamp.
            table.WriteToRow(row, onClick, finalUser, true, finalUser.User.FullName, instGroupFilter, seenWPM, shownWPM);
            table.WriteInCell(row, 4, lastSession, onClick, finalUser.LastSession);

            // The list is built once so the visibility toggle later dims or restores these same
            // labels.
            var labels = table.GetElementsInRow<TMP_Text>(row).ToList();
            // Hidden users are shown at half alpha, matching the alpha ChangeUserVisibility uses.
            if (!finalUser.IsVisible)
                labels.ForEach(t => t.SetColorAlpha(0.5f));

            if (showChanges && finalUser.HasChanges)
                labels.ForEach(t => t.SetBold(true));

            if (allowHide)
            {
                var imgName = finalUser.IsVisible ? "Sprites/unhide" : "Sprites/hide";
                // Declared before the button so the click lambda captures the variable; it is
                // assigned right after the button exists, before any click can happen.
                Image img = null;
                Button but = DRASATORUtils.PlaceHoverButtonInTable(table, row, 5, imgName,
                    () => ChangeUserVisibility(labels, img, finalUser, curLogin.CurrentUser.Id, saveServer));
                img = but.GetComponent<Image>();
                // Alpha 0 makes the image fully transparent until its color changes.
                img.color = DRASATORConstants.COLOR_REPORT_UNHIDDEN.WithAlpha(0f);

                if (onUpdateRequired != null)
                {
                    // An extra listener that hands the toggled user to the caller.
                    but.onClick.AddListener(() => onUpdateRequired(finalUser));
                }
            }

            row++;
        }

        // Resorts once, after all rows are written.
        table.Resort();
    }

    private static void ChangeUserVisibility(IEnumerable<TMP_Text> labels, Image img, UserStats user, long toUserId, IServerAPI saveServer)
    {
        UnityDebug.LogMethod(labels.BuildString(l => l.text, ","), img.sprite.name, user.User.FullName);
        // Flips local state first, so the label alpha, the sprite and the server call all use the
        // new value.
        user.IsVisible = !user.IsVisible;
        labels.ForEach(t => t.SetColorAlpha(user.IsVisible ? 1 : 0.5f));
        img.SetSprite(user.IsVisible ? "Sprites/unhide" : "Sprites/hide");
        saveServer.SetUserVisible(user.User.Id, toUserId, user.IsVisible);
    }

    private static string ToLocalTime(DateTimeOffset? maybeTime, CultureInfo culture)
    {
        // A user without a last session shows "-".
        if (maybeTime != null)
        {
            return maybeTime.Value.LocalDateTime.ToString(DRASATORConstants.TIMESTAMP_FORMAT_LOCALTIME, culture);
        }
        else
        {
            return "-";
        }
    }

    private static string FormatPositiveNumber(float number, CultureInfo culture)
    {
        // Negative inputs, such as the -1 "no data" marker, show as "-"; other values show one
        // decimal place.
        if (number < 0) return "-";
        return number.ToLocalString(1, culture);
    }
}
