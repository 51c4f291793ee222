/*
 * Tests the book selection screen. Offer builds the screen through a test container whose
 * substitute BookItemFactory records which books got Play and Resume buttons. It then clicks each
 * shown button, catches the screen transition that the click raises, and runs that transition
 * against a substitute screen controller to read the GuiBook start arguments. The tests feed in
 * bundles with different planned readings, user defaults and book progress, and check which
 * buttons appear and which start page and settings each one leads to. The last test calls
 * GetReadingSettings directly on a bundle that has neither plan nor default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NSubstitute;
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using SytaRen.Screen;
using SytaRen.Screen.Controller;
using SytaRen.Screen.Transition;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.User;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static SytaRen.TransferModel.Planning.ReadingSettings;

namespace SytaRen.Test.Tests.Reading
{
    public class BookSelectionTests
    {
        private static readonly BookInfo Book = new BookInfo { Id = 1, Metadata = new ZipBookMeta { Title = "Ræven" } };

        /// <summary>
        /// Offers the bundle's books on a selection screen made through the container; returns,
        /// per offered book, the Play and Resume buttons the screen asked for and the start
        /// arguments each shown button leads to.
        /// </summary>
        private static List<(BookInfo book, bool play, bool resume, GuiBook.BookStartArgs onPlay, GuiBook.BookStartArgs onResume)> Offer(NextReadingBundle bundle)
        {
            using var program = new TestProgram();
            var items = new List<(BookInfo book, bool play, bool resume, BookItem item)>();
            // ReturnsForAnyArgs makes the null, false, false in Create only a placeholder. Each
            // real call records its book and button flags next to the item it returns, so the
            // item's click events can be invoked later.
            program.Container.BindSubstitute<BookItemFactory>(f => f.Create(null, false, false).ReturnsForAnyArgs(c =>
            {
                var item = ReadingParts.Component<BookItem>(program.Container);
                items.Add((c.ArgAt<BookInfo>(0), c.ArgAt<bool>(1), c.ArgAt<bool>(2), item));
                return item;
            }));
            var screen = ReadingParts.Component<GuiBookSelection>(program.Container);
            var table = ReadingParts.Component<HorizontalLayoutGroup>(program.Container, screen.transform);
            table.gameObject.AddComponent<Paginator>();
            // The table gets a Paginator and is put into the private field tableStories by
            // reflection before Initialize runs.
            ReadingParts.Set(screen, "tableStories", table);

            ScreenTransition transition = null;
            // Only the most recently raised transition is kept. Each click overwrites it just
            // before Click reads it.
            program.Resolve<EventManager>().SubscribeTo<ScreenTransition>(EventManager.Event.InvokeTransition, (m, t) => transition = t);
            screen.Initialize(bundle);

            GuiBook.BookStartArgs Click(bool shown, Action click)
            {
                // A button the screen did not ask for gives null start arguments, which the tests
                // turn into -1 when they compare start pages.
                if (!shown) return null;
                click();
                Assert.Equal(typeof(GuiBook), transition.DestinationScreen);
                // The transition initializes the pushed book screen with its start arguments.
                var go = new GameObject("GuiBook");
                // The GameObject is inactive, so the GuiBook's Awake does not run when the
                // component is added.
                go.SetActive(false);
                var book = go.AddComponent<GuiBook>();
                var controller = Substitute.For<IScreenController>();
                // Arg.Do runs the initializer that the transition hands to PushScreen on the
                // test's own GuiBook, so its start arguments can be read after Invoke.
                controller.PushScreen(true, true, Arg.Do<Action<GuiBook>>(initialize => initialize(book)));
                transition.Invoke(controller);
                return book.GetStartArgs();
            }
            // For each item, Play is clicked before Resume, and items are handled in the order the
            // factory created them.
            return items.Select(i => (i.book, i.play, i.resume,
                Click(i.play, i.item.onPlayClicked.Invoke), Click(i.resume, i.item.onContinueClicked.Invoke))).ToList();
        }

        [Fact]
        public void PlayStartsThePlannedReadingAtItsStartPage()
        {
            var planned = new PlannedReading { Id = 7, Settings = new ReadingSettings { StartRule = FromRule.Page, StartValue = 4 } };
            var deleted = new BookInfo { Id = 2, IsDeleted = true, Metadata = new ZipBookMeta { Title = "Slettet" } };
            var bundle = new NextReadingBundle
            {
                BookOptions = new List<BookInfo> { Book, deleted },
                PlannedReading = planned,
                UserSettings = TestData.Get<UserSettings>(),
                BookProgress = new Dictionary<long, int> { { 1, 9 } },
            };

            // Single only passes if the deleted book is left out. The progress of 9 still gives no
            // Resume, because the start rule is Page.
            var offered = Offer(bundle).Single();

            Assert.Equal((Book, true, false), (offered.book, offered.play, offered.resume));
            Assert.Equal(4, offered.onPlay.StartPage);
            Assert.Same(Book, offered.onPlay.BookInfo);
            // Same checks reference identity: the planned settings object itself is handed on, not
            // a copy.
            Assert.Same(planned.Settings, offered.onPlay.ReadingSettings);
            Assert.Equal(7, offered.onPlay.PlannedReadingId);
            Assert.Equal(GuiBook.DisplayMode.Read, offered.onPlay.DisplayMode);
        }

        /// <summary>
        /// The start rule comes from the planned reading, else the user's default, else from page
        /// one; Resume shows for Continue, and for page one when the book has progress.
        /// </summary>
        [Theory]
        [InlineData(FromRule.Continue, null, 0, 9, false, true, -1, 9)]
        [InlineData(FromRule.Free, null, 0, 9, true, false, 0, -1)]
        [InlineData(null, FromRule.Page, 3, 9, true, false, 3, -1)]
        [InlineData(null, FromRule.Continue, 0, 9, false, true, -1, 9)]
        [InlineData(null, null, 0, 5, true, true, 0, 5)]
        [InlineData(null, null, 0, null, true, false, 0, -1)]
        public void StartRuleDecidesTheButtonsAndTheStartPage(FromRule? plannedRule, FromRule? defaultRule, int startValue, int? progress,
            bool play, bool resume, int playPage, int resumePage)
        {
            var bundle = new NextReadingBundle
            {
                BookOptions = new List<BookInfo> { Book },
                BookProgress = progress.HasValue ? new Dictionary<long, int> { { 1, progress.Value } } : new Dictionary<long, int>(),
            };
            // When there is no planned reading, the user's default applies; when the default is
            // missing too, the screen falls back to page one.
            if (plannedRule.HasValue)
            {
                bundle.PlannedReading = new PlannedReading { Settings = new ReadingSettings { StartRule = plannedRule.Value, StartValue = startValue } };
            }
            if (defaultRule.HasValue)
            {
                bundle.UserSettings = new UserSettings { DefaultReading = new ReadingSettings { StartRule = defaultRule.Value, StartValue = startValue } };
            }

            var offered = Offer(bundle).Single();

            // For example, the row with no plan, no default and progress 5 expects Play at page 0
            // and Resume at page 5.
            Assert.Equal((play, resume), (offered.play, offered.resume));
            Assert.Equal(playPage, offered.onPlay?.StartPage ?? -1);
            Assert.Equal(resumePage, offered.onResume?.StartPage ?? -1);
            var chosen = bundle.PlannedReading?.Settings ?? bundle.UserSettings?.DefaultReading;
            var given = (offered.onPlay ?? offered.onResume).ReadingSettings;
            // With neither plan nor default, the settings handed on have the Free start rule.
            if (chosen != null) Assert.Same(chosen, given);
            else Assert.Equal(FromRule.Free, given.StartRule);
        }

        [Fact]
        public void UserSettingsWithoutADefaultReadingStartFromPageOne()
        {
            var bundle = new NextReadingBundle
            {
                BookOptions = new List<BookInfo> { Book },
                BookProgress = new Dictionary<long, int>(),
                UserSettings = new UserSettings { DefaultReading = null },
            };

            var offered = Offer(bundle).Single();

            // A UserSettings whose DefaultReading is null falls back the same way as having no
            // UserSettings: Play at page 0, and no Resume because there is no progress.
            Assert.Equal((true, false, 0), (offered.play, offered.resume, offered.onPlay.StartPage));
        }

        [Fact]
        public void ReadingSettingsWithoutPlanOrDefaultAreTheLegacyOnes()
        {
            var bundle = new NextReadingBundle { BookOptions = new List<BookInfo> { Book, new BookInfo { Id = 5 } } };

            var settings = bundle.GetReadingSettings();

            Assert.Equal((FromRule.Free, TerminationRule.None, "Quicksand", 50), (settings.StartRule, settings.EndRule, settings.Font, settings.FontSize));
            // The settings' book options are the ids of every book in the bundle, here 1 and 5.
            Assert.Equal(new long[] { 1, 5 }, settings.BookOptions.OrderBy(i => i));
            // Skip(1) drops the first value Enum.GetValues lists, so every other help type is
            // allowed.
            Assert.Equal(Enum.GetValues(typeof(ReadingHelpType)).Cast<ReadingHelpType>().Skip(1), settings.AllowedHelp.OrderBy(h => h));
        }
    }
}
