/*
 * Checks eye-tracker calibration: the fixed result of the no-tracker calibration, the Pro SDK
 * calibration run through TobiiCalibrationProxy and ClientCalibrationController against a
 * substitute SDK, and the star grading of a device result. The helpers build device results whose
 * eye points sit a chosen horizontal offset from each target, a listener that ends each sample 0.1
 * s after it starts through the program's IUnityRunner, and an SDK that fails a chosen number of
 * first samples. Tests run frames until the listener gets a result, then check the SDK and
 * listener calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NSubstitute;
using SytaRen.DI.Factories;
using SytaRen.EyeTracking;
using SytaRen.EyeTracking.Tobii;
using SytaRen.Extensions;
using SytaRen.Unity;
using Tobii.Research;
using UnityEngine;
using Xunit;
using CalibrationResult = SytaRen.TransferModel.Session.CalibrationResult;

namespace SytaRen.Test.Tests.EyeTracking
{
    public class CalibrationTests
    {
        /// <summary>
        /// The nine targets in normalized screen coordinates; the test of moved-to points sorts
        /// both sides, so this order is not checked.
        /// </summary>
        private static readonly Vector2[] NinePoints =
        {
            new Vector2(0.1f, 0.1f), new Vector2(0.9f, 0.9f), new Vector2(0.1f, 0.9f),
            new Vector2(0.9f, 0.1f), new Vector2(0.5f, 0.5f), new Vector2(0.1f, 0.5f),
            new Vector2(0.5f, 0.9f), new Vector2(0.5f, 0.1f), new Vector2(0.9f, 0.5f),
        };

        /// <summary>A 520 mm wide display area, so a normalized offset of 0.01 is 0.52 cm.</summary>
        private static readonly DisplayArea Area =
            new DisplayArea(new Point3D(-260, 300, 0), new Point3D(-260, 0, 0), new Point3D(260, 0, 0));

        private static global::Tobii.Research.CalibrationResult DeviceResult(CalibrationStatus status, Func<Vector2, float> offset, params Vector2[] points)
        {
            // Each target gets one sample whose left and right eye both sit at the target moved
            // right by offset(p) in normalized units.
            return new global::Tobii.Research.CalibrationResult(status, new CalibrationPointCollection(points.Select(p =>
            {
                var eye = new CalibrationEyeData(new NormalizedPoint2D(p.x + offset(p), p.y));
                return new CalibrationPoint(new NormalizedPoint2D(p.x, p.y),
                    new CalibrationSampleCollection(new[] { new CalibrationSample(eye, eye) }));
            }).ToList()));
        }

        /// <summary>
        /// A listener that, like the calibration screen's spot animation, ends each sample a moment
        /// after it starts, and keeps the result.
        /// </summary>
        private static ICalibrationListener Listener(IUnityRunner runner, Action<CalibrationResult> result)
        {
            var listener = Substitute.For<ICalibrationListener>();
            // Ending each sample through RunInSeconds means a calibration only moves on as program
            // frames run.
            listener.When(l => l.OnCalibrationSampleStart(Arg.Any<Vector2>(), Arg.Any<int>(), Arg.Any<Action>()))
                .Do(call => runner.RunInSeconds(call.Arg<Action>(), 0.1f));
            // Arg.Do hands each result to the callback as the listener receives it.
            listener.OnCalibrationResult(Arg.Do(result));
            return listener;
        }

        /// <summary>The calibration TobiiEyeTracker.Initialize joins for the Pro SDK.</summary>
        private static ICalibrationController ProCalibration(TestProgram program, ITobiiProSDK sdk)
        {
            var runner = program.Resolve<IUnityRunner>();
            // The proxy and the client controller share the program's runner, so program frames
            // drive their timed steps.
            return new TobiiCalibrationProxy(sdk, runner, new ClientCalibrationController(runner));
        }

        private static ITobiiProSDK Sdk(int failedSamples, Func<Vector2, float> offset)
        {
            var sdk = Substitute.For<ITobiiProSDK>();
            sdk.EnterCalibrationMode().Returns(true);
            var collected = 0;
            // collected counts every CollectData call; the first failedSamples calls fail and the
            // rest succeed, so with 3 the calls 1 to 3 fail and call 4 onward succeed.
            sdk.CollectData(Arg.Any<Vector2>()).Returns(call => ++collected <= failedSamples ? CalibrationStatus.Failure : CalibrationStatus.Success);
            // Every compute returns a new successful result over all nine targets with the given
            // offset.
            sdk.ComputeAndApply().Returns(call => DeviceResult(CalibrationStatus.Success, offset, NinePoints));
            sdk.GetDisplayArea().Returns(Area);
            return sdk;
        }

        [Fact]
        public void NoEyeTrackerGivesItsFixedCalibrationAfterATenthOfASecond()
        {
            using var program = new TestProgram();
            var tracker = program.Resolve<EyeTrackerFactory>().Create(EyeTrackerType.NoEyeTracker);
            CalibrationResult result = null;
            var calibration = tracker.GetCalibrationController();

            Assert.True(calibration.StartCalibration(9, Listener(program.Resolve<IUnityRunner>(), r => result = r)));
            Assert.True(calibration.IsCalibrating);
            // Calibrating is true straight after the start and false after eight frames, by which
            // time the fixed result has arrived: 8 point accuracies, a score of 2.9875 and 4
            // stars.
            program.Frames(8);

            Assert.False(calibration.IsCalibrating);
            Assert.True(result.WasSuccess);
            Assert.Equal(8, result.PointAccuracies.Length);
            Assert.Equal(2.9875f, result.Score, 4);
            Assert.Equal(4, result.Stars);
        }

        [Fact]
        public void ProCalibrationSamplesTheNinePointsAndGradesTheDeviceResult()
        {
            using var program = new TestProgram();
            // An offset of 0.003 on the 520 mm area is 0.156 cm, the score expected below and
            // worth 5 stars.
            var sdk = Sdk(0, p => 0.003f);
            CalibrationResult result = null;
            var listener = Listener(program.Resolve<IUnityRunner>(), r => result = r);
            var moved = new List<Vector2>();
            // Only calls whose second argument is 1f are recorded.
            listener.OnCalibrationPointMoving(Arg.Do<Vector2>(moved.Add), 1f);

            Assert.True(ProCalibration(program, sdk).StartCalibration(9, listener));
            // The assert fails if no result arrives within RunUntil's limit of 1000.
            Assert.True(program.RunUntil(() => result != null, 1000));

            // Sorting both sides ignores order, so each target must be moved to exactly once.
            Assert.Equal(NinePoints.OrderBy(p => p.x).ThenBy(p => p.y), moved.OrderBy(p => p.x).ThenBy(p => p.y));
            listener.Received(1).OnCalibrationStarted();
            listener.Received(9).OnCalibrationSampleEnd(Arg.Any<int>());
            listener.Received(1).OnCalibrationEnd();
            foreach (var point in NinePoints)
            {
                sdk.Received(1).CollectData(point);
            }
            sdk.Received(1).LeaveCalibrationMode();
            Assert.True(result.WasSuccess);
            Assert.Equal(0.156f, result.Score, 3);
            Assert.Equal(5, result.Stars);
        }

        /// <summary>
        /// A point off by more than 3 cm is sampled once more (only once); fewer than two thirds of
        /// the samples succeeding fails the calibration.
        /// </summary>
        [Theory]
        [InlineData(0.07f, 0, 10, true)]
        [InlineData(0.003f, 3, 9, true)]
        [InlineData(0.003f, 4, 9, false)]
        public void InaccuratePointsAreRedoneOnceAndFailedSamplesFailTheCalibration(float centreOffset, int failedSamples, int samples, bool success)
        {
            using var program = new TestProgram();
            var centre = new Vector2(0.5f, 0.5f);
            var sdk = Sdk(failedSamples, p => p == centre ? centreOffset : 0.003f);
            CalibrationResult result = null;

            ProCalibration(program, sdk).StartCalibration(9, Listener(program.Resolve<IUnityRunner>(), r => result = r));
            Assert.True(program.RunUntil(() => result != null, 1500));

            // On the 520 mm area 0.07 is 3.64 cm, over 3 cm, so the centre's data is discarded and
            // it is sampled again: 10 samples and a second compute. Nine samples mean one compute
            // and no discard. Three failures leave 6 of 9 successes, exactly two thirds, which
            // passes; four leave 5, which fails.
            sdk.Received(samples).CollectData(Arg.Any<Vector2>());
            sdk.Received(samples - 8).ComputeAndApply();
            sdk.Received(samples - 9).DiscardCalibrationData(centre);
            Assert.Equal(success, result.WasSuccess);
        }

        [Fact]
        public void ProCalibrationDoesNotStartWhenTheTrackerRefusesCalibrationMode()
        {
            using var program = new TestProgram();
            var sdk = Sdk(0, p => 0.003f);
            // Overrides the helper's true so the tracker refuses calibration mode.
            sdk.EnterCalibrationMode().Returns(false);
            var listener = Listener(program.Resolve<IUnityRunner>(), r => { });

            Assert.False(ProCalibration(program, sdk).StartCalibration(9, listener));
            // Seventy frames give any sampling that started anyway time to show in the SDK calls.
            program.Frames(70);

            listener.DidNotReceive().OnCalibrationStarted();
            sdk.DidNotReceive().CollectData(Arg.Any<Vector2>());
        }

        /// <summary>The device's accuracy in cm of screen width, averaged, gives 5 to 1 stars.</summary>
        [Theory]
        [InlineData(CalibrationStatus.Success, 0.003f, 5, true)]
        [InlineData(CalibrationStatus.Success, 0.04f, 4, true)]
        [InlineData(CalibrationStatus.Success, 0.07f, 3, true)]
        [InlineData(CalibrationStatus.Success, 0.09f, 2, true)]
        [InlineData(CalibrationStatus.Success, 0.1f, 1, true)]
        [InlineData(CalibrationStatus.Success, 0f, 5, false)]
        [InlineData(CalibrationStatus.Failure, 0.003f, 5, false)]
        public void DeviceResultIsScoredInStars(CalibrationStatus status, float offset, int stars, bool success)
        {
            // A single centre point is graded directly. On the 52 cm width the offsets are 0.156,
            // 2.08, 3.64, 4.68 and 5.2 cm, which the rows expect to give 5 down to 1 stars; a zero
            // offset is expected to give 5 stars but no success, as is a Failure status.
            var result = DeviceResult(status, p => offset, new Vector2(0.5f, 0.5f)).ToAbstraction(Area);

            Assert.Equal(stars, result.Stars);
            Assert.Equal(success, result.WasSuccess);
        }
    }
}
