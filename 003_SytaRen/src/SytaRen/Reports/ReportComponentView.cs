/*
 * Lays out one report component as a Unity UI layout group: a header holding its label and edit
 * buttons, above a container of element views that a ReportLayoutCalculator positions. SetSource
 * and SetData fill the container; GetElement creates any missing element through the factory, and
 * per-element user data overrides global data. During a layout pass, CalculateLayoutInputVertical
 * builds the calculator and feeds measured heights back into it, preferredHeight reads the
 * calculator's height, and SetLayoutVertical reapplies the bounds. The setters call Start
 * themselves so the buttons exist before they are used. Button clicks become EventManager events,
 * and a static field lets only one component show its header buttons at a time.
 */
using DG.Tweening;
using SytaRen;
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.Session;
using SytaRen.TransferModel.User;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace SytaRen.Reports
{
    /// <summary>
    /// Serves as a navigation element by chaining the first non-Button selectable of each active
    /// element.
    /// </summary>
    public class ReportComponentView : LayoutGroup, INavigationElement
    {
        [SerializeField] private RectTransform header = null;
        [SerializeField] private TMP_Text labelHeader = null;
        [SerializeField] private RectTransform elemContainer = null;

        private GuiReportHideButton hideButton = null;
        private ImageButton deleteButton = null;
        private ImageButton upButton = null;
        private ImageButton downButton = null;

        private ReportLayoutCalculator calc;

        private ComponentType source;
        private ReportRange range;

        private bool canBeDeleted = false;
        private bool isHidden = false;
        private bool isStarted = false;
        private bool isEdit = false;
        private bool isShowingButtons = false;
        private bool isMoveable = false;

        /// <summary>
        /// Shared by all instances: the component whose header buttons are currently shown, so
        /// showing them on another one hides them here first.
        /// </summary>
        private static ReportComponentView compShowingButtons = null;

        [Inject] public EventManager EventManager { set; protected get; }
        [Inject] public ReportElementFactory ElementFactory { set; protected get; }
        [Inject] public MarkdownTrigger.Factory MarkdownFactory { set; private get; }

        /// <summary>
        /// Width is left to the parent layout; only the height is reported, through
        /// CalculateHeight.
        /// </summary>
        override public float preferredWidth
        {
            get
            {
                return 0;
            }
        }

        override public float preferredHeight
        {
            get
            {
                return CalculateHeight();
            }
        }

        /// <summary>
        /// Guarded by isStarted because SetEditMode, SetHidden and SetMoveable call Start early,
        /// and running the body twice would create duplicate buttons.
        /// </summary>
        protected override void Start()
        {
            if (!isStarted)
            {
                base.Start();

                //Unit tests break when Instatiating prefabs
                if (Application.isPlaying)
                {
                    // Create buttons for edit mode
                    Transform headerContainer = header.gameObject.GetSubclassComponentInDescendants<LayoutGroup>().transform;

                    // Delete and hide buttons go into the header's first LayoutGroup, so they flow
                    // beside the label.
                    deleteButton = this.InstantiatePrefab<ImageButton>("Instantiate/Report/DeleteButton");
                    deleteButton.transform.SetParent(headerContainer, false);
                    deleteButton.onClick.AddListener(DeleteButtonClicked);
                    MarkdownFactory.PlaceMarkdownTrigger(deleteButton.gameObject, "help.report.compdelete");

                    hideButton = this.InstantiatePrefab<GuiReportHideButton>("Instantiate/Report/HideButton");
                    hideButton.transform.SetParent(headerContainer, false);
                    hideButton.OnClick.AddListener(HideButtonClicked);
                    hideButton.SetBackgroundSprite(null);
                    MarkdownFactory.PlaceMarkdownTrigger(hideButton.gameObject, "help.report.comphide");

                    // Move buttons are parented to this component itself, 50 by 25 in size; the
                    // down button is pinned to the bottom-left corner and the up button to the
                    // top-left.
                    downButton = this.InstantiatePrefab<ImageButton>("Instantiate/Report/MoveButton");
                    downButton.transform.SetParent(transform, false);
                    downButton.SetState("down");
                    downButton.onClick.AddListener(DownButtonClicked);
                    RectTransform rt = downButton.GetComponent<RectTransform>();
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = rt.anchorMin;
                    rt.pivot = Vector2.zero;
                    rt.sizeDelta = new Vector2(50, 25);

                    upButton = this.InstantiatePrefab<ImageButton>("Instantiate/Report/MoveButton");
                    upButton.transform.SetParent(transform, false);
                    upButton.SetState("up");
                    upButton.onClick.AddListener(UpButtonClicked);
                    rt = upButton.GetComponent<RectTransform>();
                    rt.anchorMin = new Vector2(0, 1);
                    rt.anchorMax = rt.anchorMin;
                    rt.sizeDelta = new Vector2(50, 25);
                }

                // Hovering the header toggles the edit buttons through OnHeaderHover.
                header.gameObject.CreateOnHoverTrigger(OnHeaderHover);

                isStarted = true;
            }
        }

        #region Class Specific Methods

        /// <summary>
        /// When the type has default data, it is applied as global data with no user data, which
        /// also makes the component deletable.
        /// </summary>
        public void SetSource(ComponentType source)
        {
            this.source = source;
            labelHeader.text = source.GetLocalizedName();
            if (source.DefaultData != null)
            {
                SetData(source.DefaultData, null);
            }
        }

        public ComponentType GetSource()
        {
            return source;
        }

        public virtual void SetConfig(object componentConfig)
        {
        }

        public virtual object GetConfig()
        {
            return null;
        }

        public virtual void SetRange(ReportRange range)
        {
            this.range = range;
        }

        public virtual ReportRange GetRange()
        {
            return range;
        }

        /// <summary>
        /// Only a component with no user data can be deleted. Names come from the source definition
        /// and both data sets. Names that match no placed element give null and are skipped. Data
        /// is pushed only when found, so existing content is not cleared, while the hidden flag is
        /// always applied. Elements are then reordered to match the definition.
        /// </summary>
        public void SetData(Report.ComponentData globalData, Report.ComponentData userData)
        {
            canBeDeleted = (userData == null);

            IEnumerable<string> mentionedElements = GetMentionedElements(globalData, userData);

            foreach (string elemName in mentionedElements)
            {
                ReportElementView elem = GetElement(elemName);
                if (elem != null)
                {
                    object data = GetTopData(globalData, userData, elemName);
                    if (data != null)
                    {
                        elem.SetData(data);
                    }
                    elem.SetHidden(GetTopHidden(globalData, userData, elemName));
                }
            }

            ReorderElements();
        }

        public bool IsEditMode()
        {
            return isEdit;
        }

        /// <summary>
        /// Hidden elements stay active while editing so they can be unhidden. The container's top
        /// edge moves down by the header height in edit mode; a 40-unit header gives offsetMax (0,
        /// -40).
        /// </summary>
        public void SetEditMode(bool isEdit)
        {
            Start();

            this.isEdit = isEdit;

            IEnumerable<ReportElementView> elements = GetElements();

            // Set header area to be visible or not visible, depending on edit mode
            header.gameObject.SetActive(isEdit);
            elemContainer.offsetMax = new Vector2(0, isEdit ? -header.sizeDelta.y : 0);
            UpdateMoveButtons();
            elements.ForEach(e => e.gameObject.SetActive(isEdit || !e.IsHidden()));
            elements.ForEach(e => e.SetEditMode(isEdit));

            ShowButtons(false);
        }

        /// <summary>
        /// Hiding deactivates the whole element container, swaps the hide icon and colour, and also
        /// hides the move buttons.
        /// </summary>
        public void SetHidden(bool isHidden)
        {
            Start();

            this.isHidden = isHidden;
            elemContainer.gameObject.SetActive(!isHidden);
            hideButton.SetIconSprite(isHidden ? "unhide" : "hide");
            hideButton.SetIconColor(isHidden ? DRASATORConstants.COLOR_REPORT_HIDDEN : DRASATORConstants.COLOR_REPORT_UNHIDDEN);
            UpdateMoveButtons();
        }

        public bool IsHidden()
        {
            return isHidden;
        }

        public void SetMoveable(bool canMove)
        {
            Start();
            isMoveable = canMove;
            UpdateMoveButtons();
        }

        public bool IsMoveable()
        {
            return isMoveable;
        }

        /// <summary>
        /// Direct children of the container that carry a ReportElementView, in sibling order; the
        /// query is lazy and runs again on each enumeration.
        /// </summary>
        public IEnumerable<ReportElementView> GetElements()
        {
            return elemContainer.GetChildren()
                .Select(t => t.GetComponent<ReportElementView>())
                .Where(e => e != null && e.gameObject != null);
        }

        #region Navigation Methods

        public Selectable GetFirstSelectable()
        {
            return GetSelectables().FirstOrDefault();
        }

        /// <summary>
        /// Builds an explicit down and right chain through the selectables, and the last one points
        /// to next; with A, B and C this gives A to B, B to C and C to next. Up and left keep the
        /// values already set on each selectable.
        /// </summary>
        public void SetNextNavigation(Selectable next)
        {
            Selectable[] selectables = GetSelectables().ToArray();

            for (int i = 0; i < selectables.Length; i++)
            {
                Navigation nav = selectables[i].navigation;
                nav.mode = Navigation.Mode.Explicit;
                if (i < selectables.Length - 1)
                {
                    nav.selectOnDown = selectables[i + 1];
                    nav.selectOnRight = selectables[i + 1];
                }
                else
                {
                    nav.selectOnDown = next;
                    nav.selectOnRight = next;
                }
                selectables[i].navigation = nav;
            }
        }

        /// <summary>
        /// For each active element, its first descendant selectable that is not a Button and is
        /// active in the hierarchy; elements with none are left out.
        /// </summary>
        private IEnumerable<Selectable> GetSelectables()
        {
            return GetActiveElements()
                .Select(e => e.GetSubclassComponentsInDescendants<Selectable>().FirstOrDefault(s => !(s is Button) && s.gameObject.activeInHierarchy))
                .Where(s => s != null);
        }

        #endregion

        #region Unity Component Methods

        /// <summary>
        /// A new calculator is built on each pass for the current element-area width. Types are
        /// walked in the calculator's order, and the instances of each type in index order. Active
        /// elements are positioned and measured, and inactive ones count as height 0. A measured
        /// height is fed back only when the calculator gave zero height or the element is final.
        /// Otherwise the calculator's own height is kept. GetElement may create elements here.
        /// </summary>
        public override void CalculateLayoutInputVertical()
        {
            if (source == null) return;
            calc = new ReportLayoutCalculator(source, GetElementAreaWidth());

            foreach (string type in calc.GetOrderedElements())
            {
                IEnumerable<string> indexedNames = GetElementsOfType(type);
                foreach (string name in indexedNames)
                {
                    ReportElementView elem = GetElement(name);
                    Rect bounds = calc.GetBoundsForElement(name);
                    float height = 0;

                    if(elem.gameObject.activeSelf)
                    {
                        SetChildPos(elem.rectTransform, AddPadding(bounds));
                        height = GetHeight(elem);
                    }

                    if (Mathf.Approximately(bounds.height, 0) || IsFinal(elem))
                    {
                        calc.SetActualHeight(name, height);
                    }
                }
            }
        }

        public override void SetLayoutHorizontal()
        {
        }

        /// <summary>
        /// Reuses the calculator from the last CalculateLayoutInputVertical and does nothing before
        /// the first one; inactive elements are positioned too.
        /// </summary>
        public override void SetLayoutVertical()
        {
            if (calc == null) return;
            foreach (string type in calc.GetOrderedElements())
            {
                IEnumerable<string> indexedNames = GetElementsOfType(type);
                foreach (string name in indexedNames)
                {
                    ReportElementView elem = GetElement(name);
                    SetChildPos(elem.rectTransform, AddPadding(calc.GetBoundsForElement(name)));
                }
            }
        }

        private bool IsFinal(ReportElementView e)
        {
            // An element is final if it's fixed in size.
            // It's also final if it's not edit mode
            return !IsEditMode() || !e.Source.IsEditable;
        }

        /// <summary>
        /// Shifts by the left and top padding only, keeping the size: bounds x 0–100, y 10–30 with
        /// left 5 and top 8 become x 5–105, y 18–38.
        /// </summary>
        private Rect AddPadding(Rect source)
        {
            return new Rect
            {
                xMin = padding.left + source.xMin,
                xMax = padding.left + source.xMax,
                yMin = padding.top + source.yMin,
                yMax = padding.top + source.yMax
            };
        }

        /// <summary>
        /// For example, a 400-wide rect with 10 padding on each side gives 400 - 10 - 10 - 50 =
        /// 330.
        /// </summary>
        private float GetElementAreaWidth()
        {
            return rectTransform.rect.width - padding.left - padding.right - 50;
        }

        /// <summary>
        /// Keeps the names whose Item1 from SeparateNumber equals eType. They are ordered by Item2,
        /// with null counted as -1 so it comes first, and each name is rebuilt as Item1 plus the
        /// number; Item2 values 2, null and 10 come out as null, 2, 10.
        /// </summary>
        private IEnumerable<string> GetElementsOfType(string eType)
        {
            return GetElements()
                .Select(e => DRASATORUtils.SeparateNumber(e.Name))
                .Where(t => t.Item1 == eType)
                .OrderBy(t => t.Item2 == null ? -1 : t.Item2.Value)
                .Select(t => t.Item1 + (t.Item2 == null ? "" : t.Item2.ToString()));
        }

        /// <summary>
        /// An inactive header, as outside edit mode, adds no height.
        /// </summary>
        private float GetHeaderHeight()
        {
            if (header != null && header.gameObject.activeSelf)
            {
                return header.Size().y;
            }
            return 0;
        }

        /// <summary>
        /// Axis 0 is horizontal and axis 1 vertical; the LayoutGroup places children from its
        /// top-left corner.
        /// </summary>
        private void SetChildPos(RectTransform rt, Rect bounds)
        {
            SetChildAlongAxis(rt, 0, bounds.xMin, bounds.width);
            SetChildAlongAxis(rt, 1, bounds.yMin, bounds.height);
        }

        /// <summary>
        /// Uses the larger of preferred and min height, so an element never gets less than its
        /// minimum.
        /// </summary>
        private float GetHeight(ReportElementView e)
        {
            return Mathf.Max(LayoutUtility.GetPreferredHeight(e.rectTransform), LayoutUtility.GetMinHeight(e.rectTransform));
        }

        #endregion

        #endregion

        #region Utility Methods

        /// <summary>
        /// Returns an enumerable of all the ReportElementViews for which GameObject is active
        /// </summary>
        protected IEnumerable<ReportElementView> GetActiveElements()
        {
            return GetElements().Where(e => e.gameObject.activeSelf);
        }

        /// <summary>
        /// If the name is not in the right format, returns null. Otherwise:
        /// <para> If the element is in the GameObject, returns the ReportElementView. Else,
        /// instantiates the element correcting, and returns it.</para>
        /// </summary>
        protected ReportElementView GetElement(string name)
        {
            IEnumerable<ReportElementView> elems = GetElements();
            ReportElementView elem = elems.FirstOrDefault(e => e.Name == name);
            if (elem == null)
            {
                return CreateElement(name);
            }
            else
            {
                return elem;
            }
        }

        /// <summary>
        /// Removes every element whose base name equals name, numbered copies included.
        /// DestroyImmediate takes them out of the container at once, and the method returns true
        /// when at least one matched.
        /// </summary>
        protected bool DestroyElements(string name)
        {
            IEnumerable<ReportElementView> elems = GetElements().ToArray();
            IEnumerable<ReportElementView> matches = elems.Where(e => IsOfNameType(e.Name, name));
            matches.ForEach(e => DestroyImmediate(e.gameObject));
            return matches.Count() > 0;
        }

        /// <summary>
        /// Marks this layout dirty so it is rebuilt, then raises OnReportDataChanged.
        /// </summary>
        protected void NotifyDataChanged()
        {
            this.SetDirty();
            EventManager.TriggerEvent(EventManager.Event.OnReportDataChanged);
        }

        /// <summary>
        /// The hide button stays visible while the component is hidden so it can be unhidden, and
        /// the delete button appears only when canBeDeleted is set.
        /// </summary>
        protected void ShowButtons(bool toShow)
        {
            isShowingButtons = toShow;
            if (toShow)
            {
                if (compShowingButtons != null && compShowingButtons != this)
                {
                    compShowingButtons.ShowButtons(false);
                }
                compShowingButtons = this;
            }
            hideButton.gameObject.SetActive(toShow || IsHidden());
            deleteButton.gameObject.SetActive(canBeDeleted && toShow);
        }

        protected bool IsShowingButtons()
        {
            return isShowingButtons;
        }

        /// <summary>
        /// Active elements are sorted by the position of their base name in the source's element
        /// list, and OrderBy keeps numbered copies in their current order. Setting sibling indices
        /// 0 to n-1 puts them first in the container, ahead of inactive ones.
        /// </summary>
        protected void ReorderElements()
        {
            ReportElementView[] activeElements = GetActiveElements()
                .OrderBy(e => GetSource().Elements.IndexOf(pe => pe.Name == DRASATORUtils.SeparateNumber(e.Name).Item1))
                .ToArray();
            for (int i = 0; i < activeElements.Length; i++)
            {
                activeElements[i].transform.SetSiblingIndex(i);
            }
        }

        /// <summary>
        /// Move buttons need all three: not hidden, in edit mode, and moveable.
        /// </summary>
        private void UpdateMoveButtons()
        {
            bool toShow = !isHidden && IsEditMode() && isMoveable;
            upButton.gameObject.SetActive(toShow);
            downButton.gameObject.SetActive(toShow);
        }

        /// <summary>
        /// The HashSet drops names repeated across the definition and the two data sets.
        /// </summary>
        private IEnumerable<string> GetMentionedElements(Report.ComponentData globalData, Report.ComponentData userData)
        {
            HashSet<string> elements = new HashSet<string>();
            elements.AddRange(GetSource().Elements.Select(e => e.Name)); // Add ID elements first
            elements.AddRange(globalData.GetMentionedElements());
            if (userData != null)
            {
                elements.AddRange(userData.GetMentionedElements());
            }
            return elements;
        }

        private bool IsOfNameType(string name, string nameType)
        {
            return DRASATORUtils.SeparateNumber(name).Item1.Equals(nameType);
        }

        /// <summary>
        /// The element is looked up by the Item1 part of its name. An unknown name is logged and
        /// gives null, which callers must handle. Otherwise the factory creates it by ElementType,
        /// and the view keeps the full name, including any number, and starts visible.
        /// </summary>
        private ReportElementView CreateElement(string name)
        {
            // Get the element from the component, and check if null
            Tuple<string, int?> splitted = DRASATORUtils.SeparateNumber(name);
            ComponentType.PlacedElement element = GetSource().Elements.FirstOrDefault(e => e.Name == splitted.Item1);
            if (element == null)
            {
                Debug.LogFormat("Unable to create ReportComponentView element \"{0}\" for Component {1}. Only elements are: {2}",
                    name, GetSource().Name, GetSource().Elements.BuildString(e => e.Name, ","));
                return null;
            }

            ReportElementView elem = ElementFactory.Create(element.ElementType);

            // Reset its parent and copy over the data
            elem.transform.SetParent(elemContainer, false);
            elem.Source = element;
            elem.SetConfig(element.ElementConfig);
            elem.Name = name;
            elem.SetHidden(false);

            return elem;
        }

        /// <summary>
        /// Uses a separate calculator and measures without moving anything. A height is recorded
        /// only when it equals the calculator's bound height.
        /// </summary>
        private float CalculateElementsHeight()
        {
            if (source == null) return 0;
            ReportLayoutCalculator heightCalc = new ReportLayoutCalculator(source, GetElementAreaWidth());
            foreach (string type in heightCalc.GetOrderedElements())
            {
                IEnumerable<string> indexedNames = GetElementsOfType(type);
                foreach (string name in indexedNames)
                {
                    ReportElementView elem = GetElement(name);
                    Rect bounds = heightCalc.GetBoundsForElement(name);
                    float height = 0;

                    if (elem.gameObject.activeSelf)
                    {
                        height = GetHeight(elem);
                    }

                    if (Mathf.Approximately(height, bounds.height))
                    {
                        heightCalc.SetActualHeight(name, height);
                    }
                }
            }
            return heightCalc.GetCurrentHeight();
        }

        /// <summary>
        /// Header height plus, unless hidden, the elements' height and the vertical padding. A
        /// header of 40, elements of 200 and padding of 10 and 10 give 260; hidden gives 40.
        /// Element height stays 0 until the first layout pass.
        /// </summary>
        private float CalculateHeight()
        {
            float selfHeight = 0;
            float headerHeight = GetHeaderHeight();
            float elemHeight = calc == null ? 0 : calc.GetCurrentHeight();
            float paddingTopH = padding.top;
            float paddingBottomH = padding.bottom;
            selfHeight += headerHeight;
            if (!IsHidden())
            {
                selfHeight += elemHeight + paddingTopH + paddingBottomH;
            }
            return selfHeight;
        }

        /// <summary>
        /// A user entry wins unless it is absent or null; then the global entry is used, and null
        /// comes back when neither has one.
        /// </summary>
        private object GetTopData(Report.ComponentData globalData, Report.ComponentData userData, string element)
        {
            object o = (userData != null && userData.ElementData.ContainsKey(element)) ? userData.ElementData[element] : null;
            if (o == null)
            {
                if (globalData.ElementData.ContainsKey(element))
                {
                    o = globalData.ElementData[element];
                }
            }
            return o;
        }

        /// <summary>
        /// A user flag wins whenever it is present, even when false; otherwise the global flag is
        /// used, defaulting to false.
        /// </summary>
        private bool GetTopHidden(Report.ComponentData globalData, Report.ComponentData userData, string element)
        {
            if (userData != null && userData.ElementHidden.ContainsKey(element))
            {
                return userData.ElementHidden[element];
            }
            return globalData.ElementHidden.TryGetWithDefault(element, false);
        }

        #endregion

        #region Event Delegates

        /// <summary>
        /// isHover is ignored: each hover callback in edit mode simply flips whether the buttons
        /// are shown.
        /// </summary>
        private void OnHeaderHover(bool isHover)
        {
            if (IsEditMode())
            {
                ShowButtons(!isShowingButtons);
            }
        }

        /// <summary>
        /// The component is passed as both event arguments; removal is left to the listeners.
        /// </summary>
        private void DeleteButtonClicked()
        {
            EventManager.TriggerEvent(EventManager.Event.OnDeleteReportComponent, this, this);
        }

        /// <summary>
        /// Unhiding also shows the header buttons on this component, and either change is reported
        /// as a data change.
        /// </summary>
        private void HideButtonClicked()
        {
            SetHidden(!IsHidden());
            if (!IsHidden())
            {
                ShowButtons(true);
            }
            NotifyDataChanged();
        }

        /// <summary>
        /// The bool argument tells the listener the direction: false means down and true means up.
        /// </summary>
        private void DownButtonClicked()
        {
            EventManager.TriggerEvent(EventManager.Event.OnMoveReportComponent, this, false);
        }

        private void UpButtonClicked()
        {
            EventManager.TriggerEvent(EventManager.Event.OnMoveReportComponent, this, true);
        }

        #endregion

        /// <summary>
        /// Immutable holder for the user, sessions and session stats that a component reports on;
        /// the values are set only through the constructor.
        /// </summary>
        public class ReportRange
        {
            public IEnumerable<SessionInfo> Sessions { private set; get; }
            public SessionStats SessionStats { private set; get; }
            public User User { private set; get; }

            public ReportRange(User user, IEnumerable<SessionInfo> sessions, SessionStats stats)
            {
                Sessions = sessions;
                User = user;
                SessionStats = stats;
            }
        }
    }
}
