/*
 * Drives a report screen: it loads a report, plus session infos and stats when a user is given,
 * builds one view per global component, and writes edits back to the server. Loading runs as
 * chained async jobs whose results land in ProcessResult, after which Show rebuilds the views
 * through UpdateToReport. For a global report, add-component spacers are interleaved with the
 * views so the children run spacer, view, spacer, …, spacer, and ReorderComponents restores that
 * pattern after every add, move or delete. Edit events only raise a dirty flag; Update then
 * extracts all view data in one pass and saves either the global data or this user's overrides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using SmartLocalization;
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using SytaRen.Loading;
using SytaRen.Reports;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.Meta;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;
using FileUtils = SytaRen.Utilities.FileUtils;

namespace SytaRen.Screen
{
    public class GuiReport : GuiScreen, IInitializable<ReportInfo, TransferModel.User.User>, IAsyncInitialization
    {
        [Inject]
        public Web.IServerAPI Server { private get; set; }

        [Inject]
        public IToast Toast { private get; set; }

        [Inject]
        public ReportExporter ReportExporter { private get; set; }

        [Inject]
        public ReportComponentFactory ComponentFactory { private get; set; }

        [Inject]
        public LoadingTask.Factory TaskFactory { private get; set; }

        [SerializeField]
        private GuiTeacherHeader header = null;

        [SerializeField]
        private LayoutGroup componentRoot = null;

        [SerializeField]
        private Switch editSwitch = null;

        [SerializeField]
        private DRASATORComboButton exportButton = null;

        /// <summary>
        /// Set by Initialize; the GetReport job reads its Id, so Initialize has to run before
        /// AddAsyncJobs.
        /// </summary>
        private ReportInfo info = null;
        private Report report = null;
        /// <summary>
        /// Null means the global report is being edited; a user selects per-user overrides, removes
        /// spacers, makes views unmovable and allows PDF export.
        /// </summary>
        private TransferModel.User.User user = null;

        /// <summary>
        /// Filled in ProcessResult, with empty defaults when no user was given, and handed to every
        /// view through ReportRange.
        /// </summary>
        private IEnumerable<TransferModel.Session.SessionInfo> sessions;
        private TransferModel.Session.SessionStats stats;

        /// <summary>
        /// Guards against running setup twice, since Start calls Awake and UpdateToReport calls
        /// Start, which would otherwise subscribe events and add listeners again.
        /// </summary>
        private bool isAwake = false;
        private bool isStarted = false;
        /// <summary>
        /// Raised by any data change and consumed in Update, so several changes in one frame lead
        /// to a single extract and save.
        /// </summary>
        private bool isDirty = false;

        /// <summary>
        /// Kept index-aligned with report.GlobalData.Components; ExtractData, MoveComponent and
        /// DeleteReportComponent use the same index for the view and its data.
        /// </summary>
        private List<ReportComponentView> components = null;

        private void Awake()
        {
            if (isAwake) return;
            EventManager.SubscribeTo(EventManager.Event.OnReportDataChanged, OnReportDataChanged);

            EventManager.SubscribeTo<bool>(EventManager.Event.OnMoveReportComponent, OnReportComponentMoved);
            EventManager.SubscribeTo<ReportComponentType>(EventManager.Event.OnAddReportComponent, OnAddComponentSelected);
            EventManager.SubscribeTo<ReportComponentView>(EventManager.Event.OnDeleteReportComponent, OnDeleteReportComponent);

            isAwake = true;
        }

        private void Start()
        {
            if (isStarted) return;
            Awake();

            editSwitch.SetText(LanguageManager.Instance.GetTextArray("report.edit"));
            exportButton.GetComponentInChildren<TMPro.TMP_Text>().text = LanguageManager.Instance.GetTextValue("report.export");

            // Index 0 is edit mode: EditSwitchChanged passes index == 0 to SetEditMode and shows
            // spacers only then.
            editSwitch.Value = 0;
            editSwitch.onSwitchChanged.AddListener(EditSwitchChanged);

            exportButton.OnClick.AddListener(ExportClicked);
            exportButton.ToggleIcon(false);

            isStarted = true;
        }

        private void Update()
        {
            if (isDirty)
            {
                // A null id makes ExtractData write and save the global data instead of a user's
                // overrides.
                ExtractData(user != null ? user.Id : (long?) null);
                isDirty = false;
            }
        }

        private void OnEnable()
        {
        }

        public override GuiMenu.MenuOption[] GetMenuOptions()
        {
            return new []{GuiMenu.MenuOption.Logout, GuiMenu.MenuOption.Exit };
        }

        public override string GetScreenNameKey()
        {
            return "screen.report";
        }

        public override float Hide(bool immediately)
        {
            gameObject.SetActive(false);
            // Views are dropped on hide and rebuilt by UpdateToReport on the next reset or
            // refresh.
            if (components != null)
            {
                components.Clear();
                componentRoot.transform.Clear(true);
            }
            return 0;
        }

        public override float Show(bool reset, bool refresh, IEnumerable<IGuiScreen> subscreens)
        {
            gameObject.SetActive(true);
            if (reset)
            {
                header.EnableBack(Controller);
            }
            if (report != null)
            {
                // A Show with neither reset nor refresh keeps the existing views and data
                // untouched.
                if (reset || refresh) UpdateToReport();
            }
            else Debug.LogWarningFormat("GuiReport enabled without report");
            return 0;
        }

        public override Selectable GetFirstSelectable()
        {
            // Null when there are no views, or when the first view returns null.
            return components != null && components.Count > 0 ? components[0].GetFirstSelectable() : null;
        }

        public void Initialize(ReportInfo report, TransferModel.User.User user = null)
        {
            info = report;
            this.user = user;
        }

        public void AddAsyncJobs(LoadingTask loadAsync, out bool loadBeforeShow)
        {
            // Jobs run as a chain: the report comes first; session infos are fetched only for a
            // user; stats are fetched only if an "infos" entry reached the carry. A non-OK status
            // on either of the later jobs is passed to MarkJobComplete as false.
            loadAsync.AddJob("GetReport", t => t.Server.GetReport(info.Id,
                (r, s) => t.MarkJobSuccess("report", r),
                (e, s) => t.MarkJobFailed()))
                .AddConditionalJob("GetSessionInfosForReport",
                    t => user != null,
                    t => t.Server.GetSessionInfosForReport(t.GetCarry().GetValue<Report>("report").Id, user.Id,
                        (r, s) => t.MarkJobComplete("infos", r, s == HttpStatusCode.OK),
                        (e, s) => t.MarkJobFailed()))
                .AddConditionalJob("GetStats", t => t.GetCarry().ContainsKey("infos"),
                    t => t.Server.GetSessionStats(t.GetCarry().GetValue<List<TransferModel.Session.SessionInfo>>("infos").Select(i => i.Id),
                        (r, s) => t.MarkJobComplete("stats", r, s == HttpStatusCode.OK),
                        (e, s) => t.MarkJobFailed()));
            loadBeforeShow = true;
        }

        public void ProcessResult(LoadingCarry carry)
        {
            // Defaults keep sessions and stats non-null when the conditional jobs were skipped, as
            // they are for a global report.
            sessions = carry.GetValue("infos", new List<TransferModel.Session.SessionInfo>());
            stats = carry.GetValue("stats", new TransferModel.Session.SessionStats());
            report = carry.GetValue<Report>("report");
        }

        private void UpdateToReport()
        {
            Start(); //sometimes OnEnable happens before Start

            Action OnEditButton = () => EventManager.TriggerEvent(EventManager.Event.OnEditReport, this, report);
            header.SetTitle(report.Info.Title, LanguageManager.Instance.GetTextValue("report.config"), OnEditButton);
            header.SetSubtitle(GetSubtitleText(user));

            if (components != null) components.Clear();
            componentRoot.transform.Clear(true);
            components = new List<ReportComponentView>();
            // One view per global component, in stored order, so components[i] pairs with
            // GlobalData.Components[i] in the loop below.
            var componentTypes = report.GlobalData.Components.Select(c => c.ComponentType);
            foreach (var cType in componentTypes)
            {
                var comp = InstantiateComponent(cType);
                components.Add(comp);
            }
            Debug.LogFormat("Create Report: {0} components added.", components.Count);
            for (var i = 0; i < components.Count; i++)
            {
                var comp = components[i];
                var compData = report.GlobalData.Components[i];
                var id = compData.Id;

                //set element data, user overrides first, then fallback to global otherwise
                var userData = user != null ? report.GetDataContent(user.Id).GetWithId(id, true) : null;
                // User override wins when present: a user value of false shows a component even if
                // the global Hidden is true, while a null user value falls back to the global one.
                comp.SetHidden(userData?.Hidden ?? compData.Hidden.Value);
                comp.SetData(compData, userData);
                comp.SetConfig(userData?.ComponentConfig ?? compData.ComponentConfig);

            }

            // Every rebuild starts in edit mode.
            editSwitch.Value = 0;

            // Spacers exist only for the global report; user reports have no add slots.
            if (user == null) CreateSpacers();

            ReorderComponents();

            var selectable = GetFirstSelectable();
            if (selectable != null)
            {
                EventSystem.current.SetSelectedGameObject(selectable.gameObject);
            }
        }

        private void CreateSpacers()
        {
            // Uses <= so there is one more spacer than views: three components give spacers before
            // indices 0, 1, 2 and 3, the last one closing the list.
            for (var i = 0; i <= components.Count; i++)
            {
                CreateSpacerBefore(i);
            }
        }

        private void CreateSpacerBefore(int componentIndex)
        {
            var spacer = this.InstantiatePrefab<ReportAddComponentSpacer>("Instantiate/Report/AddComponentSpacer");
            spacer.transform.SetParent(componentRoot.transform, false);
            spacer.BeforeIndex = componentIndex;
        }

        private ReportComponentView InstantiateComponent(ReportComponentType typeId)
        {
            // Every view gets the same user, sessions and stats, so a range change needs a
            // rebuild.
            var range = new ReportComponentView.ReportRange(user, sessions, stats);

            var comp = ComponentFactory.Create(ComponentType.Get(typeId));

            comp.name = typeId.ToString();
            comp.transform.SetParent(componentRoot.transform, false);
            comp.SetRange(range);
            // Only global views can be moved.
            comp.SetMoveable(user == null);
            return comp;
        }

        private string GetSubtitleText(TransferModel.User.User user)
        {
            return user != null
                ? LanguageManager.Instance.GetTextValueFormatted("report.subtitle.user", user.FullName)
                : LanguageManager.Instance.GetTextValue("report.subtitle.general");
        }

        private void OnReportDataChanged()
        {
            isDirty = true;
        }

        private void OnReportComponentMoved(MonoBehaviour source, bool isUp)
        {
            // The event carries only the sending MonoBehaviour, so the view is looked up on it.
            var target = source.GetSubclassComponent<ReportComponentView>();
            if (target == null)
            {
                Debug.LogWarningFormat("Component move triggered for MonoBehaviour which is not a ReportComponentView");
                return;
            }

            var currentIndex = components.IndexOf(target);
            // Boundary moves are ignored: with three views, moving index 0 up or index 2 down does
            // nothing and saves nothing.
            if ((isUp && currentIndex > 0) || (!isUp && currentIndex < components.Count - 1))
            {
                MoveComponent(target, isUp);

                ReorderComponents();
                OnReportDataChanged();
            }
        }

        private void MoveComponent(ReportComponentView comp, bool isUp)
        {
            var srcIndex = components.IndexOf(comp);
            var dstIndex = isUp ? srcIndex - 1 : srcIndex + 1;

            components.Swap(srcIndex, dstIndex);
            // The report's component order is swapped as well, so the views and the data stay
            // index-aligned.
            report.SwapComponents(srcIndex, dstIndex);
        }

        /// <summary>
        /// Rebuilds the sibling order from the components list and renumbers spacers, so it must
        /// run after any change to that list.
        /// </summary>
        private void ReorderComponents()
        {
            //move all scripts based on stored position
            for (var i = 0; i < components.Count; i++)
            {
                // Views take odd sibling slots: two views go to 1 and 3, leaving 0, 2 and 4 for
                // spacers.
                components[i].transform.SetSiblingIndex(1 + 2 * i);
            }

            //move spacers gui to match (based on index stored in script)
            var spacers = componentRoot.GetChildren<ReportAddComponentSpacer>().ToList();
            for (var i = 0; i < spacers.Count; i++)
            {
                var spacer = spacers[i];
                // BeforeIndex is renumbered from its position, so after an insert or delete each
                // spacer again means "insert before view i".
                spacer.BeforeIndex = i;
                spacer.transform.SetSiblingIndex(2 * (spacer.BeforeIndex));
                // All but the last spacer resize themselves.
                spacer.ResizeSelf = i < spacers.Count-1;
            }

            // Runs last because navigation follows the final view order.
            UpdateNavigationOrder();
        }

        private void ExtractData(long? userId)
        {
            //report types extracted along with data for convenience, is constant anyways
            var data = report.GetDataContent(userId ?? 0);
            // The whole data content is cleared and refilled from the views, so anything not
            // produced by a view is lost.
            data.ClearData();

            var reportComponents = GetReportComponents().ToArray();
            var components = report.GlobalData.Components;

            //extract values
            for (var comIndex = 0; comIndex < reportComponents.Length; comIndex++)
            {
                // The global component Id at the same index keys the entry, which relies on views
                // and global data being index-aligned.
                var id = components[comIndex].Id;
                data.GetWithId(id).ComponentType = reportComponents[comIndex].GetSource().Type;//stored, since might become relevant with dynamic array
                data.GetWithId(id).ComponentConfig = reportComponents[comIndex].GetConfig();

                if (userId.HasValue)
                {
                    //if deactivating/activating hide for user, store only if differs to global
                    var globalHide = report.GlobalData.GetWithId(id).Hidden.Value;
                    // For a user, Hidden is stored only when it differs from the global value:
                    // global hidden and view hidden both true gives null, while a view showing a
                    // globally hidden component stores false.
                    data.GetWithId(id).Hidden = reportComponents[comIndex].IsHidden() == globalHide ? null : (bool?)reportComponents[comIndex].IsHidden();
                }
                else
                {
                    //if deactivating/activating hide for global, overwrite everything
                    data.GetWithId(id).Hidden = reportComponents[comIndex].IsHidden();
                }

                var elementViews = reportComponents[comIndex].GetElements();

                foreach (var elView in elementViews)
                {
                    var name = elView.Name;
                    var val = elView.GetData();

                    //check if user data same as global data, store as null (ignore) if so
                    if (userId.HasValue && val != null && SameAsGlobal(val, report, comIndex, name))
                    {
                        // Null marks "inherit global", so later global edits still reach this
                        // user.
                        data.GetWithId(id).ElementData[name] = null;
                    }
                    else
                    {
                        data.GetWithId(id).ElementData[name] = val;
                    }

                    //always overwrite hidden
                    data.GetWithId(id).ElementHidden[name] = elView.IsHidden();
                }
            }

            //save whole struct afterwards

            if (!userId.HasValue)
            {
                // Both saves report back through OnReportSaved.
                Server.SaveReportGlobalData(report, OnReportSaved);
            }
            else
            {
                Server.SaveReportUserData(report, userId.Value, OnReportSaved);
            }
        }

        private void OnReportSaved(bool success, HttpStatusCode status)
        {
            if (success)
            {
                // Listeners are told only after a successful save; a failure raises nothing.
                EventManager.TriggerEvent(EventManager.Event.OnDataSaved, this, report);
            }
        }

        private bool SameAsGlobal(object data, Report report, int componentIndex, string elementName)
        {
            var compData = report.GlobalData.Components[componentIndex];
            var globData = compData.ElementData.ContainsKey(elementName)
                ? compData.ElementData[elementName]
                : null;

            // If the global entry is missing, globData is null and the result is false, because
            // callers pass only non-null data.
            return data.Equals(globData);
        }

        private List<ReportComponentView> GetReportComponents()
        {
            return components;
        }

        private void EditSwitchChanged(int index)
        {
            // Edit mode is index 0; index 1 is the view mode.
            GetReportComponents().ForEach(c => c.SetEditMode(index == 0));
            // Export is offered only for a user report while not in edit mode.
            exportButton.gameObject.SetActive(user != null && index == 1);
            componentRoot.GetChildren<ReportAddComponentSpacer>().ForEach(s => s.gameObject.SetActive(index == 0));
            // Layout is forced right after toggling spacers so the scroll reset works on the new
            // sizes.
            componentRoot.ForceLayout();

            ResetScroll();
        }

        private void ExportClicked()
        {
            if (report != null && user != null)
            {
                var outPath = GetReportPath();
                var filename = Path.GetFileName(outPath);

                ReportExporter.ExportToPDF(report, user.Id, outPath);
                Toast.Show(LanguageManager.Instance.GetTextValueFormatted("report.export.toast", filename), false);
            }
        }

        private string GetReportPath()
        {
            var filename = LanguageManager.Instance.GetTextValue("screen.report");
            var targetUser = user.FullName.ToTitleCase().RemoveWhitespace();

            var folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SytaRen");
            FileUtils.SecureFolder(folderPath);

            filename = FileUtils.SanitizeForFilename(string.Format("{0}-{1}.pdf", filename, targetUser));
            // The name is checked against the files already in the folder, so repeated exports get
            // a new name.
            filename = Utilities.FileUtils.GetNextFilename(filename, Directory.GetFiles(folderPath).Select(Path.GetFileName).ToArray());

            return Path.Combine(folderPath, filename);
        }

        private void ResetScroll()
        {
            // Only the vertical offset is reset; x is kept.
            componentRoot.GetComponent<RectTransform>().anchoredPosition = new Vector2(componentRoot.GetComponent<RectTransform>().anchoredPosition.x, 0);
        }

        private void OnAddComponentSelected(MonoBehaviour source, ReportComponentType typeId)
        {
            var spacer = source.GetComponent<ReportAddComponentSpacer>();
            // BeforeIndex was renumbered in ReorderComponents, so it matches the current position
            // in the list.
            var index = spacer.BeforeIndex;

            AddComponentBefore(index, typeId);

            ReorderComponents();
            OnReportDataChanged();
        }

        private void OnDeleteReportComponent(MonoBehaviour source, ReportComponentView comp)
        {
            var compIndex = components.IndexOf(comp);

            // Confirmation is asked only if some global or user entry for this component holds a
            // non-null element value; "No" has no action, and the dialog hides itself.
            if (ComponentHasData(compIndex))
            {
                var args = new GuiDialog.Args()
                {
                    Header = LanguageManager.Instance.GetTextValue("report.dialog.delete.header"),
                    Subtitle = LanguageManager.Instance.GetTextValue("report.dialog.delete.subtitle"),
                    Options = new List<Tuple<string, Action<GuiDialog>>>()
                    {
                        new Tuple<string, Action<GuiDialog>>(LanguageManager.Instance.GetTextValue("main.yes"), d => DeleteReportComponent(comp)),
                        new Tuple<string, Action<GuiDialog>>(LanguageManager.Instance.GetTextValue("main.no"), null),
                    },
                    AutoHide = true
                };

                var transition = Transition.ScreenTransition.CreatePushTransition<GuiDialog, GuiDialog.Args>(args);
                EventManager.TriggerEvent(EventManager.Event.InvokeTransition, this, transition);
            }
            else
            {
                DeleteReportComponent(comp);
            }
        }

        private bool ComponentHasData(int compIndex)
        {
            var compId = report.GlobalData.Components[compIndex].Id;

            // Every user's copy and the global copy of the component, matched by Id; user entries
            // that merely inherit (null) don't count as data.
            var allDataRelatedToComp = report
                .UserData
                .SelectMany(u => u.Value.Components)
                .Union(report.GlobalData.Components)
                .Where(c => c.Id == compId)
                .SelectMany(cd => cd.ElementData);

            return allDataRelatedToComp.Any(kv => kv.Value != null);
        }

        private void DeleteReportComponent(ReportComponentView comp)
        {
            // The view may already be gone, for instance after a second confirmation, so a missing
            // view is only logged.
            var index = components.IndexOf(comp);

            if (index < 0)
            {
                Debug.LogFormat("Unable to locate RCV for deletion: {0}", comp);
                return;
            }

            components.Remove(comp);
            comp.gameObject.SetActive(false);
            // Immediate destruction matters: deferred Destroy would leave the object as a child
            // during the ReorderComponents call below, so it would still be counted as a spacer.
            DestroyImmediate(comp.gameObject);

            //remove one of the spacers, doesn't matter which since orders change anyways
            var spacer = componentRoot.GetComponentInChildren<ReportAddComponentSpacer>();
            // Keeps the spacer count at one more than the view count.
            DestroyImmediate(spacer.gameObject);

            //mind corresponding component data (though it'll be outdated soon enough)
            report.RemoveComponent(index);

            // The removed data index matches the view index found above.
            ReorderComponents();
            OnReportDataChanged();
        }

        /// <summary>
        /// Data is added after index - 1, that is, at position index: a spacer with BeforeIndex 0
        /// calls AddComponentAfter(-1) and puts the new component first.
        /// </summary>
        private void AddComponentBefore(int index, ReportComponentType typeId)
        {
            //create & attach corresponding data
            var data = report.AddComponentAfter(index - 1, typeId);

            //instantiate gui at correct position
            var comp = InstantiateComponent(typeId);
            // New components start visible with only global data, and follow the current switch
            // state for edit mode.
            comp.SetHidden(false);
            comp.SetData(data, null);
            comp.SetConfig(data.ComponentConfig);
            comp.SetEditMode(editSwitch.Value == 0);

            //add to list after setting data as setting data can also displace component internally if embedded
            components.Insert(index, comp);

            //global reports get spacers after each component additionally
            if (user == null) CreateSpacerBefore(components.Count);
        }

        /// <summary>
        /// Walks the views backwards, linking each view that has a selectable to the next one that
        /// has a selectable; views without one are skipped, and the last linked view gets null.
        /// </summary>
        private void UpdateNavigationOrder()
        {
            Selectable next = null;
            foreach (var c in components.Reverse<ReportComponentView>())
            {
                var first = c.GetFirstSelectable();
                if (first != null)
                {
                    c.SetNextNavigation(next);
                    next = first;
                }
            }
        }
    }
}
