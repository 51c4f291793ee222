/*
 * Checks session recording: SessionRecorder recording a whole read book, and Tracking grouping
 * gaze samples into scanpath points and matching them to the words and image of a page layout.
 * Each test owns one TestProgram with the canvas parts added, created with the class and disposed
 * with it. StartTracking starts Tracking on a fresh SessionData with a given layout, Look raises
 * samples as OnGazeData events, and StopTracking then fills session.RawScanpath for the asserts.
 * Sample times count from a start time plus one second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NSubstitute;
using SytaRen.Audio;
using SytaRen.EyeTracking;
using SytaRen.Extensions;
using SytaRen.Screen;
using SytaRen.Services;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Enum;
using SytaRen.TransferModel.EventValues;
using SytaRen.TransferModel.Planning;
using SytaRen.TransferModel.Session;
using SytaRen.Web;
using UnityEngine;
using Xunit;
using static SytaRen.TransferModel.Session.SessionData;

namespace SytaRen.Test.Tests.EyeTracking
{
    public class SessionRecordingTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own program, disposed
        /// in Dispose.
        /// </summary>
        private readonly TestProgram program = new TestProgram();
        private readonly EventManager events;
        private SessionData session;
        private DateTime start;

        public SessionRecordingTests()
        {
            program.AddCanvasParts();
            events = program.Resolve<EventManager>();
        }

        public void Dispose() => program.Dispose();

        /// <summary>
        /// Page 0: the word "Dear" at (100, 100), 40 by 50, four 10-pixel characters; its centre
        /// word for the syllable help at (900, 500), 120 by 80; an image at (600, 100), 300 by 300.
        /// </summary>
        private static BookLayout Layout()
        {
            var page = new PageLayout
            {
                ImageRect = new JsonRect(600, 100, 300, 300),
                Words = { new WordMeasure("Dear", "Dear", 0, 0, 50, false, false, new JsonRect(100, 100, 40, 50), new List<float> { 10, 10, 10, 10 }) },
            };
            // The centre word is keyed by word 0 with the Syllables help, the same pair the help
            // theory selects.
            page.CenterWords.Add(new PageLayout.WordHelpPair(0, ReadingHelpType.Syllables),
                new WordMeasure("Dear", "Dear", 0, 0, 100, false, false, new JsonRect(900, 500, 120, 80)));
            return new BookLayout { BookId = 1, data = new Dictionary<int, PageLayout> { { 0, page } } };
        }

        /// <summary>The book screen as far as the recording reads it: its start arguments and book.</summary>
        private static GuiBook Book(BookLayout layout)
        {
            // The book screen stays inactive; only the two fields the recording reads are set on
            // it.
            var book = TrackerSetup.Inactive<GuiBook>();
            var info = TestData.Get<BookInfo>(1);
            TrackerSetup.SetField(book, "startArgs", new GuiBook.BookStartArgs { BookInfo = info, BookLayout = layout, ReadingSettings = new ReadingSettings() });
            TrackerSetup.SetField(book, "bookInfo", info);
            return book;
        }

        /// <summary>A gaze sample at screen pixels (x, y), ms milliseconds after the first second.</summary>
        private Gaze At(float x, float y, int ms) =>
            new Gaze(new Vector2(x, y), null, null, start.AddMilliseconds(1000 + ms), DateTime.Now, false);

        private void StartTracking(BookLayout layout)
        {
            start = DateTime.Now;
            // GlobalStartTime equals the start used by At, so recorded times are seconds from it.
            session = new SessionData { Info = new SessionInfo { GlobalStartTime = start }, BookLayout = layout };
            program.Resolve<Tracking>().StartTracking(session, TrackerSetup.Inactive<GuiBook>());
        }

        private void Look(params Gaze[] samples)
        {
            foreach (var gaze in samples)
            {
                events.TriggerEvent(EventManager.Event.OnGazeData, null, gaze);
            }
        }

        [Fact]
        public void ReadingABookRecordsItsEventsGazeAndEnding()
        {
            program.AddLoadingOverlay();
            var tracker = TrackerSetup.ConnectedTracker();
            // The tracker id saved with the session is expected to come from this serial number.
            tracker.GetSerialNumber().Returns("TT-1");
            program.StartGazeHandler(tracker);
            program.Resolve<SessionRecorder>().Initialize();
            SessionData saved = null;
            // Captures the session handed to the server when the recording saves it.
            program.Resolve<IServerAPI>().SaveSessionData(Arg.Do<SessionData>(data => saved = data), Arg.Any<ResponseDelegate<SessionData>>());
            start = DateTime.Now;

            // Beginning the book records the PageChange, the audio and headbox events follow, and
            // the frame delivers the gaze before the end of the book, so all of it is in the saved
            // session.
            events.TriggerEvent(EventManager.Event.OnBeginBook, null, Book(Layout()));
            events.TriggerEvent(EventManager.Event.OnAudioPlayed, null, "letters/d");
            events.TriggerEvent(EventManager.Event.OnHeadboxWarning);
            tracker.OnGazeReceived += Raise.Event<Action<Gaze>>(At(115, 120, 0));
            program.Frames(1);
            events.TriggerEvent(EventManager.Event.OnSessionEndOfBook, null, SessionTermination.EndOfBook);

            // Saving can come later than the end event, so frames run until it arrives, up to
            // RunUntil's limit of 100.
            Assert.True(program.RunUntil(() => saved != null, 100));
            Assert.Equal(SessionTermination.EndOfBook, saved.Info.Termination);
            Assert.True(saved.Info.IsCompleted);
            Assert.True(saved.Info.IsEyeTracked);
            Assert.True(saved.Info.IsAudioRecorded);
            Assert.Equal("TT-1", saved.Info.TrackerId);
            Assert.Equal((1L, 1L, 1L), (saved.Info.UserId, saved.Info.InstitutionId, saved.Info.BookId));
            Assert.Equal(new[] { SessionEventType.PageChange, SessionEventType.AudioFilePlayed, SessionEventType.HeadboxWarning },
                saved.Events.Select(e => e.EventType));
            // The sample at (115, 120) lies inside the word's rectangle, 100 to 140 by 100 to 150.
            Assert.Equal(ScanpathPoint.HitType.Word, Assert.Single(saved.RawScanpath).Hit);
            program.Resolve<IAudioCapture>().Received(1).StartRecording();
            program.Resolve<IAudioCapture>().Received(1).StopRecording();
        }

        [Fact]
        public void StoppingGroupsTheSamplesIntoScanpathPoints()
        {
            StartTracking(Layout());
            // The first three samples lie close together within 40 ms and form one cluster; (1500,
            // 900) is far off and forms a second on nothing.
            Look(At(115, 120, 0), At(117, 121, 20), At(113, 119, 40), At(1500, 900, 60));

            Assert.True(program.Resolve<Tracking>().StopTracking());

            var word = session.RawScanpath.First.Value;
            // x 115 is 15 px into the word, inside its second 10 px character, index 1; XRel 0.375
            // is 15/40 and YRel 0.4 is 20/50, from (115, 120), both the first sample and the mean
            // of the three.
            Assert.Equal((ScanpathPoint.HitType.Word, 0, 1, 3), (word.Hit, word.WordIndex, word.CharacterIndex, word.ClusterCount));
            Assert.Equal((0.375f, 0.4f), (word.XRel, word.YRel));
            Assert.Equal((115f, 120f), (word.XRaw, word.YRaw));
            // Start and end are the first and last sample times of the cluster, 1.0 and 1.04 s.
            Assert.Equal(1.0f, word.StartTime, 2);
            Assert.Equal(1.04f, word.EndTime, 2);
            Assert.Equal(ScanpathPoint.HitType.Unknown, session.RawScanpath.Last.Value.Hit);
            Assert.Equal(2, session.RawScanpath.Count);
        }

        /// <summary>
        /// A cluster ends when the next sample lies 2% of the screen width (38.4 px) from its mean,
        /// comes more than 100 ms after its first sample, or falls on another page.
        /// </summary>
        [Theory]
        [InlineData(38f, 50, false, 1)]
        [InlineData(39f, 50, false, 2)]
        [InlineData(0f, 100, false, 1)]
        [InlineData(0f, 101, false, 2)]
        [InlineData(0f, 50, true, 2)]
        public void SamplesSplitIntoClustersByDistanceTimeAndPage(float dx, int ms, bool pageTurn, int clusters)
        {
            StartTracking(null);
            if (pageTurn)
            {
                // The page change lands halfway between the two samples.
                session.AddEvent(start.AddMilliseconds(1000 + ms / 2), SessionEventType.PageChange, 1L);
            }
            // 38 px stays within the 38.4 px limit and 39 px passes it; 100 ms stays and 101 ms
            // splits; a page change splits even two samples at one point.
            Look(At(1000, 500, 0), At(1000 + dx, 500, ms));

            program.Resolve<Tracking>().StopTracking();

            Assert.Equal(clusters, session.RawScanpath.Count);
        }

        /// <summary>
        /// While a reading help shows, only its enlarged centre word can be hit.
        /// </summary>
        [Theory]
        [InlineData(false, 115f, 120f, ScanpathPoint.HitType.Word, 0)]
        [InlineData(false, 700f, 200f, ScanpathPoint.HitType.Image, -1)]
        [InlineData(false, 1500f, 900f, ScanpathPoint.HitType.Unknown, null)]
        [InlineData(true, 960f, 540f, ScanpathPoint.HitType.Word, 0)]
        [InlineData(true, 115f, 120f, ScanpathPoint.HitType.Unknown, null)]
        [InlineData(true, 700f, 200f, ScanpathPoint.HitType.Unknown, null)]
        public void ClusterHitsTheWordOrImageUnderIt(bool help, float x, float y, ScanpathPoint.HitType hit, int? wordIndex)
        {
            StartTracking(Layout());
            if (help)
            {
                // Selects the Syllables help for word 0, matching the centre-word key in Layout.
                events.TriggerEvent(EventManager.Event.OnSelectHelp, null, new HelpSelectedEventValue(0, ReadingHelpType.Syllables));
            }
            // (960, 540) is the centre of the enlarged word at (900, 500), 120 by 80; (700, 200)
            // lies in the image, 600 to 900 by 100 to 400, which gives no word index. With the
            // help showing, the page word and the image no longer count.
            Look(At(x, y, 0));

            program.Resolve<Tracking>().StopTracking();

            var point = Assert.Single(session.RawScanpath);
            Assert.Equal((hit, wordIndex), (point.Hit, point.WordIndex));
        }

        [Theory]
        [InlineData(false, false, 1)]
        [InlineData(true, false, 0)]
        [InlineData(false, true, 0)]
        public void GazeIsNotRecordedWhileTheMenuOrTheHeadboxShows(bool menu, bool headbox, int recorded)
        {
            StartTracking(null);
            // The menu counts as open when its container object is active; the headbox object gets
            // a CanvasGroup and is shown or hidden.
            TrackerSetup.GetField<RectTransform>(program.Resolve<GuiMenu>(), "container").gameObject.SetActive(menu);
            var headboxObject = program.Resolve<GuiHeadbox>().gameObject;
            headboxObject.AddComponent<CanvasGroup>();
            headboxObject.SetActive(headbox);
            Look(At(1000, 500, 0));

            program.Resolve<Tracking>().StopTracking();

            Assert.Equal(recorded, session.RawScanpath.Count);
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(5, false)]
        public void AWordFirstShowsJustAfterItsPageFirstShows(int wordIndex, bool onAPage)
        {
            StartTracking(Layout());
            program.Resolve<Tracking>().StopTracking();

            float pageShown = session.Events.Single(e => e.EventType == SessionEventType.PageChange).Time;
            // Starting with a layout records a PageChange; word 0, on page 0, is expected to first
            // show 0.01 s after it, while word 5, on no page, gives 0.
            Assert.Equal(onAPage ? pageShown + 0.01f : 0f, session.GetFirstWordShowing(wordIndex), 4);
        }
    }
}
