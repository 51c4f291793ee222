/*
 * Builds a multi-tab form screen from a declarative description and gives callers keyed access to
 * the widgets it creates. A caller fills a Config with WizardTab objects, each holding rows of
 * component descriptions for a center area and optional left and right side areas, and passes it
 * to Initialize. Initialize rebuilds the whole view, creating one content container per tab,
 * creating each component through the injected factory and registering it in a key-to-GameObject
 * dictionary. Later lookups, text setters and destroy calls all go through that dictionary. Switch
 * components show or hide other registered components by key, and tab changes drive which side
 * panels are visible and which selectable gets focus.
 */
using SytaRen.Web;
using Newtonsoft.Json;
using Zenject;
using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using static DG.Tweening.DOTweenModuleUI;
using System.Linq;
using System.Collections.Generic;
using System;
using SytaRen.Unity;
using SmartLocalization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace SytaRen.Screen.Wizard
{
    /// <summary>
    /// Screen that turns a GuiWizard.Config into live UI; Initialize must run before the component
    /// API is used, because tabContents and components are null until then.
    /// </summary>
    public class GuiWizard : GuiScreen, IInitializable<GuiWizard.Config>
    {

        /// <summary>
        /// Receives wizard lifecycle callbacks; replaced on every Initialize, and the completion
        /// listener reads this field when it fires, so the latest controller gets the call.
        /// </summary>
        public IWizardController controller;
        [Inject]
        public SytaRen.Web.IServerAPI Server { get; set; }
        [Inject]
        public WizardComponentFactory CompFactory { get; set; }
        [Inject]
        public SytaRen.Unity.IUnityRunner Runner { get; set; }

        /// <summary>
        /// Handles tab switching, the next/complete buttons and completion; its Tabs array is
        /// rebuilt by Initialize with one entry per config tab.
        /// </summary>
        [SerializeField] private WizardController wizard = null;
        [SerializeField] private RectTransform contentArea = null;
        [SerializeField] private RectTransform contentSideArea = null;
        [SerializeField] private RectTransform contentSideAreaRight = null;
        [SerializeField] private TMP_Text header = null;
        [SerializeField] private Button dismissButton = null;

        /// <summary>
        /// Returned by IsOverlay; defaults to true.
        /// </summary>
        public bool IsWizardOverlay { get; set; } = true;

        /// <summary>
        /// Invoked after the global OnBack event when the dismiss button is pressed; Initialize
        /// clears its listeners, so subscribers must re-register after each Initialize.
        /// </summary>
        public UnityEvent OnDismissClicked { get; } = new UnityEvent();

        /// <summary>
        /// Per-tab center containers; index i matches wizard.Tabs[i] and config tab i, and
        /// GetFirstSelectable and DestroyWizardComponentsAfter look up tabs through it.
        /// </summary>
        public List<RectTransform> tabContents = null;
        public List<RectTransform> tabSideContentsLeft = null;
        public List<RectTransform> tabSideContentsRight = null;

        /// <summary>
        /// Maps each component key to its created GameObject, switches included; horizontal row
        /// containers are not registered here. Rebuilt empty by every Initialize.
        /// </summary>
        public Dictionary<string, GameObject> components = null;

        public class WizardEvent : UnityEvent<GuiWizard> { }

        // Config class used by GuiWizard.Initialize
        public class Config
        {
            public string HeaderText { get; set; }

            /// <summary>
            /// Write-only: assigning a localization key resolves it right away and stores the
            /// result in HeaderText, so a later HeaderText assignment replaces it.
            /// </summary>
            public string HeaderTextKey
            {
                set
                {
                    this.HeaderText = LanguageManager.Instance.GetTextValue(value);
                }
            }

            public string CompleteButtonText { get; set; }

            public string CompleteButtonTextKey
            {
                set
                {
                    this.CompleteButtonText = LanguageManager.Instance.GetTextValue(value);
                }
            }

            public IWizardController WizardController { get; set; }

            /// <summary>
            /// Tab order here is the order of wizard tabs, and tab i is built into tabContents[i].
            /// </summary>
            public List<GuiWizard.WizardTab> Tabs { get; private set; }

            /// <summary>
            /// Tabs starts empty; every tab must be added through the Add methods before the config
            /// is passed to Initialize.
            /// </summary>
            public Config(IWizardController controller)
            {
                this.WizardController = controller;
                this.Tabs = new List<GuiWizard.WizardTab>();
            }

            public GuiWizard.WizardTab AddTab(string tabText)
            {
                WizardTab newTab = new WizardTab(tabText);
                Tabs.Add(newTab);
                return newTab;
            }

            /// <summary>
            /// Inserting at index 0 shifts every existing tab up by one, so indices used with
            /// RemoveTab or SetTabEnabled change.
            /// </summary>
            public GuiWizard.WizardTab AddTabFirst(string tabText)
            {
                WizardTab newTab = new WizardTab(tabText);
                Tabs.Insert(0, newTab);
                return newTab;
            }

            public void RemoveTab(int index)
            {
                Tabs.RemoveAt(index);
            }

            /// <summary>
            /// Adds the other config's WizardTab objects themselves, not copies, so later edits
            /// through either config affect both.
            /// </summary>
            public void AddTabs(Config otherConfig)
            {
                this.Tabs.AddRange(otherConfig.Tabs);
            }
        }

        // Models a List of components! WOAH!
        public class WizardTab
        {
            public string Text { get; private set; }

            /// <summary>
            /// Each inner list is one visual row: a single entry is placed directly in the tab,
            /// while several entries share a horizontal layout.
            /// </summary>
            public List<List<GuiWizard.IWizComponent>> Components { get; private set; }
            public List<List<GuiWizard.IWizComponent>> SideComponentsLeft { get; private set; }
            public List<List<GuiWizard.IWizComponent>> SideComponentsRight { get; private set; }

            public WizardTab(string text)
            {
                this.Text = text;
                this.Components = new List<List<GuiWizard.IWizComponent>>();
                this.SideComponentsLeft = new List<List<GuiWizard.IWizComponent>>();
                this.SideComponentsRight = new List<List<GuiWizard.IWizComponent>>();
            }

            /// <summary>
            /// Appends a new one-component row at the bottom of the center area.
            /// </summary>
            public SimpleComponent AddComponent(string key, GuiWizard.WizComponentType type)
            {
                SimpleComponent component = new SimpleComponent(key, type);
                this.Components.Add(new List<GuiWizard.IWizComponent>() { component });
                return component;
            }

            /// <summary>
            /// Finds the row holding referenceKey in any area and inserts a new row right after it.
            /// Example: center rows [[a],[b,c]] with reference "b" and key "d" become
            /// [[a],[b,c],[d]]. If the reference key is not found, nothing is added and null is
            /// returned.
            /// </summary>
            public SimpleComponent AddComponentAfter(string referenceKey, string key, GuiWizard.WizComponentType type)
            {
                SimpleComponent component = new SimpleComponent(key, type);
                var tuple = IndexOfComponent(referenceKey);
                if (tuple != null)
                {
                    var list = tuple.Item1;
                    int index = tuple.Item2;
                    list.Insert(index + 1, new List<GuiWizard.IWizComponent>() { component });
                    return component;
                }
                return null;
            }

            public enum Position { Center, Left, Right };
            /// <summary>
            /// The modes count sets the size of the switch's per-mode key lists; the component keys
            /// each mode shows are added afterwards with AddComponentRef.
            /// </summary>
            public GuiWizard.SwitchComponent AddSwitch(string key, int modes)
            {
                SwitchComponent component = new SwitchComponent(key, modes);
                this.Components.Add(new List<GuiWizard.IWizComponent>() { component });
                return component;
            }

            public GuiWizard.SwitchComponent AddSwitchAfter(string referenceKey, string key, int tabs)
            {
                SwitchComponent component = new SwitchComponent(key, tabs);
                var tuple = IndexOfComponent(referenceKey);
                if (tuple != null)
                {
                    var list = tuple.Item1;
                    int index = tuple.Item2;
                    list.Insert(index + 1, new List<GuiWizard.IWizComponent>() { component });
                    return component;
                }
                return null;
            }

            /// <summary>
            /// Appends a one-component row to the area chosen by pos; Center is the same list used
            /// by AddComponent.
            /// </summary>
            public GuiWizard.SimpleComponent AddSideComponent(Position pos, string key, GuiWizard.WizComponentType type)
            {
                SimpleComponent component = new SimpleComponent(key, type);
                List<List<GuiWizard.IWizComponent>> list = null;
                switch (pos)
                {
                    case Position.Center:
                        list = Components;
                        break;
                    case Position.Left:
                        list = SideComponentsLeft;
                        break;
                    case Position.Right:
                        list = SideComponentsRight;
                        break;
                }
                list.Add(new List<IWizComponent>() { component });
                return component;
            }

            /// <summary>
            /// Adds the component to the same row as referenceKey, so the row is laid out
            /// horizontally. Example: rows [[a],[b]] with reference "a" and key "e" become
            /// [[a,e],[b]]. Returns null and adds nothing when the reference key is not found.
            /// </summary>
            public SimpleComponent AddComponentNextTo(string referenceKey, string key, GuiWizard.WizComponentType type)
            {
                SimpleComponent component = new SimpleComponent(key, type);
                var tuple = IndexOfComponent(referenceKey);
                if (tuple != null)
                {
                    var list = tuple.Item1;
                    int index = tuple.Item2;
                    list[index].Add(component);
                    return component;
                }
                return null;
            }

            /// <summary>
            /// Searches center, then left, then right, stopping at the first row that contains the
            /// key, so a key present in several areas resolves to the earliest of these. A negative
            /// index from the search means no match; if no area matches, null is returned.
            /// </summary>
            private Tuple<List<List<IWizComponent>>, int> IndexOfComponent(string key)
            {
                int index = Components.IndexOf((l) => { return l.Any((c) => c.Key == key); });
                if (index >= 0)
                {
                    return new Tuple<List<List<IWizComponent>>, int>(Components, index);
                }
                else
                {
                    index = SideComponentsLeft.IndexOf((l) => { return l.Any((c) => c.Key == key); });
                    if (index >= 0)
                    {
                        return new Tuple<List<List<IWizComponent>>, int>(SideComponentsLeft, index);
                    }
                    else
                    {
                        index = SideComponentsRight.IndexOf((l) => { return l.Any((c) => c.Key == key); });
                        if (index >= 0)
                        {
                            return new Tuple<List<List<IWizComponent>>, int>(SideComponentsRight, index);
                        }
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Kinds of component the factory can create; Switch is used only by SwitchComponent, which
        /// sets it itself.
        /// </summary>
        public enum WizComponentType { Header, Input, Dropdown, BookSelector, Toggle, Spinner, HelpModesSelector, Search, Table, Hint, SimpleSelector, DateSelector, Button, BookInfo, Switch, InputMultiLine };

        public interface IWizComponent
        {
            string Key { get; }
            WizComponentType Type { get; }
        }

        public class SimpleComponent : IWizComponent
        {
            public string Key { get; private set; }
            public WizComponentType Type { get; private set; }

            public SimpleComponent(string key, WizComponentType type)
            {
                this.Key = key;
                this.Type = type;
            }
        }

        /// <summary>
        /// Describes a switch whose selected mode decides which other components, named by key, are
        /// active.
        /// </summary>
        public class SwitchComponent : IWizComponent
        {
            public string Key { get; private set; }
            /// <summary>
            /// One key list per mode; a key listed under mode i is active only while the switch
            /// value is i.
            /// </summary>
            public List<string>[] Components { get; private set; }

            public WizComponentType Type { get; } = WizComponentType.Switch;

            public SwitchComponent(string key, int modes)
            {
                this.Key = key;

                // Modes can have differing numbers of Components
                //   But all possible selections between the modes should be fully represented
                this.Components = new List<string>[modes];
                for (int i = 0; i < modes; i++)
                {
                    Components[i] = new List<string>();
                }
            }

            /// <summary>
            /// mode must lie in 0 to modes-1, since it indexes the array built in the constructor.
            /// </summary>
            public void AddComponentRef(int mode, string componentKey)
            {
                this.Components[mode].Add(componentKey);
            }

        }

        /// <summary>
        /// Guards against attaching the button and tab listeners twice, since Start runs both from
        /// Initialize and from Unity.
        /// </summary>
        private bool isStarted = false;

        /// <summary>
        /// Called directly by Initialize so listeners exist even if Unity has not started the
        /// object yet; a later Unity call is then skipped by the flag.
        /// </summary>
        private void Start()
        {
            if (!isStarted)
            {
                this.dismissButton.onClick.AddListener(DismissWizard);
                this.wizard.OnCompleted.AddListener(() => controller.OnWizardCompleted(this));
                this.wizard.onTabChanged.AddListener(ToggleWizardSideContent);
                // Select the first selectable when we change tabs
                // this is necessary because the Wizard switch uses the Value of the switch on start
                // to decide which tab it starts on
                this.wizard.onTabChanged.AddListener(SelectFirstSelectable);
                this.wizard.SetNextText(LanguageManager.Instance.GetTextValue("wizard.next"));
                this.isStarted = true;
            }

        }

        /// <summary>
        /// Raises the global back event before notifying OnDismissClicked subscribers.
        /// </summary>
        private void DismissWizard()
        {
            this.EventManager.TriggerEvent(global::EventManager.Event.OnBack);
            this.OnDismissClicked.Invoke();
        }

        private void Update()
        {
        }

        /// <summary>
        /// Tears down any previous build and rebuilds everything from the config, so the same
        /// screen can be shown again with a different wizard. The stack trace scope labels errors
        /// with the controller's type name, or "[None]" when there is no controller.
        /// </summary>
        public void Initialize(GuiWizard.Config wizConfig)
        {
            using (DRASATORRaygun.SetStackTraceInfo(
                "Initialize(GuiWizard+Config config)",
                $"Initialize(GuiWizard.Config.{wizConfig.WizardController?.GetType()?.Name ?? "[None]"})"))
            {

                // Must come first so the tab-change listeners are attached before the SelectTab
                // call below fires them.
                Start();

                this.wizard.SetDirty();


                // Removes dismiss subscribers left from an earlier use; the dismiss button's own
                // listener from Start is kept.
                this.OnDismissClicked.RemoveAllListeners();

                // remove old instantiated objects
                this.contentArea.transform.Clear();
                // Old containers are removed before the lists and dictionary are replaced, so no
                // earlier components remain reachable.
                this.contentSideArea.transform.Clear();
                this.contentSideAreaRight.transform.Clear();

                // New lists and dictionary per call, so keys from a previous configuration cannot
                // collide with this one.
                this.tabContents = new List<RectTransform>();
                this.tabSideContentsLeft = new List<RectTransform>();
                this.tabSideContentsRight = new List<RectTransform>();
                this.components = new Dictionary<string, GameObject>();

                // Set Data
                this.SetHeaderText(wizConfig.HeaderText);
                this.SetCompleteButtonText(wizConfig.CompleteButtonText);

                // Set before any component is created, since the completion listener and the calls
                // at the end of this method use it.
                this.controller = wizConfig.WizardController;
                // Instantiate content
                this.wizard.Tabs = new TabController.TabGroup[wizConfig.Tabs.Count];
                // First pass creates one container per tab in each area; a side container is
                // created only for tabs that have side rows, and the center container becomes the
                // tab's page in the wizard.
                for (int i = 0; i < this.wizard.Tabs.Length; i++)
                {
                    // Tab containers are created from the same prefab path for center and side
                    // areas.
                    RectTransform createdTabContent = UnityExtensions.InstantiatePrefab<RectTransform>(this, "Instantiate/Wizard/WizardTab");
                    tabContents.Set(i, createdTabContent);
                    createdTabContent.transform.SetParent(contentArea.transform, false);
                    this.wizard.Tabs[i] = new TabController.TabGroup { name = wizConfig.Tabs[i].Text, tab = this.tabContents[i] };
                    // Tabs without left rows get no left container.
                    if (wizConfig.Tabs[i].SideComponentsLeft.Count > 0)
                    {
                        // same procedure for the side tabs
                        RectTransform createdTabSideContentLeft = UnityExtensions.InstantiatePrefab<RectTransform>(this, "Instantiate/Wizard/WizardTab");
                        tabSideContentsLeft.Set(i, createdTabSideContentLeft);
                        createdTabSideContentLeft.transform.SetParent(contentSideArea.transform, false);
                    }
                    if (wizConfig.Tabs[i].SideComponentsRight.Count > 0)
                    {
                        // same procedure for the side tabs
                        RectTransform createdTabSideContentRight = UnityExtensions.InstantiatePrefab<RectTransform>(this, "Instantiate/Wizard/WizardTab");
                        tabSideContentsRight.Set(i, createdTabSideContentRight);
                        createdTabSideContentRight.transform.SetParent(contentSideAreaRight.transform, false);
                    }
                }
                // Second pass fills the containers row by row, in config order, which is also the
                // keyboard navigation order.
                for (int i = 0; i < wizConfig.Tabs.Count; i++)
                {
                    // add to the tab hierarchy
                    foreach (List<IWizComponent> rowData in wizConfig.Tabs[i].Components)
                    {
                        AddWizardHorizontalComponents(this.tabContents[i], rowData);
                    }
                    // add to the left tab side hierarchy
                    foreach (List<IWizComponent> rowData in wizConfig.Tabs[i].SideComponentsLeft)
                    {
                        AddWizardHorizontalComponents(this.tabSideContentsLeft[i], rowData);
                    }
                    // add to the right tab side hierarchy
                    foreach (List<IWizComponent> rowData in wizConfig.Tabs[i].SideComponentsRight)
                    {
                        AddWizardHorizontalComponents(this.tabSideContentsRight[i], rowData);
                    }
                }

                // set tab to the first tab
                this.wizard.SelectTab(0);

                // Reset Switch components
                //     Often times wizards designate an initial tab to open based on a switch toggle
                //     But we need to be able to reset those switches for when a wizard is shown a second time
                this.components.Where((kv) => kv.Value.GetComponent<Switch>() != null).Select((kv) => kv.Value.GetComponent<Switch>()).ForEach((s) => s.Value = 0);

                // Runs after tabs, components and switch reset exist, so the controller can look
                // up and adjust components by key.
                this.controller.OnWizardConfigured(this);

                // The controller may supply a coroutine to run once the wizard is ready; it is
                // started on the injected runner's MonoBehaviour, and a null routine is skipped.
                var routine = this.controller.OnWizardReadyCoroutine(this);
                if (routine != null)
                {
                    this.Runner.GetMono().StartCoroutine(routine);
                }
            }
        }

        /// <summary>
        /// Links two selectables both ways for keyboard and gamepad moves: down or right goes from
        /// first to second, up or left goes back. Navigation is a struct, so each copy is edited
        /// and assigned back; editing first.navigation in place would change nothing.
        /// </summary>
        private void ConnectNavigation(Selectable first, Selectable second)
        {
            var nav1 = first.navigation;
            var nav2 = second.navigation;

            nav1.mode = Navigation.Mode.Explicit;
            nav2.mode = Navigation.Mode.Explicit;

            nav1.selectOnDown = second;
            nav1.selectOnRight = second;

            nav2.selectOnUp = first;
            nav2.selectOnLeft = first;

            first.navigation = nav1;
            second.navigation = nav2;
        }

        public void SetHeaderText(string text)
        {
            this.header.SetTextSafe(text);
        }

        public void SetCompleteButtonText(string text)
        {
            this.wizard.SetCompletedText(text);
        }

        /////////////////////////////////////////////////////
        // COMPONENT API
        /////////////////////////////////////////////////////

        public bool HasWizardComponent(string key)
        {
            // Null or empty keys count as absent without touching the dictionary.
            if (string.IsNullOrEmpty(key))
                return false;
            return components.ContainsKey(key);
        }

        /// <summary>
        /// Returns null and logs the key together with every registered key when the key is
        /// unknown.
        /// </summary>
        public GameObject GetWizardComponent(string key)
        {
            if (HasWizardComponent(key))
            {
                return components[key];
            }
            else
            {
                // Issue a warning
                UnityEngine.Debug.LogWarningFormat("Unable to find Wizard component: \"{0}\"\nComponents are: {1}", key, GetComponentsString());
            }
            return null;
        }

        /// <summary>
        /// Assumes the key names a registered component carrying a Switch.
        /// </summary>
        public int GetSwitchValue(string key)
        {
            return this.GetWizardComponent<Switch>(key).Value;
        }

        /// <summary>
        /// Looks for T on the component's own GameObject first, then in its children, so a wrapper
        /// prefab still resolves. Each failure case logs its own warning and returns null.
        /// </summary>
        public T GetWizardComponent<T>(string key) where T : UnityEngine.MonoBehaviour
        {
            GameObject component = GetWizardComponent(key);
            if (component != null)
            {
                T item = component.GetComponent<T>();
                if (item == null)
                {
                    item = component.GetComponentInChildren<T>();
                }
                if (item != null)
                    return item;
                else
                {
                    UnityEngine.Debug.LogWarningFormat("No unity component of type {0} attached to WizardComponent with key = \"{1}\"", typeof(T).FullName, key);
                }
            }
            else
            {
                UnityEngine.Debug.LogWarningFormat("No WizardComponent with key = \"{0}\"", key);
            }
            return default(T);
        }

        /// <summary>
        /// Assumes the key names a component with a TMP_InputField on it or below it.
        /// </summary>
        public string GetWizardInputText(string inputComponentKey)
        {
            var tmpInput = GetWizardComponent<TMP_InputField>(inputComponentKey);
            return tmpInput.text;
        }

        ////////////////////////////////////////////
        // Value Setters
        ///////////////////////////////////////////

        public void SetTabEnabled(int index, bool isEnabled)
        {
            this.wizard.SetTabEnabled(index, isEnabled);
        }

        /// <summary>
        /// Resolves the localization key first and only warns when the result is empty; that empty
        /// value is still written to the text.
        /// </summary>
        public void SetComponentText(string componentKey, string textLocalizationKey)
        {
            string text = LanguageManager.Instance.GetTextValue(textLocalizationKey);
            if (string.IsNullOrEmpty(text))
            {
                UnityEngine.Debug.LogWarningFormat("Unable to find Localization (key=\"{0}\") value for WizardComponent", textLocalizationKey);
            }
            var tmp = GetWizardComponent<TMP_Text>(componentKey);
            if (tmp != null)
            {
                tmp.text = text;
            }
        }

        /// <summary>
        /// The localized array is passed straight to the switch; one entry per mode is what the
        /// switch is given to label.
        /// </summary>
        public void SetSwitchTextArray(string componentKey, string textLocalizationArrayKey)
        {
            this.GetWizardComponent<Switch>(componentKey).SetText(LanguageManager.Instance.GetTextArray(textLocalizationArrayKey));
        }

        /// <summary>
        /// Adds one component as a new row at the end of tab's center container after Initialize,
        /// registering its key like any other; tab must be a valid tabContents index.
        /// </summary>
        public GameObject CreateWizardComponent(int tab, string key, GuiWizard.WizComponentType compType)
        {
            GuiWizard.IWizComponent comp = new SimpleComponent(key, compType);
            return AddWizardComponent(this.tabContents[tab], comp);
        }

        /// <summary>
        /// The key is removed from the dictionary at once, while Unity destroys the GameObject at
        /// the end of the frame, so HasWizardComponent turns false immediately.
        /// </summary>
        public void DestroyWizardComponent(string key)
        {
            GameObject go = GetWizardComponent(key);
            if (go != null)
            {
                // Unity defers the actual destruction, so the object may still be seen in the
                // hierarchy during this frame.
                Destroy(go);
                components.Remove(key);
            }
        }

        /// <summary>
        /// Removes every component placed after the given one in the same center tab. It finds the
        /// tab whose direct children include the component, takes each later sibling by sibling
        /// index and maps it back to its key by searching the dictionary values.
        /// </summary>
        public void DestroyWizardComponentsAfter(string key)
        {
            // The component must be a direct child of a center tab container for the tab search
            // below to find it.
            GameObject go = GetWizardComponent(key);
            // Get tab that contains this gameobject
            int tabIndex = tabContents.IndexOf((rt) => { return rt.GetChildren().Any((t) => t.gameObject == go); });
            // The Wizard row containing this gameobject is located after the gameobjects sibling index
            int goIndex = go.transform.GetSiblingIndex();
            // Keys are gathered into an array before any destruction, so removing entries does not
            // disturb the dictionary search.
            string[] keysToDestroy = tabContents[tabIndex].GetChildren().Where((t) => t.GetSiblingIndex() > goIndex).Select((t) => components.First((kv) => kv.Value == t.gameObject).Key).ToArray();
            foreach (string k in keysToDestroy)
            {
                DestroyWizardComponent(k);
            }
        }

        /////////////////////////////////////////////////////
        // END COMPONENT API
        /////////////////////////////////////////////////////

        public void Complete()
        {
            this.wizard.Complete();
        }

        /// <summary>
        /// Adds the wizard controller's runtime type name to the collected data; it is null when
        /// the field is unset.
        /// </summary>
        public override void CollectCustomData(DataCollector data)
        {
            base.CollectCustomData(data);
            data["WizardType"] = this.wizard?.GetType()?.Name;
        }

        /// <summary>
        /// Uses the currently selected tab's center container and skips selectables whose
        /// navigation is set to None; returns null before Initialize has built any tabs.
        /// </summary>
        public override Selectable GetFirstSelectable()
        {
            if (this.tabContents != null && this.tabContents.Count > 0)
            {
                return this.tabContents[this.wizard.GetSelectedTab()].gameObject.GetSubclassComponentsInDescendants<Selectable>().FirstOrDefault((s) => s.navigation.mode != Navigation.Mode.None);
            }
            else
                return null;
        }

        public override GuiMenu.MenuOption[] GetMenuOptions()
        {
            return new GuiMenu.MenuOption[] { GuiMenu.MenuOption.Logout, GuiMenu.MenuOption.Exit };
        }

        public override string GetScreenNameKey()
        {
            return "screen.wizard";
        }

        /// <summary>
        /// Deactivates immediately whatever the flag, and returns 0 as the animation length.
        /// </summary>
        public override float Hide(bool immediately)
        {
            // Actually We currently don't have show and hide animations for the wizard
            this.gameObject.SetActive(false);
            return 0;
        }

        public override bool IsOverlay()
        {
            return IsWizardOverlay;
        }

        public override void SetNextNavigation(Selectable next)
        {
            return;
        }

        /// <summary>
        /// Without reset, the current tab and component values are kept, so returning to the screen
        /// keeps its state; reset jumps back to the first tab.
        /// </summary>
        public override float Show(bool reset, bool refresh, IEnumerable<IGuiScreen> subscreens)
        {
            this.gameObject.SetActive(true);

            // set tab to the first tab if the Reset flag is true, else dont. This allows back-ing into screens while preserving state
            if (reset)
            {
                this.wizard.SelectTab(0);
            }

            return 0;
        }

        ////////////////////////////////////////
        // Private Methods
        ///////////////////////////////////////

        // if side comps are present, then there should be a side comp section per tab section, even if some are empty
        private void ToggleWizardSideContent(int index)
        {
            // Activates only the side container for the selected tab and hides the others; null
            // entries are skipped.
            for (int i = 0; i < this.tabSideContentsLeft.Count; i++)
            {
                RectTransform sideContent = this.tabSideContentsLeft[i];
                if (sideContent != null)
                {
                    sideContent.gameObject.SetActive(i == index);
                }
            }

            for (int i = 0; i < this.tabSideContentsRight.Count; i++)
            {
                RectTransform sideContent = this.tabSideContentsRight[i];
                if (sideContent != null)
                {
                    sideContent.gameObject.SetActive(i == index);
                }
            }
        }

        /// <summary>
        /// Hooked to tab changes so focus moves into the newly shown tab; nothing happens when
        /// there is no selectable.
        /// </summary>
        private void SelectFirstSelectable(int index)
        {
            this.GetFirstSelectable()?.Select();
        }

        // returns the row parent GameObject added
        private GameObject AddWizardHorizontalComponents(Transform parent, List<GuiWizard.IWizComponent> wizRow)
        {
            // dont bother parenting, we dont need an HLayout for a single element
            if (wizRow.Count == 1)
            {
                // A single-item row is parented straight to the tab, with no layout wrapper.
                return AddWizardComponent(parent, wizRow.First());
            }
            else
            {
                // Create WizRow Parent and instantiate children
                var row = new GameObject("WizardHorizontal");
                // Children keep their own sizes and align left instead of stretching to fill the
                // row.
                var layout = row.SecureComponent<HorizontalLayoutGroup>();
                layout.childAlignment = TextAnchor.MiddleLeft;
                layout.childForceExpandWidth = false;
                layout.childForceExpandHeight = false;
                row.transform.SetParent(parent, false);
                // Instantiate and add column items
                for (int i = 0; i < wizRow.Count; i++)
                {
                    var col = wizRow[i];
                    // instantiate row component
                    var createdComp = AddWizardComponent(row.transform, col);
                    // the first, or leftmost (col == 0) row should get that row's leftover space
                    if (i == 0)
                    {
                        // A huge flexible width makes the first column take nearly all spare row
                        // width, pushing the later columns to the right.
                        createdComp.SecureComponent<LayoutElement>().flexibleWidth = 99999;
                    }
                }
                return row;

            }
        }

        // the parent of this added component should already be setup so as not to need to make any transform changes when instantiating this component
        private GameObject AddWizardComponent(Transform parent, GuiWizard.IWizComponent wizComp)
        {
            // Creation also registers the key in components, before navigation and parenting.
            GameObject createdComp = InstantiateComponent(wizComp);
            // Hooks up navigation from the last selectable already under the parent to the new one,
            // so the first selectable may also be buried in a horizontal layout
            var selectable = createdComp.GetSubclassComponent<Selectable>();
            if (selectable != null)
            {
                // Navigation is linked before the new object is parented, so it is not found as
                // its own predecessor; the last existing child with a selectable becomes the
                // previous link.
                var previous = parent.GetChildren().Select((t) => t.gameObject.GetSubclassComponent<Selectable>()).Where((s) => s != null).Reverse().FirstOrDefault();
                if (previous != null)
                {
                    this.ConnectNavigation(previous, selectable);
                }
            }
            // worldPositionStays is false so the component keeps its prefab layout values under
            // the new parent.
            createdComp.transform.SetParent(parent, false);
            return createdComp;
        }

        /// <summary>
        /// Dispatches on the runtime class; any other IWizComponent implementation only logs a
        /// warning and returns null.
        /// </summary>
        private GameObject InstantiateComponent(GuiWizard.IWizComponent comp)
        {
            if (comp is GuiWizard.SimpleComponent)
            {
                return InstantiateSimpleComp(comp as GuiWizard.SimpleComponent);
            }
            else if (comp is GuiWizard.SwitchComponent)
            {
                return InstantiateSwitchComp(comp as GuiWizard.SwitchComponent);
            }
            UnityEngine.Debug.LogWarningFormat("Unable to instantiate Wizard component of type {0} with key \"{1}\"", comp.GetType(), comp.Key);
            return null;
        }

        /// <summary>
        /// Registers the switch under its key, sizes it to the number of modes, then hooks
        /// visibility of the referenced components to its value.
        /// </summary>
        private GameObject InstantiateSwitchComp(GuiWizard.SwitchComponent switchComponent)
        {
            GameObject goSwitch = CompFactory.Create(switchComponent);
            Switch sw = goSwitch.GetComponent<Switch>();
            // Switch size equals the modes count given to SwitchComponent.
            sw.SetSize(switchComponent.Components.Length);
            this.components.Add(switchComponent.Key, sw.gameObject);

            // Keys are resolved each time the value changes, so referenced components may be
            // created after the switch, even in later rows.
            sw.onSwitchChanged.AddListener(
                (i) =>
                {
                    // Example: modes [["x"],["y","z"]] with new value 1 hides x and shows y and z.
                    // A key listed under several modes ends with the state set by the last of
                    // those modes in this loop.
                    for (int mode = 0; mode < switchComponent.Components.Length; mode++)
                    {
                        foreach (string key in switchComponent.Components[mode])
                        {
                            if (HasWizardComponent(key))
                            {
                                this.GetWizardComponent(key).SetActive(mode == i);
                            }
                            else
                            {
                                UnityEngine.Debug.LogWarningFormat("Unable to find Wizard component referenced by Switch: \"{0}\"\nComponents are: {1}", key, GetComponentsString());
                            }
                        }
                    }
                });
            return sw.gameObject;
        }

        private GameObject InstantiateSimpleComp(GuiWizard.SimpleComponent comp)
        {
            // A duplicate key only logs a warning here; the dictionary insert below still runs.
            if (this.components.ContainsKey(comp.Key))
            {
                UnityEngine.Debug.LogWarningFormat("GuiWizard already contains a component with the Key = {0}", comp.Key);
            }

            GameObject go = this.CompFactory.Create(comp);
            this.components.Add(comp.Key, go);
            return go;
        }

        /// <summary>
        /// Wraps each registered key in quotes and joins them with ", " for warning messages.
        /// </summary>
        private string GetComponentsString()
        {
            return components.Keys.BuildString((s) => string.Format("\"{0}\"", s), ", ");
        }
    }
}
