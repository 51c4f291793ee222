/*
 * Turns a small subset of Markdown into TextMeshPro rich text, line by line. Headings become H1 to
 * H3 styles, '* ' lines and numbered lines get a 1em indent, and **bold** and _italic_ spans
 * become b and i tags. SetText stores the trimmed text, and Start configures the TMP_Text
 * component and writes the converted result.
 */
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MarkdownText : MonoBehaviour {

    private string text;

    public void SetText(string text) {
        this.text = text.Trim('\n', '\r');
    }

    private void Start() {
        TMP_Text textbox = GetComponent<TMP_Text>();
        textbox.alignment = TextAlignmentOptions.TopLeft;
        textbox.DestroyComponent<LayoutElement>();
        textbox.DestroyComponent<Button>();
        textbox.richText = true;
        textbox.SetTextSafe(ConvertMarkdownToRichText(text));
    }

    private string ConvertMarkdownToRichText(string text) {
        string[] lines = text.Split('\n');
        string[] converted = lines.Select(ConvertMDLine).ToArray();
        return converted.BuildString(separator: "\n");
    }

    private string ConvertMDLine(string line) {
        // The checks are exact prefixes, so '## x' never matches '# ' here; TrimStart then strips
        // all leading '#' characters and spaces.
        if (line.StartsWith("# ")) {
            string value = line.TrimStart('#', ' ');
            line = string.Format("<style=\"H1\">{0}</style>", value);
        } else if (line.StartsWith("## ")) {
            string value = line.TrimStart('#', ' ');
            line = string.Format("<style=\"H2\">{0}</style>", value);
        } else if (line.StartsWith("### ")) {
                string value = line.TrimStart('#', ' ');
                line = string.Format("<style=\"H3\">{0}</style>", value);
        }

        // A converted heading already begins with '<style', so it is never also treated as a
        // bullet.
        if (line.StartsWith("* ")) {
            string value = line.Substring(2);
            line = string.Format("•<indent=1em>{0}</indent>", value);
        }

        if ( Regex.IsMatch(line, "^\\d+\\.\\s") ) {
            // Splits at the first space only, so "12. Buy milk" becomes "12." plus the indented
            // "Buy milk".
            string[] split = line.Split(new char[] { ' ' }, 2);
            line = string.Format("{0}<indent=1em>{1}</indent>", split[0], split[1]);
        }

        Match match = null;
        // Lazy matching takes the shortest span. Replace changes every identical occurrence, and
        // the loop repeats until no ** pair remains.
        while ((match = Regex.Match(line, @"\*\*.+?\*\*")).Success) {
            string value = match.Value.Substring(2, match.Length - 4);
            line = line.Replace(match.Value, string.Format("<b>{0}</b>", value));
        }
        while ((match = Regex.Match(line, @"_.+?_")).Success) {
            string value = match.Value.Substring(1, match.Length - 2);
            line = line.Replace(match.Value, string.Format("<i>{0}</i>", value));
        }
        return line;
    }

}
