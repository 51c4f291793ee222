// Stands in for the selectable controls of Unity UI (UnityEngine.UI): Selectable with its
// navigation, Button, Toggle, Slider, Scrollbar and ScrollRect. Values and listeners are real;
// nothing is drawn and no device input reaches them.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode
        {
            None,
            Automatic,
            Explicit
        }

        public Mode mode { get; set; }

        public Selectable selectOnUp { get; set; }

        public Selectable selectOnDown { get; set; }

        public Selectable selectOnLeft { get; set; }

        public Selectable selectOnRight { get; set; }
    }

    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        private static readonly List<Selectable> enabledSelectables = new List<Selectable>();

        public bool interactable { get; set; } = true;

        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        /// <summary>
        /// Returns only the interactable flag, unlike Unity's Selectable, which also answers false
        /// when an enclosing CanvasGroup disallows interaction.
        /// </summary>
        public virtual bool IsInteractable()
        {
            return interactable;
        }

        /// <summary>
        /// Makes this the event system's selected object.
        /// </summary>
        public virtual void Select()
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, where OnSelect and OnDeselect move the control into or
        /// out of its selected visual state.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
        }

        public virtual Selectable FindSelectableOnLeft()
        {
            return FindSelectable(navigation.selectOnLeft, Vector3.left);
        }

        public virtual Selectable FindSelectableOnRight()
        {
            return FindSelectable(navigation.selectOnRight, Vector3.right);
        }

        public virtual Selectable FindSelectableOnUp()
        {
            return FindSelectable(navigation.selectOnUp, Vector3.up);
        }

        public virtual Selectable FindSelectableOnDown()
        {
            return FindSelectable(navigation.selectOnDown, Vector3.down);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            enabledSelectables.Add(this);
        }

        protected override void OnDisable()
        {
            enabledSelectables.Remove(this);
            base.OnDisable();
        }

        /// <summary>
        /// Explicit navigation names its neighbour. Automatic navigation takes the interactable
        /// selectable that lies most squarely and closest in the direction: the largest
        /// dot(direction, offset) / |offset|².
        /// </summary>
        private Selectable FindSelectable(Selectable explicitTarget, Vector3 direction)
        {
            switch (navigation.mode)
            {
                case Navigation.Mode.Explicit:
                    return explicitTarget;
                case Navigation.Mode.Automatic:
                    enabledSelectables.RemoveAll(other => other == null);
                    Selectable best = null;
                    float bestScore = 0;
                    foreach (Selectable other in enabledSelectables)
                    {
                        if (other == this || !other.IsInteractable() || other.navigation.mode == Navigation.Mode.None)
                        {
                            continue;
                        }
                        // Measures between the two transform positions, unlike Unity, which
                        // measures from the point on this object's rect edge in that direction to
                        // the centre of the other's rect.
                        Vector3 offset = other.transform.position - transform.position;
                        float along = direction.x * offset.x + direction.y * offset.y + direction.z * offset.z;
                        if (along <= 0)
                        {
                            continue;
                        }
                        float score = along / offset.sqrMagnitude;
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = other;
                        }
                    }
                    return best;
                default:
                    return null;
            }
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        /// <summary>
        /// Nothing in this stub invokes onClick, unlike Unity's Button, which invokes it on a
        /// pointer click and on submit.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool on;

        public ToggleEvent onValueChanged = new ToggleEvent();

        /// <summary>
        /// Setting a different value tells onValueChanged.
        /// </summary>
        public bool isOn
        {
            get { return on; }
            set
            {
                if (on != value)
                {
                    on = value;
                    onValueChanged.Invoke(value);
                }
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            on = value;
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float current;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        /// <summary>
        /// Kept within 0..1; setting a different value tells onValueChanged.
        /// </summary>
        public virtual float value
        {
            get { return current; }
            set
            {
                // Clamps to a fixed 0..1, unlike Unity's Slider, which clamps to its
                // minValue..maxValue and can round to whole numbers.
                float clamped = Mathf.Clamp01(value);
                if (current != clamped)
                {
                    current = clamped;
                    onValueChanged.Invoke(clamped);
                }
            }
        }
    }

    public class Scrollbar : Selectable
    {
        private float handleSize = 0.2f;

        /// <summary>
        /// The handle's share of the bar, 0..1.
        /// </summary>
        public float size
        {
            get { return handleSize; }
            set { handleSize = Mathf.Clamp01(value); }
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        public RectTransform content { get; set; }

        public Scrollbar horizontalScrollbar { get; set; }

        public Scrollbar verticalScrollbar { get; set; }

        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        /// <summary>
        /// 1 is the top of the content, 0 the bottom; with no scrolling here it stays at the top.
        /// </summary>
        public float verticalNormalizedPosition { get; set; } = 1;
    }
}
