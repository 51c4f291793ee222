/*
 * Pushes serialized graph data into a MultiGraph. The graph is cleared first, then legends, points
 * and per-series toggles are applied in that order; null data leaves it empty with a warning.
 */
using SytaRen.TransferModel.Report;
using UnityEngine;
using System.Linq;
using SytaRen.Utilities.Extensions;

namespace SytaRen.Extensions
{
    public static partial class TransferModelExtensions
    {
        public static void ApplyTo(this GraphData data, MultiGraph graph)
        {
            graph.Clear();
            if (data != null)
            {
                // The first two legends are passed on their own and the rest as an array, so
                // Legends needs at least two entries.
                graph.SetLegends(data.Legends[0], data.Legends[1], data.Legends.Skip(2).ToArray());
                foreach (var point in data.Points)
                {
                    graph.AddPoint(point.Text, point.ColumnValue, point.PlotValues, point.ColumnFraction, null);
                }
                for (int i = 0; i < data.Toggled.Count; i++)
                {
                    graph.ToggleGlobal(i, data.Toggled[i]);
                }
            }
            else
            {
                Debug.LogWarningFormat("No GraphData given to apply!");
            }
        }
    }
}
