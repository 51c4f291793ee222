/*
 * Holds shared read-only UI values: animation durations, colours, TextMeshPro sprite tags and
 * string formats. Every colour is built through GetColor from 0–255 channel values, and many
 * entries copy an earlier one. Because of that, the static fields rely on being initialised in the
 * order they are written.
 */
using UnityEngine;
using TMPro;
using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.TransferModel.Basic;

namespace SytaRen
{
    public static class DRASATORConstants {
        // Profile Plot
        public static Color GetColor(int r, int g, int b, int a = 255) {
            // Each 0–255 channel is divided by 255f to get Unity's 0–1 range, so (175, 162, 117)
            // becomes about (0.686, 0.635, 0.459), with alpha 1. No clamping happens here.
            return new Color(r/255f, g/255f, b/255f, a/255f);
        }

        public static readonly float TIME_ANIMATE_SCROLL_TABLE = .8f;

        public static readonly float PLOT_HOVER_FADE_TIME = 0.5f;
        public static readonly float PLOT_HOVER_DOT_ANIMATE = 1f;
        public static readonly float PLOT_HOVER_FADE_FRACTION = 0.33f;

        public static readonly Color COLOR_GRAY_READING_FUTURE = GetColor(244, 244, 244);
        public static readonly Color COLOR_GRAY_READING_PROFILE = GetColor(238, 238, 238);
        public static readonly Color COLOR_GRAY_BOOK_WORD = GetColor(70, 76, 74);

        /// <summary>
        /// Static readonly fields initialise top to bottom, so an alias like this must stay below
        /// the field it copies. Moved above it, this field would get the default, fully transparent
        /// black.
        /// </summary>
        public static readonly Color COLOR_BACKGROUND_HELP = COLOR_GRAY_READING_PROFILE;

        public static readonly Color COLOR_GOLDEN = GetColor(175, 162, 117);
        /// <summary>
        /// Leading zeros such as 000 or 067 are ordinary decimal literals in C#, not octal.
        /// </summary>
        public static readonly Color COLOR_BLUE_HIGHLIGHT = GetColor(000, 155, 255);
        public static readonly Color COLOR_CIRCLENUMBER = GetColor(067, 085, 085);
        public static readonly Color COLOR_GRAY_TEXT = GetColor(169, 204, 206);
        public static readonly Color COLOR_GRAY_BGLOADING = GetColor(80, 80, 80, 255);
        public static readonly Color COLOR_GRAY_SYLLABLE = GetColor(153, 191, 191);
        public static readonly Color COLOR_LETTER_CONSONANT = GetColor(27, 117, 187);
        public static readonly Color COLOR_LETTER_VOWEL = GetColor(190, 30, 45);

        public static readonly Color COLOR_GRAY_DIALOG_DEFAULT = COLOR_GRAY_SYLLABLE;
        public static readonly Color COLOR_GRAY_DIALOG_HOVER = COLOR_GRAY_TEXT;

        public static readonly Color COLOR_GRAY_CALIBRATION_QUALITY = COLOR_GRAY_SYLLABLE;

        public static readonly Color COLOR_GRAY_PLOT_ARROW = COLOR_GRAY_BGLOADING;

        public static readonly Color COLOR_MENU_ITEM_DEFAULT = COLOR_GRAY_SYLLABLE;
        public static readonly Color COLOR_MENU_ITEM_HOVER = COLOR_GRAY_TEXT;

        // Plot Data
        public static readonly Color COLOR_PLOT_TITLE = GetColor(071, 089, 089);
        public static readonly Color COLOR_PLOT_TIMESTAMP = COLOR_GRAY_SYLLABLE;
        public static readonly Color COLOR_PLOT_SEEN_WPM = GetColor(175, 148, 091);

        public static readonly Color COLOR_PLOT_PRESENTED_WPM = GetColor(135, 163, 165);

        public static readonly Color COLOR_PROFILE_NUMBER = GetColor(122, 153, 153);

        // Color of focused word on replay.
        public static readonly Color COLOR_RED_REPLAY_FOCUS = Color.red;
        public static readonly Color COLOR_GRAY_REPLAY_SECONDARY = Color.grey;

        public static readonly Color COLOR_REPORT_HIDDEN = GetColor(204, 204, 204);
        public static readonly Color COLOR_REPORT_UNHIDDEN = COLOR_PROFILE_NUMBER;

        public static readonly Color COLOR_UI_HELP = GetColor(255, 100, 000);

        // Surveys
        public static readonly Color TINT_SURVEY_DISABLED = GetColor(82, 102, 101);
        public static readonly Color TINT_SURVEY_ENABLED = GetColor(209, 232, 230);

        // Report Profile
        public static readonly Color COLOR_REPORT_TEXT_ENABLED = COLOR_PLOT_TITLE;
        /// <summary>
        /// This is derived from COLOR_GRAY_TEXT at initialisation, so it must stay below that
        /// field.
        /// </summary>
        public static readonly Color COLOR_REPORT_TEXT_DISABLED = COLOR_GRAY_TEXT.WithAlpha(0.5f);

        // Tags
        public static readonly string STAR_ON_CODE = "<sprite=\"stars\" index=0>";
        /// <summary>
        /// In a TextMeshPro sprite tag, the quoted name selects a sprite asset and index picks the
        /// sprite within it.
        /// </summary>
        public static readonly string STAR_OFF_CODE = "<sprite=\"stars\" index=1>";
        public static readonly string CHECK_ON_CODE = "<sprite=\"btn_lastpage_check_default\" index=0>";

        // Timestamps
        public static readonly string TIMESTAMP_FORMAT_LOCALTIME = "f";
        public static readonly string TIMESTAMP_FORMAT_MONTHDAY = "m";
        /// <summary>
        /// This is a composite format that applies two specifiers to the same argument {0}, so it
        /// must go through string.Format rather than ToString.
        /// </summary>
        public static readonly string TIMESTAMP_FORMAT_MONTHDAYYEAR = "{0:m} {0:yy}";

        /// <summary>
        /// The period after dd is copied literally into the output.
        /// </summary>
        public static readonly string TIMESTAMP_FORMAT_MONTHDAY_SHORT = "dd. MMM";
        public static readonly string TIMESTAMP_FORMAT_MONTHDAYYEAR_SHORT = "dd. MMM yy";

        /// <summary>
        /// HH is 24-hour time, and fff adds milliseconds.
        /// </summary>
        public static readonly string TIMESTAMP_FORMAT_MILLIS = "HH:mm:ss fff";

        // Session Row
        public static readonly string SESSION_TITLE_FORMAT = "<color={2}>{0}</color>\n<color={3}>{1}</color>";

        // Misreading
        public static readonly string MISREAD_COUNT_FORMAT = "<color={2}>{0}</color> ({1})";

        // Session Now
        public static readonly string SESSIONS_NOW_FORMAT = "{0} <sprite=\"arrow_dark_right\" index=0>";

        // Problems
        public static readonly string ATTENTION_NOTE_FORMAT = "<color={2}><b>{0}</b>:</color> {1}{3}";
    }
}
