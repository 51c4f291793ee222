// Stands in for two small types of the UnityEngine namespace that the scripts reach only through
// LayoutGroup: RectOffset (a layout group's padding) and DrivenRectTransformTracker (which marks
// the RectTransform values a layout drives; nothing is marked here).
namespace UnityEngine
{
    public class RectOffset
    {
        public int left { get; set; }

        public int right { get; set; }

        public int top { get; set; }

        public int bottom { get; set; }
    }

    public struct DrivenRectTransformTracker
    {
        public void Clear()
        {
        }
    }
}
