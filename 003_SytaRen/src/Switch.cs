/*
 * Builds a segmented switch on a ToggleGroup: SetSize clones firstToggle into a row of toggles
 * registered as the group's slave toggles, SetText labels them, and Value turns one on by index.
 * When a toggle turns on, its label takes the on colour, its index is stored as the value and
 * onSwitchChanged fires; a toggle turning off only takes the off colour. Awake and Start are
 * public and guarded, so the event property and the setters run them before Unity does, creating
 * the event and getting the ToggleGroup through SecureComponent.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using SytaRen.Extensions;
using TMPro;
using SytaRen.Utilities.Extensions;
using UnityEngine.Events;

[ExecuteInEditMode]
public class Switch : MonoBehaviour
{

    [SerializeField]
    Color textColorOn = Color.black;
    [SerializeField]
    Color textColorOff = Color.white;

    [SerializeField]
    Toggle firstToggle = null;

    ToggleGroup toggleGroup = null;
    bool isStarted = false;
    int value = 0;

    public class OnSwitchChangedEvent : UnityEvent<int> { }

    /// <summary>
    /// Null until Awake, and so also the sign that Awake has run; toggleGroup is set in the same
    /// step.
    /// </summary>
    OnSwitchChangedEvent onSwitchChangedEvent = null;

    public OnSwitchChangedEvent onSwitchChanged
    {
        get
        {
            // Running Awake here lets listeners subscribe before Unity calls Awake.
            Awake();
            return onSwitchChangedEvent;
        }
    }

    public void Awake()
    {
        if (onSwitchChangedEvent == null)
        {
            onSwitchChangedEvent = new OnSwitchChangedEvent();
            toggleGroup = this.SecureComponent<ToggleGroup>();
        }
    }

    public void Start()
    {
        if (!isStarted)
        {
            Awake();
            isStarted = true;
        }

    }

    void Update()
    {

    }

    public int Value
    {
        get
        {
            return value;
        }
        set
        {
            // The index is stored even when out of range; toggles change only for an index inside
            // the slave list.
            this.value = value;
            Start();
            if (value >= 0 && value < toggleGroup.GetSlaveToggles().Count())
            {
                // Passes true only for the toggle at the chosen position and false for all others.
                toggleGroup.GetSlaveToggles().ForEach((i, t) => t.ForceToggle(i == value));
            }
        }
    }

    public void SetSize(int count)
    {
        Start();
        toggleGroup.ClearSlaveToggles();
        for (int i = 0; i < count; i++) {
            Toggle toggle;
            if (i == 0)
            {
                // Position 0 reuses firstToggle; clearing its listeners keeps repeated SetSize
                // calls from stacking handlers.
                toggle = firstToggle;
                toggle.onValueChanged.RemoveAllListeners();
            }
            else
            {
                toggle = Instantiate(firstToggle);
                toggle.onValueChanged.RemoveAllListeners();
                toggle.transform.SetParent(firstToggle.transform.parent, false);
            }
            toggle.isOn = false;
            // The lambda captures the loop-local toggle, so each handler reports its own toggle.
            toggle.onValueChanged.AddListener(b => OnToggleChanged(toggle, b));
            toggleGroup.AddSlaveToggle(toggle);

        }
    }

    public void SetText(int index, string text)
    {
        // With no toggles yet, the switch defaults to two.
        if (toggleGroup.GetSlaveToggles().IsEmpty())
        {
            SetSize(2);
        }
        // An out-of-range index gives null here and only logs a warning.
        var toggle = toggleGroup.GetSlaveToggles().ElementAtOrDefault(index);
        if (toggle != null)
        {
            toggle.GetComponentInChildren<TMP_Text>().text = text;
        }
        else
        {
            Debug.LogWarningFormat("Unable to set Switch text for toggle at index = {0}", index);
        }
    }

    public void SetText(params string[] text)
    {
        if (toggleGroup.GetSlaveToggles().IsEmpty())
        {
            // Sizes to the text count only when empty; otherwise the existing count stays and
            // extra texts log warnings.
            SetSize(text.Length);
        }
        for (int i = 0; i < text.Length; i++)
        {
            SetText(i, text[i]);
        }
    }

    void OnToggleChanged(Toggle who, bool isToggled)
    {
        var who_label = who.GetComponentInChildren<TMP_Text>();
        who_label.color = isToggled ? textColorOn : textColorOff;

        if (isToggled)
        {
            // Position of the toggle that turned on, found by identity in the slave list.
            var index = toggleGroup.GetSlaveToggles().IndexOf(t => t == who);
            // Writes the field rather than Value, so the toggles are not forced again from inside
            // their own change handler.
            value = index;
            SwitchValueChanged(index);
        }
    }

    void SwitchValueChanged(int switchValue)
    {
        onSwitchChanged.Invoke(switchValue);
    }
}
