// Stands in for CursorRendererOS of the ZenFulcrum Embedded Browser, which shows the page's cursor
// as the system cursor.
using UnityEngine;

namespace ZenFulcrum.EmbeddedBrowser
{
    public class CursorRendererOS : MonoBehaviour
    {
        public bool cursorNormallyVisible { get; set; } = true;
    }
}
