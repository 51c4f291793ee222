using UnityEngine;

namespace SytaRen.Plot
{
    /// <summary>
    /// An element placed in a plot; its bounds stretch the axis limits unless IgnoreForBounds is
    /// set.
    /// </summary>
    public interface IPlotElement
    {
        float? XMin { get; }

        float? XMax { get; }

        float? YMin { get; }

        float? YMax { get; }

        bool IgnoreForBounds { get; }

        GameObject gameObject { get; }
    }
}
