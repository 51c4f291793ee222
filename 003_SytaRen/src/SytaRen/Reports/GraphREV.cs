/*
 * Displays a MultiGraph from GraphData and keeps that data so GetData can hand it back. Setting
 * equal data does nothing, while new data is applied, canvas sorting under the graph is reset and
 * a change is reported. Legend clicks, allowed only in edit mode, write their state into the held
 * data's toggles.
 */
using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Report;
using SytaRen.Utilities.Extensions;
using SmartLocalization;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Reports
{
    public class GraphREV : ReportElementView
    {
        [SerializeField]
        private MultiGraph graph = null;

        private GraphData data = null;

        public override float preferredWidth
        {
            get { return 0f; }
        }

        public override float preferredHeight
        {
            get { return Source.Size.Y; }
        }

        protected override void Start()
        {
            base.Start();

            graph.onToggleChanged.AddListener(GraphSettingChanged);
        }

        private void Update()
        {

        }

        public MultiGraph GetGraph()
        {
            return graph;
        }

        public override object GetData()
        {
            return data;
        }

        public override void SetData(object obj)
        {
            if (obj is GraphData)
            {
                GraphData gData = obj as GraphData;
                // Equal data is neither reapplied nor reported as changed.
                if (!gData.Equals(data))
                {
                    data = gData;

                    data.ApplyTo(graph);
                    // Applying data can leave nested canvases overriding sort order; this turns
                    // that off for all of them below the graph.
                    graph.gameObject.GetSubclassComponentsInDescendants<Canvas>().ForEach((c) => c.overrideSorting = false);
                    NotifyDataChanged();
                }
            }
            else
            {
                // Anything other than GraphData only clears the held data; the legend is hidden
                // below.
                data = null;
            }

            graph.ShowLegend(data != null);
        }

        public override void SetHidden(bool isHidden)
        {
            base.SetHidden(isHidden);

            if (isHidden)
            {
                Debug.LogWarningFormat("TODO: Actually hide (or smth) the graph!");
            }
        }

        public override void SetConfig(object obj)
        {
            // * Cannot config graph for now
        }

        public override void SetEditMode(bool isEdit)
        {
            base.SetEditMode(isEdit);
            // Legends become clickable only while editing, so toggles change only in edit mode.
            graph.SetLegendsClickable(isEdit);
        }

        private void GraphSettingChanged(int index, bool isToggled)
        {
            // Writes into the held data's Toggled collection, which GraphRCV carries into the next
            // GraphData it builds.
            data.Toggled.Set(index, isToggled);
        }
    }
}
