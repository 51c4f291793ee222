/*
 * Checks that MarkdownText turns Markdown headings, list items, bold and italic spans into
 * TextMeshPro rich text. Every case goes through Converted, which builds an inactive text object,
 * gives the component its Markdown, activates the object and runs one frame before reading the TMP
 * text back.
 */
using TMPro;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.App
{
    public class MarkdownTests
    {
        /// <summary>
        /// MarkdownText converts its text when it starts, on the TMP text its prefab
        /// (Instantiate/Table/TableTextMedium, not shipped) gives it.
        /// </summary>
        private static string Converted(string markdown)
        {
            using var program = new TestProgram();
            var go = new GameObject("Text", typeof(TextMeshProUGUI));
            // The object stays inactive while the component is added and given its text, so the
            // conversion can only run after activation and the frame that follows.
            go.SetActive(false);
            program.Container.InstantiateComponent<MarkdownText>(go).SetText(markdown);
            go.SetActive(true);
            program.Frames(1);
            return go.GetComponent<TMP_Text>().text;
        }

        [Fact]
        public void MarkdownBecomesRichText()
        {
            // The leading and trailing newlines are gone from the expected output, and the
            // numbered item keeps its own "12." where the bulleted item gets a bullet.
            string text = Converted("\n# Title\n## Part\n### Detail\n* one **bold** item\n12. _slanted_ step two\nplain\n");

            Assert.Equal(
                "<style=\"H1\">Title</style>\n" +
                "<style=\"H2\">Part</style>\n" +
                "<style=\"H3\">Detail</style>\n" +
                "•<indent=1em>one <b>bold</b> item</indent>\n" +
                "12.<indent=1em><i>slanted</i> step two</indent>\n" +
                "plain", text);
        }

        [Theory]
        [InlineData("#NoSpace", "#NoSpace")]
        [InlineData("**a** and **b**", "<b>a</b> and <b>b</b>")]
        [InlineData("snake_case_name", "snake<i>case</i>name")]
        [InlineData("1.5 is no list", "1.5 is no list")]
        public void OnlyTheMarkedFormsAreConverted(string markdown, string richText)
        {
            // A "#" with no following space and the "1.5" are left as text, but underscores inside
            // a word still pair up into italics, as the snake_case row expects.
            Assert.Equal(richText, Converted(markdown));
        }
    }
}
