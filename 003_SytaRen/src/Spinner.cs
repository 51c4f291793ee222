/*
 * Integer stepper: the increment and decrement buttons change Value, which is clamped to the min
 * and max, shown on the label using the zero text or unit format when set, and raised through
 * OnValueChanged. The serialized value field mirrors private_value; Update notices when they
 * differ, as after an inspector edit or SetDirty, and reapplies the value through the setter.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;

[ExecuteInEditMode]
public class Spinner : MonoBehaviour
{

    [SerializeField]
    UnityEngine.UI.Button increment = null;
    [SerializeField]
    UnityEngine.UI.Button decrement = null;
    [SerializeField]
    TMP_Text label = null;

    [SerializeField]
    int value = 0;

    public class OnValueChangedEvent : UnityEvent<int>
    {

    }

    public OnValueChangedEvent OnValueChanged { get; } = new OnValueChangedEvent();

    /// <summary>
    /// Last value applied by the setter; Update compares it with the serialized field.
    /// </summary>
    int private_value = 0;
    string unit = null;
    string emptyText = null;
    int minValue = int.MinValue;
    int maxValue = int.MaxValue;

    void Start()
    {
        increment.onClick.AddListener(Increment);
        decrement.onClick.AddListener(Decrement);
    }

    void Update()
    {
        if(private_value != value)
        {
            Value = value;
        }
    }

    public int Value
    {
        get
        {
            return private_value;
        }
        set
        {
            // Clamping comes first, so Increment at maxValue keeps the value but still redraws the
            // label and fires the event.
            value = Mathf.Clamp(value, minValue, maxValue);
            private_value = value;
            this.value = value;
            // The zero text takes precedence over the unit format.
            if (value == 0 && emptyText != null)
            {
                label.text = emptyText;
            }
            else if (unit != null)
            {
                // unit is a format string; for example "{0} min" with 5 shows "5 min".
                label.text = string.Format(unit, value.ToString());
            }
            else
            {
                label.text = value.ToString();
            }
            OnValueChanged.Invoke(value);
        }
    }

    public void Increment()
    {
        Value++;
    }

    public void Decrement()
    {
        Value--;
    }

    /// <summary>
    /// Nothing redraws here; SetDirty makes the next Update reapply the value with the new format.
    /// </summary>
    public void SetUnit(string unitFormat)
    {
        unit = unitFormat;
        SetDirty();
    }

    public void SetZeroText(string text)
    {
        emptyText = text;
        // Assigning Value to itself reruns the setter, redrawing the label with the new zero text
        // and raising the event.
        Value = Value;
    }

    /// <summary>
    /// The bound applies from the next Value set; the current value is not clamped again here.
    /// </summary>
    public void SetMinValue(int minValue)
    {
        this.minValue = minValue;
    }

    public void SetMaxValue(int maxValue)
    {
        this.maxValue = maxValue;
    }

    private void SetDirty()
    {
        // The sentinel makes private_value differ from the serialized value, so Update reapplies
        // it next frame, unless the value is itself int.MinValue.
        private_value = int.MinValue;
    }
}
