/*
 * Feeds a substitute connected tracker a pair of eyes on every frame while a reading is tracked.
 * The tests check the head location that TrackingQuality reports and the headbox warning and
 * restored events, together with the HeadboxWarning entries these add to the session. Frame counts
 * stand for time at about 60 frames a second: the test names and ranges treat one second as 60
 * frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NSubstitute;
using SytaRen.EyeTracking;
using SytaRen.Screen;
using SytaRen.Services;
using SytaRen.TransferModel.Session;
using Xunit;

namespace SytaRen.Test.Tests.EyeTracking
{
    public class TrackingQualityTests : IDisposable
    {
        private readonly TestProgram program = new TestProgram();
        private readonly IEyeTracker tracker = TrackerSetup.ConnectedTracker();
        private readonly SessionData session = new SessionData { Info = new SessionInfo { GlobalStartTime = DateTimeOffset.Now } };
        private readonly TrackingQuality quality;
        private readonly List<string> headbox = new List<string>();

        /// <summary>A reading is being tracked, with the headbox free to appear.</summary>
        public TrackingQualityTests()
        {
            // The canvas parts come first, so the headbox is bound and free to appear before the
            // GazeHandler and tracking start.
            program.AddCanvasParts();
            program.StartGazeHandler(tracker);
            program.Resolve<Tracking>().StartTracking(session, TrackerSetup.Inactive<GuiBook>());
            var events = program.Resolve<EventManager>();
            events.SubscribeTo(EventManager.Event.OnHeadboxWarning, () => headbox.Add("warning"));
            events.SubscribeTo(EventManager.Event.OnHeadboxRestored, () => headbox.Add("restored"));
            // The test subscribes to the events before it resolves TrackingQuality, so no headbox
            // event raised after this point goes uncounted.
            quality = program.Resolve<TrackingQuality>();
        }

        public void Dispose() => program.Dispose();

        /// <summary>
        /// Runs frames with both eyes seen around (x, y), distance apart; stops early once the last
        /// headbox event is until, and gives the number of frames run.
        /// </summary>
        private int EyesAt(int count, float x, float y, float distance = 0.1f, string until = null)
        {
            for (int i = 1; i <= count; i++)
            {
                // Raise.Event fires the substitute's OnEyesReceived. The eyes are placed at x ±
                // distance/2 on the same y, so their midpoint is (x, y).
                tracker.OnEyesReceived += Raise.Event<Action<Eye?, Eye?>>(
                    new Eye(x - distance / 2, y, 3, DateTime.Now), new Eye(x + distance / 2, y, 3, DateTime.Now));
                program.Frames(1);
                // The check runs after the frame, so the count returned includes the frame on
                // which the event fired.
                if (until != null && headbox.LastOrDefault() == until) return i;
            }
            return count;
        }

        [Fact]
        public void HeadOutOfTheZoneForASecondWarnsAndBackInItForHalfASecondRestores()
        {
            // A few centred frames come first, so the head starts inside the zone.
            EyesAt(5, 0.5f, 0.5f);
            int warnedAfter = EyesAt(120, 0.1f, 0.5f, until: "warning");
            // Back within the 15% warning zone but not the 25% acceptable one: still out.
            EyesAt(60, 0.2f, 0.5f);
            // The range of 30 to 33 frames is the half second back in the zone.
            int restoredAfter = EyesAt(120, 0.5f, 0.5f, until: "restored");

            Assert.Equal(new[] { "warning", "restored" }, headbox);
            Assert.InRange(warnedAfter, 60, 63);
            Assert.InRange(restoredAfter, 30, 33);
            // The session records true when the warning is raised and false when it is restored.
            Assert.Equal(new[] { true, false }, session.Events
                .Where(e => e.EventType == SessionData.SessionEventType.HeadboxWarning).Select(e => e.GetValue<bool>()));
        }

        [Theory]
        [InlineData(0.5f, 0.5f, 0.2f, TrackingQuality.HeadLocation.Center)]
        [InlineData(0.1f, 0.5f, 0.2f, TrackingQuality.HeadLocation.Left)]
        [InlineData(0.9f, 0.5f, 0.2f, TrackingQuality.HeadLocation.Right)]
        [InlineData(0.5f, 0.1f, 0.2f, TrackingQuality.HeadLocation.Up)]
        [InlineData(0.5f, 0.9f, 0.2f, TrackingQuality.HeadLocation.Down)]
        [InlineData(0.1f, 0.1f, 0.2f, TrackingQuality.HeadLocation.Left)]
        [InlineData(0.5f, 0.5f, 0.23f, TrackingQuality.HeadLocation.Forward)]
        [InlineData(0.5f, 0.5f, 0.17f, TrackingQuality.HeadLocation.Backward)]
        [InlineData(0.5f, 0.5f, 0.18f, TrackingQuality.HeadLocation.Center)]
        public void HeadLocationComesFromTheEyesAndTheCalibratedEyeDistance(float x, float y, float distance, TrackingQuality.HeadLocation location)
        {
            // With a calibrated eye distance of 0.2, eyes 0.23 apart (15% wider) read as Forward
            // and 0.17 (15% narrower) as Backward, while 0.18 (10% narrower) is still Center. At
            // (0.1, 0.1), both off centre, the result is Left.
            program.Resolve<SessionRecorder>().Calibration = new CalibrationResult { EyeDistance = 0.2f };

            EyesAt(1, x, y, distance);

            Assert.Equal(location, quality.GetLastHeadLocation());
        }

        [Fact]
        public void AfterARestoreNoWarningComesForTenSeconds()
        {
            // Seventy frames out of the zone raise a warning, and forty back in it restore it.
            EyesAt(70, 0.1f, 0.5f);
            EyesAt(40, 0.5f, 0.5f);
            Assert.Equal(new[] { "warning", "restored" }, headbox);

            // The range 648 to 666 fits ten seconds (600 frames) of cooldown plus the usual 60
            // frames out, less the frames already run after the restore.
            int warnedAfter = EyesAt(800, 0.1f, 0.5f, until: "warning");

            // Cooldown starts at 5 s and doubles on each restore, then the usual second.
            Assert.InRange(warnedAfter, 648, 666);
        }
    }
}
