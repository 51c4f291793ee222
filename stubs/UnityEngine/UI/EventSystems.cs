// Stands in for Unity's UI event system (UnityEngine.EventSystems): UIBehaviour, EventSystem with
// its selection and raycast over the UI graphics, the event data, EventTrigger and the handler
// interfaces. There is no input module, so no pointer events come from devices.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    /// <summary>
    /// Base of the UI components; the engine calls these messages like any MonoBehaviour's.
    /// </summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnRectTransformDimensionsChange()
        {
        }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }

        /// <summary>
        /// True once the object has been destroyed (Unity's null test).
        /// </summary>
        public bool IsDestroyed()
        {
            return this == null;
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }

        public Vector2 delta { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }

        /// <summary>
        /// Drawing order: a larger depth is drawn later, in front.
        /// </summary>
        public int depth;
    }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem currentSystem;

        /// <summary>
        /// The event system enabled first (or last set); null once that one is destroyed.
        /// </summary>
        public static EventSystem current
        {
            get { return currentSystem == null ? null : currentSystem; }
            set { currentSystem = value; }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (current == null)
            {
                current = this;
            }
        }

        protected override void OnDisable()
        {
            if (current == this)
            {
                current = null;
            }
            base.OnDisable();
        }

        /// <summary>
        /// Tells the old selection's IDeselectHandlers and the new one's ISelectHandlers.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject)
            {
                return;
            }
            BaseEventData eventData = new BaseEventData(this);
            GameObject previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            if (previous != null)
            {
                foreach (IDeselectHandler handler in previous.GetComponents<IDeselectHandler>())
                {
                    handler.OnDeselect(eventData);
                }
            }
            if (selected != null)
            {
                foreach (ISelectHandler handler in selected.GetComponents<ISelectHandler>())
                {
                    handler.OnSelect(eventData);
                }
            }
        }

        /// <summary>
        /// Every active graphic that is a raycast target and whose rectangle holds the position,
        /// front (largest depth) first; depth is the graphic's place in drawing order.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            Graphic.enabledGraphics.RemoveAll(graphic => graphic == null);
            List<Graphic> drawOrder = Graphic.enabledGraphics
                .Where(graphic => graphic.IsActive())
                .OrderBy(graphic => HierarchyPath(graphic.transform), Comparer<List<int>>.Create(ComparePaths))
                .ToList();
            for (int depth = drawOrder.Count - 1; depth >= 0; depth--)
            {
                Graphic graphic = drawOrder[depth];
                if (graphic.raycastTarget && RectTransformUtility.ContainsScreenPoint(graphic.rectTransform, eventData.position))
                {
                    raycastResults.Add(new RaycastResult { gameObject = graphic.gameObject, depth = depth });
                }
            }
        }

        private static List<int> HierarchyPath(Transform transform)
        {
            List<int> path = new List<int>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                path.Insert(0, t.GetSiblingIndex());
            }
            return path;
        }

        private static int ComparePaths(List<int> a, List<int> b)
        {
            for (int i = 0; i < a.Count && i < b.Count; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }
            return a.Count.CompareTo(b.Count);
        }
    }

    public enum EventTriggerType
    {
        PointerEnter,
        PointerExit
    }

    /// <summary>
    /// Passes the pointer events it receives to the callbacks of its entries for that event.
    /// </summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerEnter;

            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        public void OnPointerEnter(PointerEventData eventData)
        {
            Execute(EventTriggerType.PointerEnter, eventData);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Execute(EventTriggerType.PointerExit, eventData);
        }

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry entry in triggers.Where(entry => entry.eventID == id).ToList())
            {
                entry.callback.Invoke(eventData);
            }
        }
    }
}
