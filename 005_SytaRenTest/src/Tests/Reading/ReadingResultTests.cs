/*
 * Drives GuiBookResult through its asynchronous loading, the way a pushed screen is loaded, and
 * reads the labels, charts and stars it fills. The test wires the serialized fields by reflection
 * with parts made through the container. It passes a 45.5 s session together with the stored stats
 * that the result screen fetches while loading. It checks that the eye-tracking flag picks seen or
 * presented word counts, and how the longest-word lists are ranked.
 */
using System.Collections.Generic;
using System.Linq;
using SytaRen.Loading;
using SytaRen.Screen;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Session;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SytaRen.Test.Tests.Reading
{
    public class ReadingResultTests
    {
        /// <summary>
        /// Every part is made inactive through the container, like the other reading parts.
        /// </summary>
        private static T Part<T>(TestProgram program) where T : Component => ReadingParts.Component<T>(program.Container);

        /// <summary>
        /// Gives the chart the two labels and two images it writes to.
        /// </summary>
        private static RadialBarChart Chart(TestProgram program)
        {
            var chart = Part<RadialBarChart>(program);
            ReadingParts.Set(chart, "secondsLabel", Part<TextMeshProUGUI>(program));
            ReadingParts.Set(chart, "minutesLabel", Part<TextMeshProUGUI>(program));
            ReadingParts.Set(chart, "progressOuter", Part<Image>(program));
            ReadingParts.Set(chart, "progressInner", Part<Image>(program));
            return chart;
        }

        /// <summary>
        /// The result of a 45.5 s session showing the words "is", "kage" and "Three", against the
        /// pupil's stored stats (60 s, 2 seen and 4 presented words, longest "One", "Two", "Three").
        /// </summary>
        [Theory]
        [InlineData(true, "1", "2")]
        [InlineData(false, "3", "4")]
        public void ResultCountsThisSessionAgainstTheStoredTotals(bool eyeTracked, string wordsNow, string wordsTotal)
        {
            using var program = new TestProgram();
            program.AddLoadingOverlay();
            program.Container.BindSubstitute<IToast>();
            var screen = Part<GuiBookResult>(program);
            var header = Part<GuiTeacherHeader>(program);
            // The header has run its own Start, as it has on a shown screen.
            ReadingParts.Set(header, "isStarted", true);
            ReadingParts.Set(header, "btnBack", Part<Button>(program));
            var parts = new Dictionary<string, object>
            {
                { "bookTitle", Part<TextMeshProUGUI>(program) }, { "header", header },
                { "stars", Enumerable.Range(0, 3).Select(i => Part<Image>(program)).ToArray() },
                { "wordsValue", Part<TextMeshProUGUI>(program) }, { "wordsTotalValue", Part<TextMeshProUGUI>(program) },
                { "currentTimeProgress", Chart(program) }, { "totalTimeProgress", Chart(program) },
                { "longestWords", Enumerable.Range(0, 3).Select(i => (TMP_Text)Part<TextMeshProUGUI>(program)).ToArray() },
                { "totalLongestWords", Enumerable.Range(0, 3).Select(i => (TMP_Text)Part<TextMeshProUGUI>(program)).ToArray() },
            };
            // Each entry is written into the screen's private field of the same name.
            foreach (var part in parts)
            {
                ReadingParts.Set(screen, part.Key, part.Value);
            }
            // The three words sit on page 1 with small, identical rectangles; only their text
            // matters here.
            var words = new[] { "is", "kage", "Three" }.Select((w, i) => new WordMeasure(w, w, i, i, 50, false, false, new JsonRect(0, 0, 10, 10))).ToList();
            // The book comes from TestData, and its title is the "Sherlock Holmes" checked below.
            var data = new SessionData
            {
                Info = new SessionInfo
                {
                    Id = 5, UserId = 1, InstitutionId = 1, LengthSeconds = 45.5f, IsEyeTracked = eyeTracked,
                    SeenWordsCount = 1, PresentedWordsCount = 3, Book = TestData.Get<BookInfo>(),
                },
                BookLayout = new BookLayout { data = new Dictionary<int, PageLayout> { { 1, new PageLayout { Words = words } } } },
                Events = new List<SessionData.SessionEvent> { new SessionData.SessionEvent(SessionData.SessionEventType.PageChange, 1, 0f) },
            };

            // As the screen controller pushes an asynchronously initialized screen.
            screen.Initialize(data);
            // The screen adds its jobs to this task, and ProcessResult runs once they complete.
            var task = program.Resolve<LoadingTask.Factory>().Create("AsyncInit.screen.bookresult");
            screen.AddAsyncJobs(task, out _);
            task.SetOnComplete((carry, ok) => screen.ProcessResult(carry));
            // Triggering StartLoading starts the loading overlay, which runs the task.
            program.Resolve<EventManager>().TriggerEvent(EventManager.Event.StartLoading, null, task);
            // 700 frames gives the jobs time to finish.
            program.Frames(700);

            string Text(string part) => ((TMP_Text)parts[part]).text;
            // With eye tracking the count now is SeenWordsCount (1), otherwise PresentedWordsCount
            // (3); the totals show the stored 2 or 4 as they are.
            Assert.Equal(("Sherlock Holmes", wordsNow, wordsTotal), (Text("bookTitle"), Text("wordsValue"), Text("wordsTotalValue")));
            // 45 whole seconds now, and the stored 60 s with this session make the total.
            var now = (RadialBarChart)parts["currentTimeProgress"];
            var total = (RadialBarChart)parts["totalTimeProgress"];
            Assert.Equal((45f, 60f), (now.TotalSeconds, total.TotalSeconds));
            // This session's words are ranked by length: "Three" (5), "kage" (4), "is" (2).
            Assert.Equal(new[] { "Three", "kage", "is" }, ((TMP_Text[])parts["longestWords"]).Select(l => l.text));
            // The session's "Three" and "kage" outrank the stored words; "One" and "Two" tie at
            // three letters, and "One" takes the last place.
            Assert.Equal(new[] { "Three", "kage", "One" }, ((TMP_Text[])parts["totalLongestWords"]).Select(l => l.text));
            // At the end, each star is back at normal scale.
            Assert.All((Image[])parts["stars"], s => Assert.Equal(Vector3.one, s.rectTransform.localScale));
        }
    }
}
