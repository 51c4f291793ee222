// Stands in for the UI-module types of the UnityEngine namespace: Canvas (a screen-space overlay
// canvas: its world units are screen pixels), CanvasGroup and RectTransformUtility. Drawing is
// plain.
namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }

        public int sortingOrder { get; set; }

        public float scaleFactor { get; set; } = 1;

        /// <summary>
        /// The whole screen, as for an overlay canvas.
        /// </summary>
        public Rect pixelRect
        {
            get { return new Rect(0, 0, Screen.width, Screen.height); }
        }

        /// <summary>
        /// Canvases are not drawn here, so there is nothing to bring up to date.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The screen point in the rectangle's local space (an overlay canvas, so the camera is
        /// not used and world units are pixels).
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        internal static bool ContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            Vector2 localPoint;
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out localPoint) && rect.rect.Contains(localPoint);
        }
    }
}
