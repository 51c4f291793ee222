/*
 * Keeps a stack of GUI screens with the current screen at index 0. Screens are created through the
 * injected factory, shown and hidden, and destroyed once their hide time has passed. A push adds a
 * block: the requested screen plus the subscreens it requires, with the owner on top and its
 * subscreens directly below it. Popping removes that whole block and shows the block underneath
 * again, including any overlays resting on the first non-overlay screen. Screens implementing
 * IAsyncInitialization can hold back their push until a loading task completes. Every push also
 * updates the optional menu and the initial UI selection, and fires OnScreenChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;

namespace SytaRen.Screen.Controller
{
    public class ScreenController : MonoBehaviour, IScreenController, IScreenInfo
    {
        // Fields:

        [NonSerialized] public List<IGuiScreen> screens = new List<IGuiScreen>();
        /// <summary>
        /// Optional bindings stay null when nothing is bound; PushScreen and ResetScreenStack check
        /// for null before touching them.
        /// </summary>
        [InjectOptional] public GuiMenu menu = null;
        [InjectOptional] public GuiHeadbox headbox { private get; set; }

        // Zenject Dependencies:

        [Inject]
        public EventManager EventManager { private get; set; }
        [Inject]
        public GuiScreenFactory ScreenFactory { private get; set; }
        [Inject]
        public LoadingTask.Factory LoadingFactory { private get; set; }


        /// <summary>
        /// Selectable chosen by the latest push, applied a frame later by SelectNewestCandidate and
        /// cleared once applied.
        /// </summary>
        private Selectable selectMe = null;

        // Unity Events:

        void Awake()
        {
            // Routes the back event to PopScreen via OnBack, transition requests to
            // OnScreenTransition, and diagnostic dumps to CollectCustomData.
            EventManager.SubscribeTo(EventManager.Event.OnBack, OnBack);
            EventManager.SubscribeTo<Transition.ScreenTransition>(EventManager.Event.InvokeTransition, OnScreenTransition);
            EventManager.SubscribeTo<DataCollector>(EventManager.Event.OnDataCollect, CollectCustomData);
        }
        void Start()
        { }
        void Update()
        { }

        // Accessors:

        public int Count
        {
            get
            {
                return this.screens.Count;
            }
        }

        /// <summary>
        /// Skips the entire top block, so for a stack M, S1, P (top first), where M required one
        /// subscreen S1, this returns P rather than S1; null with fewer than two screens.
        /// </summary>
        public IGuiScreen GetPreviousScreen()
        {
            return this.screens.Count < 2 ? null : this.screens.Skip(this.GetTopBlock().Count).FirstOrDefault();
        }

        public IGuiScreen GetCurrentScreen()
        {
            return this.screens.Count == 0 ? null : this.screens[0];
        }

        public IEnumerable<IGuiScreen> GetShowingScreens()
        {
            // ToArray snapshots the active screens so later stack changes do not alter the
            // returned sequence.
            return this.screens.Where(s => s.gameObject.activeSelf).ToArray();
        }

        public void CollectCustomData(MonoBehaviour caller, DataCollector data)
        {
            using (data.Prefix("ScreenController"))
            {
                data["ActiveScreen"] = GetCurrentScreen()?.name ?? "None";

                // The stack is written top first under ScreenStack, so entry 0 is the current
                // screen.
                int i = 0;
				foreach(IGuiScreen screen in screens)
				{
					// pushingScreens is non-null while a block made by PushScreen<T> exists but
					// has not been pushed yet, for example while its loading task runs.
					if(this.pushingScreens != null)
					{
						using(data.Prefix("Pushing"))
						{
							int j = 0;
							foreach(IGuiScreen sub in this.pushingScreens)
							{
								using(data.Prefix(j++))
								{
									sub.CollectCustomData(data);
								}
							}
						}
					}

					using(data.Prefix("ScreenStack"))
					{
						data[i++] = screen.name;
					}

					// Collect screen data:
					using(data.Prefix(screen.name.Replace("Gui", "")))
					{
						// Each screen's data goes under its name without "Gui". A failing screen
						// records its exception, then a fallback marker, and any further failure
						// is swallowed so the remaining screens are still collected.
						try
						{
							screen.CollectCustomData(data);
						}
						catch(Exception e)
						{
							try
							{
								data.AddException(e);
							}
							catch(Exception)
							{
								try
								{
									data["InternalFailure"] = "THIS IS REALLY BAD!!!";
								}
								catch { }
							}
						}
					}
				}
            }
        }

        public bool IsCurrentScreen<T>() where T : class, IGuiScreen
        {
            // Checks only the current screen; GetTopScreen finds T anywhere in the stack.
            return this.GetCurrentScreen() is T;
        }

        public T GetTopScreen<T>() where T : class, IGuiScreen
        {
            // Searches from the top, so the nearest screen of type T wins even when it is not
            // current.
            IGuiScreen screen = this.screens.FirstOrDefault(s => s is T);

            return screen == null ? null : screen as T;
        }

        // Screen Changes:

        public IGuiScreen PopScreen(bool refreshPrevious = true)
        {
            // Requires a non-empty stack, because the log reads screens[0] before anything is
            // checked.
            UnityEngine.Debug.LogFormat("Popped Screen ({0}): Size: {1} -> {2}\n{3}",
                            this.screens[0].GetType().ToString(),
                            this.screens.Count,
                            this.screens.Count - 1,
                            this.ScreensToString());

            List<IGuiScreen> oldScreenBlock = this.GetTopBlock();
            float hideDuration = 0.0f;

            // Removes one screen from the top per block entry; all of them start hiding at once,
            // and the longest hide time decides when the whole block is destroyed.
            for (int i = 0; i < oldScreenBlock.Count; i++)
            {
                IGuiScreen top = this.screens[0];
                this.screens.RemoveAt(0);
                hideDuration = Math.Max(hideDuration, top.Hide(false));
            }

            StartCoroutine(this.DestroyScreensCoroutine(hideDuration, oldScreenBlock.ToArray()));

            // The uncovered block is shown at once when nothing needed hide time, otherwise only
            // after the hide finishes; in both cases it is pushed with reset false.
            if (this.Count > 0)
            {
                if (Mathf.Approximately(0.0f, hideDuration))
                {
                    // Re-pushing inserts nothing and hides nothing, because the last entry of
                    // GetTopToShow is screens[0].
                    this.PushScreen(this.GetTopToShow(), false, refreshPrevious);
                }
                else
                {
                    this.StartCoroutine(this.PushTopScreenCoroutine(hideDuration, refreshPrevious));
                }
            }

            return this.GetCurrentScreen();
        }

        public T SecureScreen<T>(bool reset = true, bool refresh = true, Action<T> beforeShow = null) where T : class, IGuiScreen
        {
            var top = GetCurrentScreen();

            // When T is already current, no new instance is made: beforeShow runs on it and the
            // existing top block is pushed again after any async initialization.
            if(top is T topT)
            {
                // T is already on top:
                beforeShow?.Invoke(topT);
                Action pushScreen = () => this.PushScreen(this.GetTopBlock(), reset, refresh);

                this.HandleAsyncInitialization(topT, pushScreen);
                

                return topT;
            }
            else
            {
                // T isn't on top, push it:
                return this.PushScreen<T>(reset, refresh, beforeShow);
            }
        }


        /// <summary>
        /// Block created by PushScreen&lt;T&gt; that is waiting to be pushed. CollectCustomData
        /// reads it, and PushScreen(List) clears it once that exact list is pushed.
        /// </summary>
        private List<IGuiScreen> pushingScreens = null;

        /**
         * @brief Pushes the screen, and tries to display it.
         */
        public T PushScreen<T>(bool reset = true, bool refresh = true, Action<T> beforeShow = null) where T : class, IGuiScreen
        {
            UnityDebug.LogMethod();
            // The requested screen is the last entry, after its subscreens. beforeShow runs right
            // after instantiation, before async jobs are added and before anything is shown.
            pushingScreens = InstantiateScreens<T>();
            List<IGuiScreen> block = pushingScreens;
            T screen = block.Last() as T;
            beforeShow?.Invoke(screen);
            Action pushScreen = () => this.PushScreen(block, reset, refresh);


            // The instance is returned even when the push waits for loading, so the caller may get
            // a screen that is not on the stack yet.
            this.HandleAsyncInitialization(screen, pushScreen);

            return screen;
        }

        /// <summary>
        /// This function is used to clear the screen stack and return to the bottom screen.
        /// </summary>
        /// <returns>The remaining screen. </returns>
        public IGuiScreen ResetScreenStack()
        {
            this.EventManager.TriggerEvent(EventManager.Event.OnSessionTerminated);

            if (this.headbox != null)
            {
                this.headbox.CanAppear = false;
            }

            bool playAudio = false;
            // Removes single screens until two remain, ignoring block boundaries. Only the first
            // removed screen gets Hide(true), later ones get Hide(false), and each is destroyed
            // after its own hide time.
            while (this.screens.Count > 2)
            {
                // remove directly
                IGuiScreen top = this.screens[0];
                this.screens.RemoveAt(0);

                float duration = top.Hide(!playAudio);

                this.StartCoroutine(this.DestroyScreensCoroutine(duration, new IGuiScreen[] { top }));

                playAudio = true;
            }

            // With exactly two left, the top is popped with refresh true; with one left, it is
            // shown directly. The stack must hold at least one screen, since Last() throws on an
            // empty list.
            if (this.screens.Count > 1)
            {
                 this.OnBack(null, true);
            }
            else
            {
                this.screens.Last().Show(false);
            }

            return this.screens.Last();
        }

        public T ResetScreenStackTo<T>(bool popLast = true, bool pushIfNotFound = true, bool refresh = true) where T : class, IGuiScreen
        {
            // popLast false stops popping at one remaining screen, even if T was not found.
            int popOffset = popLast ? 0 : 1;
            // Each OnBack pops a whole block, passing refresh as the payload. For a stack C, B, A
            // (top first) with T = A, C and B are popped and A is returned.
            while (this.screens.Count > popOffset && !(this.GetCurrentScreen() is T))
            {
                this.OnBack(this, refresh);
            }

            T result = null;
            // If T is still absent, it is pushed with reset false and returned directly, even when
            // popLast emptied the stack.
            if (!(this.GetCurrentScreen() is T) && pushIfNotFound)
            {
                return this.PushScreen<T>(false, refresh);
            }

            // Reached when T was found, or when it was not and pushIfNotFound is false, which
            // yields null.
            if (this.GetCurrentScreen() != null && (result = this.GetCurrentScreen() as T) != null)
            {
                return result;
            }

            return null;
        }

        // Screen actions:

        public void DismissScreen<T>() where T : class, IGuiScreen
        {
            if(screens.IsEmpty())
            {
                return;
            }

            // A current T is popped together with its block. A T deeper in the stack is removed
            // from the list and destroyed without being hidden.
            if(this.screens[0] is T)
            {
                this.OnBack(this, true);
            }
            else
            {
                int index = this.screens.IndexOf(s => s is T);

                if(index >= 0)
                {
                    var destroy = screens[index];
                    // Destruction happens inside the coroutine after its first yield, while the
                    // list entry is removed immediately.
                    StartCoroutine(this.DestroyScreensCoroutine(0.0f, destroy));

                    this.screens.RemoveAt(index);
                }
            }
        }


        // Other:

        private void OnScreenTransition(MonoBehaviour caller, Transition.ScreenTransition transition)
        {
            // The transition receives this controller and makes its own push or secure call; a
            // null transition is ignored.
            transition?.Invoke(this);
        }

        // Helpers:

        private void HandleAsyncInitialization(IGuiScreen screen, Action afterLoad)
        {
            // Screens without IAsyncInitialization, or whose AddAsyncJobs adds no jobs, run
            // afterLoad immediately.
            if(screen is IAsyncInitialization asyncinit)
            {
                bool beforeShow;
                var loadingTask = LoadingFactory.Create($"AsyncInit.{screen.GetScreenNameKey()}");
                // The out flag decides whether the push waits. True defers afterLoad to the task's
                // completion; false pushes now, while ProcessResult still runs when the jobs
                // finish.
                asyncinit.AddAsyncJobs(loadingTask, out beforeShow);

                if(loadingTask.Count > 0)
                {
                    loadingTask.SetOnComplete((c, _) =>
                    {
                        asyncinit.ProcessResult(c);

                        if(beforeShow)
                        {
                            afterLoad();
                        }
                    });

                    // The task is handed over through the StartLoading event rather than run here.
                    EventManager.TriggerEvent(EventManager.Event.StartLoading, this, loadingTask);

                    if(beforeShow)
                    {
                        return;
                    }
                }
            }

            afterLoad?.Invoke();
        }

        private IGuiScreen PushScreen(List<IGuiScreen> newBlock, bool reset = true, bool refresh = true)
        {
            IGuiScreen screen = newBlock.Last();

            List<IGuiScreen> oldBlock = null;
            // Everything currently active is marked for hiding only when the new top is not an
            // overlay and differs from the current top. Overlays leave the screens below them
            // visible, and re-pushing the current top hides nothing.
            if (this.screens.Count > 0 && !newBlock.Last().IsOverlay() && this.screens[0] != screen)
            {
                oldBlock = this.screens.Where(s => s.gameObject.activeInHierarchy).ToList();
            }

            // Add new Block first:
            newBlock.Where(s => !this.screens.Contains(s))
                    .ForEach(s => this.screens.Insert(0, s));

            // The insert above walks the block in order, so block [A, B, M] puts M, B, A on top of
            // the stack; screens already on the stack keep their place.
            float longestShowDuration = 0.0f;

            for (int i = 0; i < newBlock.Count(); i++)
            {
                IGuiScreen s = newBlock[i];
                s.MoveToTop();

                // Only the block's last screen receives the other entries as its preceding
                // screens; every other entry gets an empty list.
                var before = i == newBlock.Count - 1 ? newBlock.Take(newBlock.Count - 1) : new IGuiScreen[] { };
                var showDuration = s.Show(reset, refresh, before);

                longestShowDuration = Math.Max(longestShowDuration, showDuration); // take only the longest show duration for screens
            }

            if (oldBlock != null)
            {
                // Old screens stay visible until the slowest new screen has finished showing, and
                // are hidden immediately when no show time is needed.
                if (longestShowDuration > 0.0f)
                {
                    this.StartCoroutine(this.HideScreensInSeconds(oldBlock, longestShowDuration));

                }
                else
                {
                    this.HideScreens(oldBlock); // got replaced
                }
            }

            // Selection follows the block's last screen, even if it is an overlay.
            this.HandleInitialSelection(screen);

            if (this.menu != null)
            {
                // The menu follows the last non-overlay screen in the block. Null options hide the
                // menu; an empty array shows it without changing its options; a block of only
                // overlays leaves the menu as it is.
                IGuiScreen menuSupplier = newBlock.LastOrDefault(s => !s.IsOverlay());
                if (menuSupplier != null)
                {
                    GuiMenu.MenuOption[] options = menuSupplier.GetMenuOptions();

                    if (options == null)
                    {
                        this.menu.Hide();
                    }
                    else
                    {
                        if (options.Length > 0)
                        {
                            this.menu.SetOptions(options);
                        }

                        this.menu.Show(false);
                    }
                }
            }


            EventManager.TriggerEvent(EventManager.Event.OnScreenChanged, this, screen);
            UnityEngine.Debug.LogFormat("Pushed Screen ({0}): Size = {1}\n{2}", screen.GetType().ToString(), this.screens.Count, this.ScreensToString());

            // Clears the pending block only for this exact list, so re-pushes from pops or
            // SecureScreen leave it alone.
            if(newBlock == this.pushingScreens)
            {
                this.pushingScreens = null;
            }

            return screen;
        }

        private IEnumerator HideScreensInSeconds(IEnumerable<IGuiScreen> screens, float seconds)
        {
            yield return new WaitForSeconds(seconds);

            this.HideScreens(screens);

            yield return 0;
        }

        private void HideScreens(IEnumerable<IGuiScreen> screens)
        {
            foreach (IGuiScreen screen in screens)
            {
                screen.Hide(false);
            }
        }

        private void HandleInitialSelection(IGuiScreen topScreen)
        {
            // Clears the selection now and selects the new first selectable a frame later. Because
            // selectMe is shared, a push before then replaces the pending choice, or cancels it
            // when that screen has no selectable.
            EventSystem.current?.SetSelectedGameObject(null);
            Selectable first = topScreen.GetFirstSelectable();
            this.selectMe = first;

            if (first != null)
            {
                this.StartNextFrame(() => { this.SelectNewestCandidate(); });
            }
        }

        private object ScreensToString()
        {
            // Reverse<IGuiScreen> binds to Enumerable.Reverse, which leaves the list untouched
            // instead of reversing it in place, so the log reads bottom to top.
            return this.screens.Reverse<IGuiScreen>().BuildString(s => s.GetType().Name, " -> ");
        }

        private IGuiScreen PushScreen(IGuiScreen screen, bool reset = true, bool refresh = true)
        {
            return this.PushScreen(
                                        new List<IGuiScreen>()
                                        {
                                            screen
                                        },
                                        reset,
                                        refresh);
        }

        private List<IGuiScreen> InstantiateScreens<T>() where T : class, IGuiScreen
        {
            var result = new List<IGuiScreen>();

            IGuiScreen screen = InstantiateScreen<T>();

            // Subscreens come first and the requested screen last, the order PushScreen(List)
            // needs to put the requested screen on top.
            var subscreens = screen.RequiredSubscreens();
            if (subscreens != null)
            {
                IEnumerable<IGuiScreen> instantiatedSubscreens = subscreens.Select(InstantiateScreen);

                result.AddRange(instantiatedSubscreens);
            }
            result.Add(screen);

            return result;
        }

        private T InstantiateScreen<T>() where T : class, IGuiScreen
        {
            return this.InstantiateScreen(typeof(T)) as T;
        }

        private IGuiScreen InstantiateScreen(Type type)
        {
            IGuiScreen screen = this.ScreenFactory.Create(type);
            // New screens start inactive, so they stay hidden until Show and are not picked up as
            // active screens to hide.
            screen.gameObject.SetActive(false);
            screen.Construct(this);
            // worldPositionStays false keeps the screen's local transform values under the
            // controller.
            screen.transform.SetParent(this.gameObject.transform, false);

            return screen;
        }

        private List<IGuiScreen> GetTopBlock()
        {
            if (this.screens.IsEmpty())
            {
                return new List<IGuiScreen>();
            }

            // Block = Screen + Subscreens
            List<IGuiScreen> oldBlock = new List<IGuiScreen>() { this.screens[0] };
            // Owner plus the subscreens below it, reversed into push order: stack M, B, A gives
            // [A, B, M].
            oldBlock.AddRange(this.GetSubscreens(oldBlock.Last()));
            oldBlock.Reverse();

            return oldBlock;
        }

        private List<IGuiScreen> GetTopToShow()
        {
            if (this.screens.IsEmpty())
            {
                return new List<IGuiScreen>();
            }

            List<IGuiScreen> newBlock = new List<IGuiScreen>() { this.screens[0] };
            // Walks down through overlays to the first non-overlay screen. For stack O, M, S,
            // where M requires one subscreen, the result is [S, M, O].
            while (newBlock.Last().IsOverlay())
            {
                newBlock.Add(this.screens[newBlock.Count]);
            }

            // Block = Screen + Subscreens
            newBlock.AddRange(this.GetSubscreens(newBlock.Last()));
            newBlock.Reverse();

            return newBlock;
        }

        private IEnumerable<IGuiScreen> GetSubscreens(IGuiScreen ofScreen)
        {
            List<IGuiScreen> result = new List<IGuiScreen>();

            var subs = ofScreen.RequiredSubscreens();

            if (subs != null && subs.Count() > 0)
            {
                // Relies on the push layout, in which an owner's subscreens occupy the entries
                // right after it; that many entries are taken without checking their types.
                int subIndex = this.screens.IndexOf(s => s == ofScreen) + 1;

                for (int i = 0; i < subs.Count(); i++)
                {
                    IGuiScreen sub = this.screens.ElementAt(subIndex);
                    result.Add(sub);
                    subIndex++;
                }
            }

            return result; // Identity with Input if no subs
        }

        private void SelectNewestCandidate()
        {
            if (this.selectMe != null && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(this.selectMe.gameObject);
                this.selectMe = null;
            }
        }

        // Coroutines:
        private IEnumerator DestroyScreensCoroutine(float delay, params IGuiScreen[] toDestroy)
        {
            // params lets callers pass a single screen or an array.
            yield return new WaitForSeconds(delay);

            foreach (IGuiScreen screen in toDestroy)
            {
                Destroy(screen.gameObject);
            }

            yield return 0;
        }

        private IEnumerator PushTopScreenCoroutine(float delay, bool refresh)
        {
            yield return new WaitForSeconds(delay);

            // Reads the stack when the delay ends, so changes made during the wait are reflected.
            this.PushScreen(this.GetTopToShow(), false, refresh);

            yield return 0;
        }

        // Events:
        private void OnBack(MonoBehaviour source, object payload)
        {
            bool refreshPrevious = true;
            // A bool payload sets refreshPrevious; a null or non-bool payload keeps true.
            if (payload != null && payload is bool)
            {
                refreshPrevious = (bool)payload;
            }

            this.PopScreen(refreshPrevious);
        }
    }
}
