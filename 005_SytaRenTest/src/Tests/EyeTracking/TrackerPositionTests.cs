/*
 * Drives the tracker-position screen the way a user would, over the tracker that StartTobiiTracker
 * leaves, with the screen's text, buttons and two markers put into its private fields by
 * reflection. The tests drag the markers, press confirm, and then check what Configuration stores,
 * whether a display area reaches the SDK, and which events fire. A last test checks that a stored
 * position reads back from config.cfg. Each test gets its own program, and Dispose clears the
 * stored position so that no test sees another's value.
 */
using NSubstitute;
using SytaRen.EyeTracking.Tobii;
using SytaRen.Screen;
using SytaRen.Services;
using TMPro;
using Tobii.Research;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace SytaRen.Test.Tests.EyeTracking
{
    public class TrackerPositionTests : System.IDisposable
    {
        private readonly TestProgram program = new TestProgram();
        private readonly TobiiEyeTracker tracker;
        private readonly GuiTrackerPosition screen;
        private readonly TrackerPositionDragger left;
        private readonly TrackerPositionDragger right;
        private readonly Button confirm;
        private int trackerNotFound;

        /// <summary>
        /// The Pro SDK tracker as Initialize leaves it here (see TobiiEyeTrackerTests) runs under
        /// the GazeHandler; the screen has its markers, buttons and text, and no menu.
        /// </summary>
        public TrackerPositionTests()
        {
            tracker = program.StartTobiiTracker();
            program.Resolve<EventManager>().SubscribeTo(EventManager.Event.OnTrackerNotFound, () => trackerNotFound++);
            // The screen is built with no GuiMenu bound, so nothing it resolves can show the menu.
            program.Container.Unbind<GuiMenu>();
            var gameObject = new GameObject("GuiTrackerPosition");
            // The object is inactive so that Unity holds back the component's Awake until the
            // object is activated, which is after the fields below are filled.
            gameObject.SetActive(false);
            screen = program.Container.InstantiateComponent<GuiTrackerPosition>(gameObject);
            TrackerSetup.SetField(screen, "instructions", new GameObject("Instructions").AddComponent<TextMeshProUGUI>());
            TrackerSetup.SetField(screen, "confirm", confirm = LabelledButton());
            TrackerSetup.SetField(screen, "skip", LabelledButton());
            TrackerSetup.SetField(screen, "left", left = new GameObject("Left", typeof(RectTransform)).AddComponent<TrackerPositionDragger>());
            TrackerSetup.SetField(screen, "right", right = new GameObject("Right", typeof(RectTransform)).AddComponent<TrackerPositionDragger>());
        }

        /// <summary>
        /// Builds a button with a text label as its child, which is how the confirm and skip
        /// buttons are given to the screen here.
        /// </summary>
        private static Button LabelledButton()
        {
            var button = new GameObject("Button", typeof(RectTransform)).AddComponent<Button>();
            new GameObject("Label").AddComponent<TextMeshProUGUI>().transform.SetParent(button.transform, false);
            return button;
        }

        /// <summary>
        /// Feeds a horizontal pointer delta straight into OnDrag, with no event system behind the
        /// event.
        /// </summary>
        private static void Drag(TrackerPositionDragger marker, float pixels) =>
            marker.OnDrag(new PointerEventData(null) { delta = new Vector2(pixels, 0) });

        public void Dispose()
        {
            new Configuration().TRACKER_POSITION = null;
            program.Dispose();
        }

        [Theory]
        [InlineData(-57.6f, 57.6f, 0.3f, 0.7f)]
        [InlineData(800f, 0f, 0.67f, 0.7467f)]
        public void ConfirmedMarkersAreStoredInOrderAndSetTheTrackersDisplayArea(float dragLeft, float dragRight, float first, float second)
        {
            // A substitute SDK that reports a found tracker takes the place of the one Initialize
            // set, so that confirm has a tracker to give the display area to.
            var sdk = Substitute.For<ITobiiProSDK>();
            sdk.HasFoundTracker().Returns(true);
            TrackerSetup.SetField(tracker, "tobiipro", sdk);
            var displayAreaSet = false;
            sdk.When(s => s.SetDisplayArea(Arg.Any<DisplayArea>())).Do(call => displayAreaSet = true);
            var back = 0;
            program.Resolve<EventManager>().SubscribeTo(EventManager.Event.OnBack, () => back++);

            // One frame runs after Show before any input is given.
            screen.Show(true, false, null);
            program.Frames(1);
            Drag(left, dragLeft);
            Drag(right, dragRight);
            // The data fits markers that start at 0.33 and 0.67 of a 1920 px width. Dragging by
            // ±57.6 px gives 0.3 and 0.7. Dragging the left marker 800 px puts it at 0.7467, past
            // the right one, and the stored pair still comes out in ascending order.
            confirm.onClick.Invoke();

            float[] stored = new Configuration().TRACKER_POSITION;
            Assert.Equal(first, stored[0], 4);
            Assert.Equal(second, stored[1], 4);
            // RunUntil is needed because the display area is set off the main thread, as in
            // TobiiEyeTrackerTests, so it may not be set yet when confirm returns.
            Assert.True(program.RunUntil(() => displayAreaSet, 500));
            Assert.Equal(1, back);
            Assert.Equal(0, trackerNotFound);
        }

        [Fact]
        public void WithoutATrackerTheScreenReportsItAndStoresNothing()
        {
            // The tracker here has found none, so showing and confirming count OnTrackerNotFound
            // twice between them and write no position.
            screen.Show(true, false, null);
            program.Frames(1);
            confirm.onClick.Invoke();

            Assert.Equal(2, trackerNotFound);
            Assert.Null(new Configuration().TRACKER_POSITION);
        }

        /// <summary>
        /// A position once written with a decimal comma reads back as four numbers, which the
        /// getter joins again in pairs.
        /// </summary>
        [Theory]
        [InlineData(new[] { 0.3f, 0.7f }, new[] { 0.3f, 0.7f })]
        [InlineData(new[] { 0f, 32f, 0f, 68f }, new[] { 0.32f, 0.68f })]
        [InlineData(null, null)]
        public void TrackerPositionIsReadBackFromConfigCfg(float[] written, float[] read)
        {
            // Each Configuration is a new object, so the value read back must come through what
            // the setter stored. Writing null clears the entry, and it then reads back as null.
            new Configuration().TRACKER_POSITION = written;

            Assert.Equal(read, new Configuration().TRACKER_POSITION);
        }
    }
}
