/*
 * Lets a UI element be dragged only horizontally, and converts its x position to and from a
 * fraction of the screen width.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace SytaRen {

    public class TrackerPositionDragger : MonoBehaviour, IDragHandler {

        public RectTransform RectTransform {
            get { return GetComponent<RectTransform>(); }
        }

        private void Start() {
        }

        void Update() {
        }

        public void OnDrag(PointerEventData eventData) {
            var pos = RectTransform.localPosition;
            RectTransform.localPosition = new Vector3(pos.x + eventData.delta.x, pos.y, pos.z);
        }

        /// <summary>
        /// World x divided by screen width. With a width of 1920, x 960 gives 0.5, and
        /// SetNormalizedX(0.5) puts it back at 960.
        /// </summary>
        public float GetNormalizedX() {
            return RectTransform.position.x / UnityEngine.Screen.width;
        }

        public void SetNormalizedX(float normalizedValue) {
            var pos = RectTransform.position;
            pos.x = normalizedValue * UnityEngine.Screen.width;
            RectTransform.position = pos;
        }

    }

}
