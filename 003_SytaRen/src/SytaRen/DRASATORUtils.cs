using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DG.Tweening;
using SmartLocalization;
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using SytaRen.Help;
using SytaRen.Table;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Session;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SytaRen
{
    /// <summary>
    /// Helpers shared by the screens: rich text, sprites, table cells and reading summaries.
    /// </summary>
    public static class DRASATORUtils
    {
        private static readonly string MISSING_SPRITE_PATH = "Sprites/missing";
        private static readonly string CHAIN_LINE_PATH = "Instantiate/General/ChainLine";

        /// <summary>
        /// The calibration score maps to at most five stars (see TransferModelExtensions.GetStars).
        /// </summary>
        private static readonly int MAX_STARS = 5;

        private static readonly Color COLOR_CHAIN_LINE = DRASATORConstants.COLOR_GRAY_TEXT;
        private static readonly Color COLOR_CHAIN_LINE_HIGHLIGHT = DRASATORConstants.COLOR_BLUE_HIGHLIGHT;
        private static readonly float TIME_ANIMATE_CHAIN_LINE = 0.3f;

        /// <summary>
        /// A name ending in digits, such as "text12": the name part and the number part.
        /// </summary>
        private static readonly Regex TRAILING_NUMBER = new Regex(@"^(.*?)(\d+)$");

        /// <summary>
        /// A local part, an @ and a domain with at least one dot, none of them holding spaces or a
        /// second @.
        /// </summary>
        private static readonly Regex EMAIL = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        #region Text

        public static string GetColoredText(string text, Color color)
        {
            return string.Format("<color={1}>{0}</color>", text, color.ToHex());
        }

        public static string GetTextWithSize(string text, int size)
        {
            return string.Format("<size={1}>{0}</size>", text, size);
        }

        /// <summary>
        /// Joins the items as a sentence: "a", "a and b", "a, b and c". No items give an empty
        /// string.
        /// </summary>
        public static string EnumerateNaturalSentence(IEnumerable<string> items, string andWord)
        {
            var list = items.ToList();
            if (list.Count == 0)
            {
                return string.Empty;
            }
            if (list.Count == 1)
            {
                return list[0];
            }
            return string.Format("{0} {1} {2}", list.Take(list.Count - 1).BuildString(", "), andWord, list[list.Count - 1]);
        }

        public static bool IsEmail(string text)
        {
            return text != null && EMAIL.IsMatch(text);
        }

        /// <summary>
        /// Splits a trailing index off a name: "text2" gives ("text", 2), "text" gives ("text", null).
        /// </summary>
        public static Tuple<string, int?> SeparateNumber(string name)
        {
            var match = TRAILING_NUMBER.Match(name);
            if (!match.Success)
            {
                return new Tuple<string, int?>(name, null);
            }
            return new Tuple<string, int?>(match.Groups[1].Value, int.Parse(match.Groups[2].Value));
        }

        /// <summary>
        /// Titles of the books, comma separated.
        /// </summary>
        public static string GetBooksTitle(IEnumerable<BookInfo> books)
        {
            return books.BuildString(b => b.Metadata != null ? b.Metadata.Title : string.Empty, ", ");
        }

        /// <summary>
        /// The chain's title with the place of the reading in it, one-based: "Title (2/3)".
        /// </summary>
        public static string GetReadingChainTitle(this PlannedReadingChain.ChainInfo chain)
        {
            string title = string.IsNullOrEmpty(chain.Title) ? LanguageManager.Instance.GetTextValue("reading.title.empty") : chain.Title;
            return string.Format("{0} ({1}/{2})", title, chain.ChainIndex + 1, chain.ChainLength);
        }

        /// <summary>
        /// Summary of reading settings, one line each for the number of chosen books, the start,
        /// the allowed helps and the termination; the labels are the reading table's headers.
        /// </summary>
        public static string GetReadingSettingsText(ReadingSettings settings, IEnumerable<BookInfo> books, IEnumerable<ReadingHelp> help)
        {
            var language = LanguageManager.Instance;
            int bookCount = books == null || settings.BookOptions == null ? 0 : books.Count(b => settings.BookOptions.Contains(b.Id));
            var helpNames = help.Where(h => IsHelpAllowed(settings, h)).Select(h => language.GetTextValue(h.GetName()));
            string helpText = helpNames.Any() ? EnumerateNaturalSentence(helpNames, language.GetTextValue("main.and")) : "-";

            return string.Format("{0}: {1}\n{2}: {3}\n{4}: {5}\n{6}: {7}",
                language.GetTextValue("reading.columns2"), bookCount,
                language.GetTextValue("reading.columns3"), GetStartText(settings),
                language.GetTextValue("reading.columns4"), helpText,
                language.GetTextValue("reading.columns5"), GetTerminationText(settings));
        }

        /// <summary>
        /// The calibration quality as star sprites: one filled star per star earned, followed by
        /// empty stars up to five when withEmptyStars is set. No calibration gives an empty string.
        /// </summary>
        public static string BuildStarString(CalibrationResult result, bool withEmptyStars)
        {
            if (result == null)
            {
                return string.Empty;
            }
            int stars = Mathf.Clamp(result.Stars, 0, MAX_STARS);
            string text = string.Concat(Enumerable.Repeat(DRASATORConstants.STAR_ON_CODE, stars));
            if (withEmptyStars)
            {
                text += string.Concat(Enumerable.Repeat(DRASATORConstants.STAR_OFF_CODE, MAX_STARS - stars));
            }
            return text;
        }

        /// <summary>
        /// Each answer as the sprite of the icon that was chosen in the survey; answers to a survey
        /// that is not known are shown as they are.
        /// </summary>
        public static string BuildSurveyAnswerString(IEnumerable<SurveyAnswer> answers)
        {
            return answers.BuildString(a =>
            {
                SessionSurvey survey = SessionSurvey.GenerateSurvey(a.SurveyId);
                if (survey == null)
                {
                    return Convert.ToString(a.Answer);
                }
                return string.Format("<sprite=\"{0}\" index=0>", survey.GetAnswerIcon(a.Answer));
            }, " ");
        }

        #endregion

        #region Sprites

        public static Sprite GetMissingSprite()
        {
            return Resources.Load<Sprite>(MISSING_SPRITE_PATH);
        }

        /// <summary>
        /// Decodes PNG or JPG bytes into a sprite with the given name; null when the bytes are not
        /// an image.
        /// </summary>
        public static Sprite SpriteFromBytes(byte[] bytes, string name)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            Texture2D texture = new Texture2D(2, 2);
            if (!texture.LoadImage(bytes))
            {
                return null;
            }
            texture.name = name;
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
            sprite.name = name;
            return sprite;
        }

        /// <summary>
        /// The help's icon as an image, its disabled icon when not enabled; null when the help has
        /// no such sprite.
        /// </summary>
        public static Image GetReadingHelpIcon(ReadingHelp help, bool enabled)
        {
            Sprite sprite = enabled ? help.GetSprite() : help.GetSpriteDisabled();
            if (sprite == null)
            {
                return null;
            }
            GameObject go = new GameObject(help.GetName(), typeof(RectTransform));
            Image icon = go.AddComponent<Image>();
            icon.SetSprite(sprite);
            icon.preserveAspect = true;
            return icon;
        }

        #endregion

        #region Tables

        public static MarkdownTrigger PlaceMarkdownTrigger(MarkdownTrigger.Factory factory, TableHeader header, string textAssetKey)
        {
            return factory.PlaceMarkdownTrigger(header.gameObject, textAssetKey);
        }

        public static MarkdownTrigger PlaceMarkdownTrigger(MarkdownTrigger.Factory factory, TableHeader header, string textAssetKey, Vector2 relativeAnchor)
        {
            return factory.PlaceMarkdownTrigger(header.gameObject, textAssetKey, relativeAnchor);
        }

        /// <summary>
        /// Puts an image button into the cell that is visible only while its row is hovered. The
        /// image keeps its colour; only its alpha follows the hover.
        /// </summary>
        public static Button PlaceHoverButtonInTable(TableView table, int row, int col, string spritePath, Action onClick)
        {
            Image image = table.AddImageInCell(row, col, 1, 1, spritePath, onClick);
            image.color = image.color.WithAlpha(0f);
            table.OnTableHoverRows(image.gameObject, hovered =>
            {
                if (image != null)
                {
                    image.color = image.color.WithAlpha(hovered ? 1f : 0f);
                }
            });
            return image.GetComponent<Button>();
        }

        /// <summary>
        /// Writes one reading into the row from column col on: title, books, start, the helps (all
        /// helps, the allowed ones enabled) and termination. Every cell is tagged with the reading
        /// id, so the row can be found by it.
        /// </summary>
        public static void PopulateReadingSettingsTable(this TableView table, int row, int col, string title, ReadingSettings settings,
            ReadingHelpFactory helpFactory, string booksTitle, Action onClick, long readingId)
        {
            table.WriteInCell(row, col, title, onClick, readingId);
            table.WriteInCell(row, col + 1, booksTitle, onClick, readingId);
            table.WriteInCell(row, col + 2, GetStartText(settings), onClick, readingId);

            GameObject helpIcons = new GameObject("ReadingHelpIcons", typeof(RectTransform));
            helpIcons.AddComponent<HorizontalLayoutGroup>();
            foreach (ReadingHelp help in helpFactory.CreateAll())
            {
                Image icon = GetReadingHelpIcon(help, IsHelpAllowed(settings, help));
                if (icon != null)
                {
                    icon.transform.SetParent(helpIcons.transform, false);
                }
            }
            if (onClick != null)
            {
                helpIcons.AddComponent<Button>().onClick.AddListener(onClick.Invoke);
            }
            table.AddInCell(row, col + 3, helpIcons, readingId);

            table.WriteInCell(row, col + 4, GetTerminationText(settings), onClick, readingId);
        }

        /// <summary>
        /// Draws a chain line in column 0 beside the rows of each chain; rows are found by their
        /// tag (the second item), rows without a chain are skipped. Each line is tagged with its
        /// chain. In an ascending table the chain's first reading is at the top; in a descending
        /// one, such as the newest-first session list, it is at the bottom. The end images show
        /// where the chain starts and ends within the table.
        /// </summary>
        public static IEnumerable<ChainLine> PutChainsInReadingSettingsTable(this TableView table,
            IEnumerable<Tuple<PlannedReadingChain.ChainInfo, object>> rows, bool ascending = true)
        {
            var lines = new List<ChainLine>();
            foreach (var chain in rows.Where(t => t.Item1 != null).GroupBy(t => t.Item1.Id))
            {
                var members = chain.Select(t => new { Info = t.Item1, Row = table.GetRowOfTag(t.Item2) })
                                   .Where(m => m.Row >= 0)
                                   .ToList();
                if (members.Count == 0)
                {
                    continue;
                }

                int firstRow = members.Min(m => m.Row);
                int lastRow = members.Max(m => m.Row);
                bool startsHere = members.Any(m => m.Info.ChainIndex == 0);
                bool endsHere = members.Any(m => m.Info.ChainIndex == m.Info.ChainLength - 1);

                ChainLine line = table.InstantiatePrefab<ChainLine>(CHAIN_LINE_PATH);
                table.AddInCell(firstRow, 0, lastRow - firstRow + 1, 1, line.gameObject, members[0].Info);
                TableLayoutElement element = line.GetComponent<TableLayoutElement>();
                element.horizontalAlignment = TableLayoutElement.HorizontalAlignment.Center;
                element.verticalAlignment = TableLayoutElement.VerticalAlignment.Stretch;

                line.ToggleTopImage(ascending ? startsHere : endsHere);
                line.ToggleBottomImage(ascending ? endsHere : startsHere);
                line.SetColor(COLOR_CHAIN_LINE);
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Fades the chain line to the highlight colour, or back.
        /// </summary>
        public static void AnimateChainLine(ChainLine line, bool highlighted)
        {
            Color from = highlighted ? COLOR_CHAIN_LINE : COLOR_CHAIN_LINE_HIGHLIGHT;
            Color to = highlighted ? COLOR_CHAIN_LINE_HIGHLIGHT : COLOR_CHAIN_LINE;
            DOTween.To(() => 0f, t =>
            {
                // The line may be destroyed while the tween runs, when its table is rebuilt.
                if (line != null)
                {
                    line.SetColor(Color.Lerp(from, to, t));
                }
            }, 1f, TIME_ANIMATE_CHAIN_LINE);
        }

        #endregion

        #region Planning

        /// <summary>
        /// Every reading of the chain gets the creator, group, institution, users and reading
        /// settings given, so the chain is saved as one unit.
        /// </summary>
        public static void UpdateChainReadings(PlannedReadingChain chain, long creatorId, long? groupId, long institutionId, List<long> users, ReadingSettings settings)
        {
            foreach (PlannedReading reading in chain.Readings)
            {
                reading.CreatorId = creatorId;
                reading.GroupId = groupId;
                reading.InstitutionId = institutionId;
                reading.Users = users == null ? new List<long>() : users.ToList();
                reading.Settings = settings;
            }
        }

        #endregion

        #region UI

        /// <summary>
        /// The topmost UI object under the screen position, or null when there is none.
        /// </summary>
        public static GameObject GetTopUI(Vector2 screenPosition)
        {
            if (EventSystem.current == null)
            {
                return null;
            }
            var pointer = new PointerEventData(EventSystem.current) { position = screenPosition };
            var results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(pointer, results);
            return results.Count > 0 ? results[0].gameObject : null;
        }

        /// <summary>
        /// Angle in radians of the direction from a to b in the x-y plane.
        /// </summary>
        public static float AngleBetween(Vector3 a, Vector3 b)
        {
            return (float)Math.Atan2(b.y - a.y, b.x - a.x);
        }

        /// <summary>
        /// Adds a straight line of the given width and colour from p1 to p2, both in the local
        /// space of parent.
        /// </summary>
        public static void CreateLineBetween(Vector2 p1, Vector2 p2, RectTransform parent, float width, Color color)
        {
            GameObject go = new GameObject("Line", typeof(RectTransform));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(Vector2.Distance(p1, p2), width);
            rt.localPosition = (p1 + p2) / 2f;
            rt.localEulerAngles = new Vector3(0f, 0f, AngleBetween(p1, p2) * Mathf.Rad2Deg);

            Image line = go.AddComponent<Image>();
            line.color = color;
            line.raycastTarget = false;
        }

        #endregion

        #region Comparers

        /// <summary>
        /// Orders books by title, case-insensitively in the current culture.
        /// </summary>
        public class BookInfoTitleComparer : IComparer<BookInfo>
        {
            public int Compare(BookInfo x, BookInfo y)
            {
                return string.Compare(GetTitle(x), GetTitle(y), StringComparison.CurrentCultureIgnoreCase);
            }

            private static string GetTitle(BookInfo book) => book.Metadata != null ? book.Metadata.Title : string.Empty;
        }

        /// <summary>
        /// Orders books by LIX, easiest first; books of equal LIX by title.
        /// </summary>
        public class BookInfoLixComparer : IComparer<BookInfo>
        {
            private readonly BookInfoTitleComparer byTitle = new BookInfoTitleComparer();

            public int Compare(BookInfo x, BookInfo y)
            {
                int result = GetLix(x).CompareTo(GetLix(y));
                return result != 0 ? result : byTitle.Compare(x, y);
            }

            private static float GetLix(BookInfo book) => book.Metadata != null ? book.Metadata.Lix : 0f;
        }

        #endregion

        #region Helpers

        private static bool IsHelpAllowed(ReadingSettings settings, ReadingHelp help)
        {
            return settings.AllowedHelp != null && settings.AllowedHelp.Contains(help.GetHelpType());
        }

        private static string GetStartText(ReadingSettings settings)
        {
            string text = LanguageManager.Instance.GetEnumValue(settings.StartRule);
            if (settings.StartRule == ReadingSettings.FromRule.Page && settings.StartValue.HasValue)
            {
                text += " " + settings.StartValue.Value;
            }
            return text;
        }

        private static string GetTerminationText(ReadingSettings settings)
        {
            switch (settings.EndRule)
            {
                case ReadingSettings.TerminationRule.Minutes:
                    return string.Format("{0} {1}", settings.EndValue ?? 0, LanguageManager.Instance.GetTextValue("main.time.minute.short"));
                case ReadingSettings.TerminationRule.Words:
                    return string.Format("{0} {1}", settings.EndValue ?? 0, LanguageManager.Instance.GetTextValue("book.words"));
                default:
                    return LanguageManager.Instance.GetEnumValue(settings.EndRule);
            }
        }

        #endregion
    }
}
