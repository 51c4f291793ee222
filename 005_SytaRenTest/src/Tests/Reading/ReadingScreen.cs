/*
 * Builds a book screen for the reading tests on a fresh TestProgram. The container gets the page
 * parts, a page loader over a fixed text, and substitutes for loading, session recording, audio
 * clips and word highlighting. GuiBook and its help overlay are then created, and their private
 * prefab fields are filled by name. The end-of-book cause and a termination flag are recorded from
 * the event manager before the book is initialized with the given settings and start page. The
 * program is disposed with the screen.
 */
using System;
using System.Linq;
using NSubstitute;
using SytaRen.Audio;
using SytaRen.Help;
using SytaRen.Loading;
using SytaRen.Screen;
using SytaRen.Services;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Enum;
using SytaRen.TransferModel.Planning;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Test.Tests.Reading
{
    /// <summary>
    /// A book screen made through the container with the parts of its prefab that paging and the
    /// help selector touch, reading a laid-out book whose pages hold words 0-2 (page 1), nothing
    /// (page 2), words 3-80 (page 3) and words 81-152 (page 4, the last); page 0 is the cover.
    /// </summary>
    internal sealed class ReadingScreen : IDisposable
    {
        /// <summary>
        /// One three-word sentence, two page markers, then 25 copies of a six-word sentence: 3 + 25
        /// × 6 = 153 words, indexed 0 to 152.
        /// </summary>
        private static readonly string Text = "Ræven løb hjem. [page] [page] " + string.Join(" ", Enumerable.Repeat("Den var meget sulten i dag.", 25));

        /// <summary>
        /// Owns the container every part below is bound into; Dispose disposes it.
        /// </summary>
        public TestProgram Program { get; } = new TestProgram();
        public GuiBook Book { get; }
        public GuiBookHelp HelpOverlay { get; }
        /// <summary>
        /// Stays null until OnSessionEndOfBook fires, then holds the cause it carried.
        /// </summary>
        public SessionTermination? Ended { get; private set; }
        public bool Terminated { get; private set; }

        /// <summary>Active unless told otherwise, so the screen's Awake subscribes it to its events.</summary>
        public ReadingScreen(ReadingSettings settings, int startPage, bool active = true)
        {
            var container = Program.Container;
            // The page parts are bound before the loader is built from them and the text.
            ReadingParts.BindPageParts(Program);
            var loader = ReadingParts.Loader(Program, Text);
            container.Unbind<GuiHeadbox>();
            container.BindSubstitute<ILoading>();
            container.BindSubstitute<ISessionRecorder>();
            container.BindSubstitute<IAudioClipLibrary>();
            container.BindSubstitute<IBookWordHighlighter>();
            // Every factory call returns the same loader whatever its arguments, so each page the
            // book asks for is cut from Text.
            container.BindSubstitute<PageLoader.Factory>(f => f.Create(null).ReturnsForAnyArgs(loader));

            Book = ReadingParts.Component<GuiBook>(container);
            // The book's own RectTransform serves as the page container.
            ReadingParts.Set(Book, "pageContainer", Book.GetComponent<RectTransform>());
            ReadingParts.Set(Book, "alarm", ReadingParts.Component<GuiBookAlarm>(container));
            ReadingParts.Set(Book, "pageNumber", ReadingParts.Component<TextMeshProUGUI>(container));
            ReadingParts.Set(Book, "watermark", ReadingParts.Component<TextMeshProUGUI>(container));
            // Both page buttons are built alike: a Button plus flap and icon images, stored in the
            // book field named by the loop string.
            foreach (var button in new[] { "buttonPrevPage", "buttonNextPage" })
            {
                var pageButton = ReadingParts.Component<GuiPageButton>(container);
                pageButton.gameObject.AddComponent<Button>();
                ReadingParts.Set(pageButton, "flap", ReadingParts.Component<Image>(container));
                ReadingParts.Set(pageButton, "icon", ReadingParts.Component<Image>(container));
                ReadingParts.Set(Book, button, pageButton);
            }
            HelpOverlay = ReadingParts.Component<GuiBookHelp>(container);
            ReadingParts.Set(HelpOverlay, "helpSelector", ReadingParts.Component<HorizontalLayoutGroup>(container));
            ReadingParts.Set(HelpOverlay, "invisibleHelpIcons", ReadingParts.Component<HorizontalLayoutGroup>(container));
            ReadingParts.Set(Book, "helpOverlay", HelpOverlay);

            var events = Program.Resolve<EventManager>();
            // Subscribed before Initialize, so an end raised while the book starts is still
            // recorded.
            events.SubscribeTo<SessionTermination>(EventManager.Event.OnSessionEndOfBook, (m, cause) => Ended = cause);
            events.SubscribeTo(EventManager.Event.OnSessionTerminated, () => Terminated = true);
            // This writes into the caller's settings object, not a copy.
            settings.Font = "Quicksand";
            Book.Initialize(new GuiBook.BookStartArgs { BookInfo = new BookInfo { Id = 1 }, ReadingSettings = settings, StartPage = startPage });
            // Activation comes after Initialize, so the start arguments are in place before the
            // object is active.
            Book.gameObject.SetActive(active);
        }

        public void Dispose() => Program.Dispose();
    }
}
