using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using NSubstitute;
using SytaRen.EyeTracking;
using SytaRen.EyeTracking.Tobii;
using SytaRen.Screen;
using SytaRen.Services;
using Tobii.Research;
using Xunit;

namespace SytaRen.Test.Tests.EyeTracking
{
    /// <summary>
    /// Off Windows the service check fails as though rights were missing and Initialize goes on
    /// with the SDK stand-in, which finds no tracker. Where a job needs a tracker, the test puts a
    /// substitute SDK in the private field Initialize set, and calls the private gaze handler and
    /// display-area maths directly (the handler is subscribed to the SDK Initialize made).
    /// </summary>
    public class TobiiEyeTrackerTests : IDisposable
    {
        private static ITobiiProSDK GiveSdk(TobiiEyeTracker tracker, DisplayArea deviceArea = null)
        {
            var sdk = Substitute.For<ITobiiProSDK>();
            sdk.HasFoundTracker().Returns(true);
            sdk.GetDisplayArea().Returns(deviceArea);
            TrackerSetup.SetField(tracker, "tobiipro", sdk);
            return sdk;
        }

        private static object Call(TobiiEyeTracker tracker, string method, params object[] args)
        {
            return typeof(TobiiEyeTracker).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tracker, args);
        }

        private static DisplayArea Area(float height) =>
            new DisplayArea(new Point3D(-260, height, 0), new Point3D(-260, 0, 0), new Point3D(260, 0, 0));

        public void Dispose() => new Configuration().TRACKER_POSITION = null;

        [Fact]
        public void MeasuredTrackerPositionIsStoredAndGivesTheTrackerItsDisplayArea()
        {
            using var program = new TestProgram();
            var tracker = program.StartTobiiTracker();
            var sdk = GiveSdk(tracker);
            DisplayArea area = null;
            sdk.SetDisplayArea(Arg.Do<DisplayArea>(a => area = a)).Returns(true);

            program.Resolve<EventManager>().TriggerEvent(EventManager.Event.OnTrackerMeasured, null, new[] { 0.3f, 0.7f });

            Assert.True(program.RunUntil(() => area != null, 500));
            Assert.Equal(new[] { 0.3f, 0.7f }, new Configuration().TRACKER_POSITION);
            // 768 px of 1920 hold the 184.5 mm tracking line, so the screen is 461.25 mm wide,
            // centred on the tracker, and 1080/1920 of that high.
            Assert.Equal(-230.625f, area.BottomLeft.X, 2);
            Assert.Equal(230.625f, area.BottomRight.X, 2);
            Assert.Equal(259.45f, area.BottomLeft.Y, 2);
        }

        [Theory]
        [InlineData(10f, true)]
        [InlineData(10.5f, false)]
        public void OnlyAnUnsetDeviceDisplayAreaIsReplacedByTheMeasuredOne(float deviceHeight, bool replaced)
        {
            using var program = new TestProgram();
            var tracker = program.StartTobiiTracker();
            var sdk = GiveSdk(tracker, Area(deviceHeight));

            program.Resolve<EventManager>().TriggerEvent(EventManager.Event.OnTrackerMeasured, null, new[] { 0.3f, 0.7f });

            // The area is checked on a worker thread.
            Thread.Sleep(200);
            sdk.Received(1).GetDisplayArea();
            sdk.Received(replaced ? 1 : 0).SetDisplayArea(Arg.Any<DisplayArea>());
            Assert.Equal(new[] { 0.3f, 0.7f }, new Configuration().TRACKER_POSITION);
        }

        [Theory]
        [InlineData(0.3f, 0.7f)]
        [InlineData(0.2f, 0.5f)]
        [InlineData(0.45f, 0.9f)]
        public void DeviceDisplayAreaGivesBackTheMeasuredFractions(float left, float right)
        {
            using var program = new TestProgram();
            var tracker = program.StartTobiiTracker();

            var area = (DisplayArea)Call(tracker, "CalculateDisplayAreaCoordinates", left * 1920, right * 1920);
            var fractions = (float[])Call(tracker, "DisplayAreaToFractions", area);

            Assert.Equal(left, fractions[0], 4);
            Assert.Equal(right, fractions[1], 4);
        }

