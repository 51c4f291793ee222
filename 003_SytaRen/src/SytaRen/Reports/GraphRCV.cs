/*
 * Builds the data for the "graph" element from the current range on every SetConfig, whatever the
 * config holds. There are four localized legend series and one point for each of the ten most
 * recent sessions, oldest first. Series toggles are taken from the data already in the element, so
 * a user's choices survive a rebuild. A missing range or user yields null, which the element
 * treats as clearing its data.
 */
using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.Session;
using SytaRen.Utilities.Extensions;
using SmartLocalization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Zenject;

namespace SytaRen.Reports
{
    public class GraphRCV : ReportComponentView
    {
        [Inject]
        public CultureInfo Culture { private get; set; }

        protected override void Start()
        {
            base.Start();
        }

        private void Update()
        {

        }

        public override void SetConfig(object componentConfig)
        {
            base.SetConfig(componentConfig);

            GraphData data = CreateGraphData();

            GetElement("graph").SetData(data);
        }

        private GraphData CreateGraphData()
        {
            if (GetRange() != null && GetRange().User != null)
            {
                GraphData dataInElement = GetElement("graph").GetData() as GraphData;
                GraphData data = new GraphData();

                if (dataInElement == null)
                {
                    // On the first build, all four series start switched on, one flag per legend
                    // added below.
                    for (int i = 0; i < 4; i++)
                    {
                        data.Toggled.Add(true);
                    }
                }
                else
                {
                    // Reuses the element's Toggled collection, which GraphREV updates when a
                    // legend is clicked.
                    data.Toggled = dataInElement.Toggled;
                }

                data.Legends.Add(LanguageManager.Instance.GetTextValue("student.profile.graph.legendwords"));
                data.Legends.Add(LanguageManager.Instance.GetTextValue("student.profile.graph.legenderror"));
                data.Legends.Add(LanguageManager.Instance.GetTextValue("student.profile.graph.swpm"));
                data.Legends.Add(LanguageManager.Instance.GetTextValue("student.profile.graph.pwpm"));

                // Takes the newest ten and reverses them to chronological order. With 15 sessions,
                // points are the 6th to 15th by start time, in ascending order.
                IEnumerable<SessionInfo> sessions = GetRange().Sessions
                    .OrderByDescending((s) => s.GlobalStartTime)
                    .Take(10)
                    .Reverse();
                foreach (SessionInfo s in sessions)
                {
                    if (s == null)
                    {
                        continue;
                    }

                    int wordCount = s.PresentedWordsCount;
                    float fractionMisread = SessionUtils.GetFractionMisread(s, GetRange().SessionStats);
                    // Seen WPM exists only for eye-tracked sessions; other sessions plot 0 for it.
                    float[] pointData = new float[] { s.IsEyeTracked ? s.SeenWPM : 0f, s.PresentedWPM };
                    data.Points.Add(new GraphData.Point(SessionUtils.GetMultilineText(s, Culture), wordCount, fractionMisread, pointData));
                }

                return data;
            }
            return null;
        }
    }
}
