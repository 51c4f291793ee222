/*
 * Tests the reading helps from several angles. One part is what ReadingHelpFactory creates and
 * caches, and that sign language depends on audio. Others are which help a word click in GuiBook
 * opens, and how the morpheme help handles a server answer or an error. The rest covers how
 * WordHighlightEngine stores highlight sets and matches word sequences, on a laid-out page and
 * after a teacher login loads sets from the server. Server calls go to NSubstitute fakes, which
 * either invoke the response or error callback or are checked for received calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using NSubstitute;
using SytaRen.DI.Factories;
using SytaRen.Help;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.Services;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.EventValues;
using SytaRen.TransferModel.Highlighting;
using SytaRen.TransferModel.Meta;
using SytaRen.TransferModel.Planning;
using SytaRen.Web;
using UnityEngine;
using Xunit;
using HelpType = SytaRen.TransferModel.Planning.ReadingHelpType;

namespace SytaRen.Test.Tests.Reading
{
    public class ReadingHelpTests
    {
        /// <summary>
        /// Builds one set. Each sequence's key joins its words with underscores, so "is kage" gets
        /// key "is_kage" and words ["is", "kage"].
        /// </summary>
        private static List<HighLightingSet> Sets(string name, params string[] sequences) => new List<HighLightingSet>
        {
            new HighLightingSet
            {
                SetName = name,
                Sequences = sequences.Select(s => new HighlightSequence { key = s.Replace(' ', '_'), words = s.Split(' ').ToList() }).ToList(),
            }
        };

        /// <summary>
        /// A word click opens the lowest allowed help (the book gets its allowed helps from the
        /// factory, which has none for the non-help types), or sign language on a highlighted word.
        /// </summary>
        [Theory]
        [InlineData(new[] { HelpType.None, HelpType.Morphemes, HelpType.PageTurn, HelpType.Audio }, false, HelpType.Audio)]
        [InlineData(new[] { HelpType.Morphemes }, false, HelpType.Morphemes)]
        [InlineData(new[] { HelpType.Audio }, true, HelpType.SignLanguage)]
        [InlineData(new[] { HelpType.PageTurn }, false, HelpType.None)]
        public void WordClickOpensTheLowestAllowedHelp(ReadingHelpType[] allowedTypes, bool highlighted, ReadingHelpType expected)
        {
            using var reading = new ReadingScreen(new ReadingSettings(), 1, false);
            var factory = reading.Program.Resolve<ReadingHelpFactory>();
            // The Where drops the nulls the factory returns for None and PageTurn.
            reading.HelpOverlay.SetAllowedReadingHelp(allowedTypes.Select(factory.Create).Where(h => h != null), true);
            reading.Book.SetPage(1);
            // A non-null HighLight is what marks word 1 as highlighted.
            reading.Book.GetWord(1).HighLight = highlighted ? new GameObject("Highlight", typeof(RectTransform)).GetComponent<RectTransform>() : null;
            HelpSelectedEventValue selected = null;
            reading.Program.Resolve<EventManager>().SubscribeTo<HelpSelectedEventValue>(EventManager.Event.OnSelectHelp, (m, v) => selected = v);

            // ShowHelpSelector is private, so it is invoked by reflection for word 1.
            typeof(GuiBook).GetMethod("ShowHelpSelector", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(int) }, null)
                .Invoke(reading.Book, new object[] { 1 });

            // If no OnSelectHelp event was raised, the result counts as None.
            Assert.Equal(expected, selected?.HelpMode ?? HelpType.None);
            // A chosen help carries the clicked word's index; when none is chosen there is no
            // event at all.
            Assert.Equal(expected == HelpType.None ? (int?)null : 1, selected?.WordIndex);
        }

        [Fact]
        public void FactoryMakesEachHelpOnceAndSignLanguageNeedsReadAloud()
        {
            using var program = new TestProgram();
            // The helps' highlighter is a substitute, so creating them touches no screen.
            program.Container.BindSubstitute<IBookWordHighlighter>();
            var factory = program.Resolve<ReadingHelpFactory>();

            Assert.Equal(new[] { HelpType.Enhance, HelpType.Syllables, HelpType.Audio, HelpType.Morphemes, HelpType.SignLanguage }, factory.CreateAll().Select(h => h.GetHelpType()));
            // A second request returns the same cached instance.
            Assert.Same(factory.Create(HelpType.Audio), factory.Create(HelpType.Audio));
            var signLanguage = factory.Create(HelpType.SignLanguage);
            Assert.True(signLanguage.DependencySatisfied(new[] { HelpType.Audio }));
            Assert.Empty(signLanguage.ToBeSatisfied(new[] { HelpType.Audio }));
            Assert.False(signLanguage.DependencySatisfied(new[] { HelpType.Enhance }));
            // ToBeSatisfied lists the missing dependency, audio.
            Assert.Equal(new[] { HelpType.Audio }, signLanguage.ToBeSatisfied(new[] { HelpType.Enhance }));
            // Audio has nothing to wait for.
            Assert.Empty(factory.Create(HelpType.Audio).ToBeSatisfied(new ReadingHelpType[0]));
        }

        [Theory]
        [InlineData(true, "is|kage")]
        [InlineData(false, "iskage")]
        public void MorphemesAreJoinedWithBarsAndAnErrorGivesTheWordBack(bool found, string expected)
        {
            using var program = new TestProgram();
            program.Container.BindSubstitute<IBookWordHighlighter>();
            var server = program.Resolve<IServerAPI>();
            if (found)
            {
                // The substitute calls the success callback at once with the two morphemes.
                server.GetWordMorphemes("iskage", "da", Arg.InvokeDelegate<ResponseDelegate<List<string>>>(new List<string> { "is", "kage" }, HttpStatusCode.OK), Arg.Any<ErrorDelegate>());
            }
            else
            {
                // Here the error callback fires with NotFound, and the success callback is never
                // called.
                server.GetWordMorphemes("iskage", "da", Arg.Any<ResponseDelegate<List<string>>>(), Arg.InvokeDelegate<ErrorDelegate>(new RequestError(), HttpStatusCode.NotFound));
            }
            string shown = null;

            program.Resolve<ReadingHelpFactory>().Create(HelpType.Morphemes).TransformWord("iskage", "da", w => shown = w);

            Assert.Equal(expected, shown);
            // The warning is logged once on error and never on success.
            program.Resolve<IErrorLogger>().Received(found ? 0 : 1).LogError("NoMorphemesForWord", Arg.Any<string>(), LogType.Warning, false, true);
        }

        [Fact]
        public void SignLanguageMarksTheWordsOfAKnownSequenceOnTheLaidOutPage()
        {
            using var program = new TestProgram();
            ReadingParts.BindPageParts(program);
            program.Container.BindSubstitute<IBookWordHighlighter>();
            // The set takes its name from the help class that reads it.
            program.Resolve<IWordHighlightEngine>().UpdateHighlights(Sets("SignLanguageHelp", "løb hjem"));
            // "LØB hjem" matches whatever the case, while the later "løb" has no "hjem" after it
            // and is not marked.
            var loader = ReadingParts.Loader(program, "Ræven LØB hjem. Den løb.");
            ReadingParts.Set(loader, "wordHighlighters", new List<IWordHighlighter> { (IWordHighlighter)program.Resolve<ReadingHelpFactory>().Create(HelpType.SignLanguage) });

            var words = loader.GetPage(1).GetWords().ToList();

            var video = "https://cdhsign.dk/video/løb_hjem.mp4";
            // The meta is a video URL built from the sequence key "løb_hjem".
            Assert.Equal(new[] { null, video, video, null, null }, words.Select(w => w.GetMeta(typeof(SignLanguageHelp))));
            // One background colour is set for each of the two marked words.
            program.Resolve<IBookWordHighlighter>().Received(2).SetBackgroundColor(Arg.Any<Word>(), Arg.Any<Color>(), Arg.Any<JsonRect>());
        }

        [Fact]
        public void TeacherLoginLoadsTheHighlightSetsFromTheServer()
        {
            using var program = new TestProgram();
            // The substitutes and unbinds stand in for the screen parts resolving
            // NavigationController would otherwise pull in.
            program.AddLoadingOverlay();
            program.Container.BindSubstitute<IScreenController>();
            program.Container.BindSubstitute<IToast>();
            program.Container.Unbind<GuiHeadbox>();
            program.Container.Unbind<GuiMenu>();
            program.Container.BindSubstitute<ISessionRecorder>();
            // The server fake answers GetHighlighting at once with one sign-language set.
            program.Resolve<IServerAPI>().GetHighlighting(Arg.InvokeDelegate<ResponseDelegate<List<HighLightingSet>>>(Sets("SignLanguageHelp", "is"), HttpStatusCode.OK));
            var engine = program.Resolve<IWordHighlightEngine>();
            program.Resolve<NavigationController>();
            // One frame runs before login.
            program.Frames(1);

            program.Resolve<EventManager>().TriggerEvent(EventManager.Event.OnTeacherLoggedIn);

            // The sets load over frames, so the test waits up to 100 frames for the lookup to
            // appear.
            Assert.True(program.RunUntil(() => engine.GetHighlightLookup<SignLanguageHelp>() != null, 100));
            var words = new List<WordMeasure> { new WordMeasure { Word = "Is" } };
            // "Is" matches the key "is" regardless of case.
            Assert.Equal((true, "is"), engine.GetHighlightLookup<SignLanguageHelp>().ShouldHighlight(words, 0));
        }

        [Fact]
        public void NewHighlightSetsReplaceTheOldAndAreFoundByTheHelpsClassName()
        {
            var engine = new WordHighlightEngine();
            engine.UpdateHighlights(Sets("SignLanguageHelp", "is"));
            // The second update replaces the first set instead of adding to it.
            engine.UpdateHighlights(Sets("MorphemeHelp", "is"));

            Assert.Null(engine.GetHighlightLookup<SignLanguageHelp>());
            Assert.NotNull(engine.GetHighlightLookup<MorphemeHelp>());
        }

        /// <summary>
        /// A word is marked when a whole sequence holding it stands around it, the longest such
        /// sequence winning, whatever the case.
        /// </summary>
        [Theory]
        [InlineData("en is kage", 1, "en_is_kage")]
        [InlineData("en is kage", 2, "en_is_kage")]
        [InlineData("et is kage", 1, "is_kage")]
        [InlineData("et IS", 1, "is")]
        [InlineData("kage og", 0, null)]
        [InlineData("et bord", 1, null)]
        public void SequencesMarkWholeRunsLongestFirst(string text, int index, string expectedKey)
        {
            // All three sequences share "is", which lets the longest-match rule be tested.
            var engine = new WordHighlightEngine();
            engine.UpdateHighlights(Sets("SignLanguageHelp", "is", "is kage", "en is kage"));
            var words = text.Split(' ').Select(w => new WordMeasure { Word = w }).ToList();

            // The result pairs whether the word is marked with the key of the sequence that
            // matched. For example, "et is kage" at index 1 cannot match "en is kage", so
            // "is_kage" wins over "is".
            Assert.Equal((expectedKey != null, expectedKey), engine.GetHighlightLookup<SignLanguageHelp>().ShouldHighlight(words, index));
        }
    }
}
