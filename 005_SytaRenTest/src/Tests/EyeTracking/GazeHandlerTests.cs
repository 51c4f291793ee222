/*
 * Checks GazeHandler, which takes gaze and eye data raised by a substitute tracker and passes gaze
 * on as OnGazeData events. The tests expect gaze to be delivered on the frame after it is raised,
 * only when it lies within 0 to 1920 by 0 to 1080, and only if someone was listening when it
 * arrived. Eye pairs set the last eye distance and angle, which need both eyes to be recent.
 */
using System;
using System.Collections.Generic;
using NSubstitute;
using SytaRen.EyeTracking;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.EyeTracking
{
    public class GazeHandlerTests
    {
        /// <summary>
        /// Only the position matters to these tests; both timestamps are simply now.
        /// </summary>
        private static Gaze At(float x, float y) => new Gaze(new Vector2(x, y), null, null, DateTime.Now, DateTime.Now, false);

        private static List<Gaze> Listen(TestProgram program)
        {
            var received = new List<Gaze>();
            program.Resolve<EventManager>().SubscribeTo<Gaze>(EventManager.Event.OnGazeData, (source, gaze) => received.Add(gaze));
            return received;
        }

        [Fact]
        public void GazeFromTheTrackerIsPassedOnInTheNextFrame()
        {
            using var program = new TestProgram();
            var tracker = TrackerSetup.ConnectedTracker();
            program.StartGazeHandler(tracker);
            var received = Listen(program);
            var gaze = At(100, 200);

            tracker.OnGazeReceived += Raise.Event<Action<Gaze>>(gaze);
            // Nothing is delivered during the raise itself; the frame below delivers it.
            Assert.Empty(received);
            program.Frames(1);

            Assert.Same(gaze, Assert.Single(received));
            // gazePosition is static, so the last delivered position is also held there.
            Assert.Equal(new Vector2(100, 200), GazeHandler.gazePosition);
        }

        [Theory]
        [InlineData(float.NaN, 10f, false)]
        [InlineData(10f, float.NaN, false)]
        [InlineData(-0.5f, 10f, false)]
        [InlineData(1920.5f, 10f, false)]
        [InlineData(10f, 1080.5f, false)]
        [InlineData(0f, 0f, true)]
        [InlineData(1920f, 1080f, true)]
        public void OnlyGazeOnTheScreenIsPassedOn(float x, float y, bool passed)
        {
            using var program = new TestProgram();
            var tracker = TrackerSetup.ConnectedTracker();
            program.StartGazeHandler(tracker);
            var received = Listen(program);

            // NaN on either axis, negative values and values past 1920 or 1080 are dropped, while
            // the edges 0 and 1920 or 1080 still count as on screen.
            tracker.OnGazeReceived += Raise.Event<Action<Gaze>>(At(x, y));
            program.Frames(1);

            Assert.Equal(passed ? 1 : 0, received.Count);
        }

        [Fact]
        public void GazeArrivingWhileNobodyListensIsDropped()
        {
            using var program = new TestProgram();
            var tracker = TrackerSetup.ConnectedTracker();
            program.StartGazeHandler(tracker);

            tracker.OnGazeReceived += Raise.Event<Action<Gaze>>(At(100, 100));
            // The listener subscribes after the gaze is raised but before the frame, and the gaze
            // is still not delivered.
            var received = Listen(program);
            program.Frames(1);

            Assert.Empty(received);
        }

        [Theory]
        [InlineData(0.2f, 0, 0.2828f, -45f)]
        [InlineData(-0.2f, 0, 0.2828f, 45f)]
        [InlineData(0.2f, 150, -1f, -45f)]
        public void EyeDistanceNeedsBothEyesFromTheLastTenthOfASecond(float leftHigher, int ageMs, float distance, float angle)
        {
            using var program = new TestProgram();
            var tracker = TrackerSetup.ConnectedTracker();
            var gazeHandler = program.StartGazeHandler(tracker);
            DateTime time = DateTime.Now.AddMilliseconds(-ageMs);

            // The eyes sit at x 0.4 and 0.6 with the left one higher by leftHigher. For 0.2 the
            // distance is sqrt(0.2² + 0.2²) ≈ 0.2828 and the angle -45°, turning to 45° when the
            // left eye is lower; eyes 150 ms old give a distance of -1 while the angle still reads
            // -45°.
            tracker.OnEyesReceived += Raise.Event<Action<Eye?, Eye?>>(new Eye(0.4f, 0.5f + leftHigher, 3, time), new Eye(0.6f, 0.5f, 3, time));

            Assert.Equal(distance, gazeHandler.GetLastEyeDistance(), 3);
            Assert.Equal(angle, gazeHandler.GetLastEyeAngle(), 3);
        }
    }
}