        [Fact]
        public void GazeFromTheSdkIsAveragedFlippedSmoothedAndTimed()
        {
            using var program = new TestProgram();
            var tracker = program.StartTobiiTracker();
            var sdk = GiveSdk(tracker);
            // The sample's system time stamp stands for how many milliseconds it is late.
            sdk.TimeStampToDateTime(Arg.Any<long>()).Returns(call => DateTime.Now.AddMilliseconds(-call.Arg<long>()));
            var gazes = new List<Gaze>();
            var eyes = new List<Eye?>();
            tracker.OnGazeReceived += gazes.Add;
            tracker.OnEyesReceived += (left, right) => eyes.Add(left);
            // A first sample, far from the others, so the timed ones pay no start-up costs.
            Call(tracker, "OnGazeDataReceived", Sample(0, (0.6f, 0.6f), null));
            gazes.Clear();
            eyes.Clear();
            tracker.ResetStats();

            Call(tracker, "OnGazeDataReceived", Sample(100, (0.2f, 0.3f), null));
            Call(tracker, "OnGazeDataReceived", Sample(200, (0.22f, 0.3f), (0.24f, 0.3f)));
            Call(tracker, "OnGazeDataReceived", Sample(1500, (0.8f, 0.3f), null));
            Call(tracker, "OnGazeDataReceived", Sample(0, null, null));

            // Y is flipped; the second sample is weighted 2:1 against the first; the third jumps
            // past the smoother's cutoff and starts afresh.
            Assert.Equal(new[] { 384f, 422.4f, 1536f }, gazes.ConvertAll(g => (float)Math.Round(g.Coordinates.x, 1)));
            Assert.All(gazes, g => Assert.Equal(756f, g.Coordinates.y, 1));
            Assert.Equal(3f, gazes[0].LeftPupilSize);
            Assert.Null(gazes[0].RightPupilSize);
            Assert.Null(gazes[0].RightRawCoords);
            Assert.Equal(4, eyes.Count);
            Assert.Equal(0.7f, eyes[0].Value.Normalized.x, 4);
            Assert.Equal(0.6f, eyes[0].Value.Normalized.y, 4);
            sdk.Received(1).RefreshTime();
            var stats = tracker.GetTrackingStats();
            Assert.Equal(600, stats.AverageDelay, 20.0);
            Assert.Equal(100, stats.MinimumDelay, 20.0);
            Assert.Equal(1500, stats.MaximumDelay, 20.0);
            Assert.Equal(637.7, stats.StdDev, 20.0);
        }

        /// <summary>
        /// A sample whose left and right gaze points are valid where given; both eyes' origins are
        /// valid at (0.3, 0.4) in the track box and the left pupil only is valid.
        /// </summary>
        private static GazeDataEventArgs Sample(long lateMs, (float x, float y)? left, (float x, float y)? right)
        {
            EyeData Eye((float x, float y)? gaze, Validity pupil) => new EyeData(
                new GazePoint(new NormalizedPoint2D(gaze?.x ?? 0, gaze?.y ?? 0), gaze.HasValue ? Validity.Valid : Validity.Invalid),
                new PupilData(3, pupil),
                new GazeOrigin(new Point3D(0.3f, 0.4f, 0.5f), Validity.Valid));
            return new GazeDataEventArgs(Eye(left, Validity.Valid), Eye(right, Validity.Invalid), lateMs);
        }

        [Fact]
        public void WithoutTrackerOrLicenceKeyTheTrackerReportsNotFoundAndInvalid()
        {
            using var program = new TestProgram();
            var raised = new List<string>();
            var events = program.Resolve<EventManager>();
            events.SubscribeTo(EventManager.Event.OnTrackerNotFound, () => raised.Add("not found"));
            events.SubscribeTo(EventManager.Event.OnTrackerInvalid, () => raised.Add("invalid"));

            var tracker = program.StartTobiiTracker();
            program.Frames(130);
            events.TriggerEvent(EventManager.Event.OnStudentLoggedIn);

            // The licence is tried in Initialize; the search result reaches the main thread a
            // frame later, and the search goes on every two seconds without raising it again.
            Assert.Equal(new[] { "invalid", "not found" }, raised);
            Assert.False(tracker.HasTracker());
            program.Resolve<IToast>().Received(1).Show("tobii.error.servicenotfound", true);
            tracker.Close();
        }
    }
}
