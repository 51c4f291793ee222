/*
 * Keeps a set of slave toggles in step with one global toggle and can cap how many slaves are on
 * at once. Changing the global toggle pushes its value to the slaves chosen by the policy. Each
 * slave change recomputes the global toggle, which is on only when all of those slaves are on.
 * onToggles records slaves in the order they were turned on, so the oldest can be switched off
 * when the limit is exceeded. The outerCall flag stops the isOn writes made here from re-entering
 * the handlers through their own listeners.
 */
using SytaRen.Extensions;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ToggleGroup : MonoBehaviour
{
    public class GlobalToggleChangedEvent : UnityEvent<bool> { };
    public class SlaveToggleChangedEvent : UnityEvent<Toggle, bool> { };
    public class ToggleLimitChangedEvent : UnityEvent<int> { };
    /// <summary>
    /// Added to each slave when it registers. Enabling or disabling the slave recomputes the global
    /// toggle, which matters under OnlyActive, and destroying it removes it from the group.
    /// </summary>
    public class SlaveToggleEnabledListener : MonoBehaviour
    {
        public ToggleGroup Group { get; set; }
        private void OnEnable()
        {
            UpdateGroup();
        }

        private void OnDisable()
        {
            UpdateGroup();
        }

        private void OnDestroy()
        {
            Group.RemoveSlaveToggle(GetComponent<Toggle>());
        }

        private void UpdateGroup()
        {
            if (Group != null)
            {
                Group.UpdateGlobalToggle();
            }
        }
    }

    public enum GlobalChangePolicy
    {
        All,
        OnlyActive
    }

    public GlobalToggleChangedEvent OnGlobalToggleChanged { get; } = new GlobalToggleChangedEvent();
    public SlaveToggleChangedEvent OnSlaveToggleChanged { get; } = new SlaveToggleChangedEvent();
    public ToggleLimitChangedEvent OnToggleLimitChanged { get; } = new ToggleLimitChangedEvent();

    [SerializeField]
    private Toggle globalToggle = null;
    [SerializeField]
    private Toggle[] slaveToggles = null;
    [SerializeField]
    private GlobalChangePolicy globalChanges = GlobalChangePolicy.All;
    [SerializeField]
    private bool toggleUninteractable = false;
    /// <summary>
    /// Zero or less means no cap.
    /// </summary>
    [SerializeField]
    private int toggleLimit = 0;
    /// <summary>
    /// Slaves that are currently on, oldest first, with each toggle held at most once.
    /// </summary>
    private LinkedList<Toggle> onToggles = new LinkedList<Toggle>();
    /// <summary>
    /// False while a handler is writing isOn, so the callbacks those writes trigger return early.
    /// </summary>
    private bool outerCall = true;

    private void Awake()
    {
        // Also called from AddSlaveToggle and OnGlobalChanged, so the array exists even if they
        // run before Unity calls Awake.
        if (slaveToggles == null)
        {
            ClearSlaveToggles();
        }
    }

    private void Start()
    {
    }

    private void Update()
    {
    }

    public int GetToggleLimit()
    {
        return toggleLimit;
    }

    public void SetToggleLimit(int maxOn)
    {
        if (toggleLimit != maxOn)
        {
            toggleLimit = maxOn;
            // Lowering the limit at once turns off the oldest surplus slaves.
            EnforceMaxToggles();
            OnToggleLimitChanged.Invoke(maxOn);
        }
    }

    public void SetGlobalToggle(Toggle newGlobal)
    {
        this.globalToggle = newGlobal;
        newGlobal.onValueChanged.AddListener(OnGlobalChanged);
    }

    public void SetGlobalChangePolicy(GlobalChangePolicy newPolicy)
    {
        this.globalChanges = newPolicy;
    }

    public void AddSlaveToggle(Toggle newSlave)
    {
        Awake();

        // Duplicates are ignored, so each toggle gets one listener and one array slot.
        if (!slaveToggles.Contains(newSlave))
        {
            // Update slave
            newSlave.SecureComponent<SlaveToggleEnabledListener>().Group = this;

            // Resize slave list
            Toggle[] newSlaveToggles = new Toggle[slaveToggles.Length + 1];
            slaveToggles.ForEach((i, t) => { newSlaveToggles[i] = t; });
            newSlaveToggles[slaveToggles.Length] = newSlave;
            // The lambda captures newSlave, so the shared handler knows which slave fired.
            newSlave.onValueChanged.AddListener(b => OnSlaveChanged(newSlave, b));
            // The array is swapped before the OnSlaveChanged call below, which ignores slaves not
            // in slaveToggles. That call records the new slave's state, applies the limit and
            // refreshes the global toggle.
            slaveToggles = newSlaveToggles;

            // Update global toggle
            OnSlaveChanged(newSlave, newSlave.isOn);
        }
    }

    public void RemoveSlaveToggle(Toggle existingSlave)
    {
        // The array shrinks and the toggle leaves onToggles; it keeps its listener, which is ignored.
        slaveToggles = slaveToggles.Except(existingSlave).ToArray();
        onToggles.Remove(existingSlave);
    }

    public IEnumerable<Toggle> GetSlaveToggles()
    {
        return slaveToggles;
    }

    public void ClearSlaveToggles()
    {
        slaveToggles = new Toggle[0];
        onToggles.Clear();
    }

    private void OnGlobalChanged(bool isOn)
    {
        Awake();

        // Ignores the change when it comes from UpdateGlobalToggle writing globalToggle.isOn.
        if (!outerCall)
        {
            return;
        }
        outerCall = false;

        RemoveDestroyedChildren();
        IEnumerable<Toggle> toggles = GetSlavesFromPolicy();
        foreach (Toggle t in toggles)
        {
            // A slave changes only when its value differs and it is interactable, unless
            // toggleUninteractable is set. Example: turning the global toggle on with A on, B off
            // and interactable, and C off and not interactable turns B on and leaves C untouched.
            if (t.isOn != isOn && (toggleUninteractable || t.interactable))
            {
                // This fires the slave's listener, but OnSlaveChanged returns early while
                // outerCall is false, so onToggles is updated here instead.
                t.isOn = isOn;
                if (isOn && !onToggles.Contains(t))
                {
                    onToggles.AddLast(t);
                }
                else if (!isOn)
                {
                    onToggles.Remove(t);
                }
                OnSlaveToggleChanged.Invoke(t, isOn);
            }
        }
        // Turning many slaves on can exceed the limit, and the earliest entries are then turned
        // off again.
        EnforceMaxToggles();
        OnGlobalToggleChanged.Invoke(isOn);

        outerCall = true;
    }

    private void RemoveDestroyedChildren()
    {
        slaveToggles = slaveToggles
            .Where(t => !t.IsDestroyed())
            .ToArray();
        // Copied to a list first because onToggles cannot change while it is being enumerated.
        onToggles.Where(t => t.IsDestroyed()).ToList().ForEach(t => onToggles.Remove(t));
    }

    private IEnumerable<Toggle> GetSlavesFromPolicy()
    {
        switch (globalChanges)
        {
            case GlobalChangePolicy.All:
                return slaveToggles;
            case GlobalChangePolicy.OnlyActive:
                // The filter is lazy, so activity is checked again on every enumeration, such as
                // the Count, First and All calls in UpdateGlobalToggle.
                return slaveToggles.Where(t => t.isActiveAndEnabled);
        }
        return slaveToggles;
    }

    private void OnSlaveChanged(Toggle slave, bool isOn)
    {
        // Skips re-entrant calls and slaves that were removed but still hold their listener.
        if (!outerCall || !slaveToggles.Contains(slave))
        {
            return;
        }
        outerCall = false;

        if (isOn && !onToggles.Contains(slave))
        {
            onToggles.AddLast(slave);
            // Only a newly turned-on slave can push the count over the limit. Example: with a
            // limit of 2, turning on A, B, then C gives A, B, C, and A is turned off.
            EnforceMaxToggles();
        }
        else if (!isOn)
        {
            onToggles.Remove(slave);
        }

        OnSlaveToggleChanged.Invoke(slave, isOn);

        UpdateGlobalToggle();

        outerCall = true;
    }

    private void UpdateGlobalToggle()
    {
        // Guards the globalToggle.isOn write below against re-entering OnGlobalChanged. The flag
        // is reset to true at the end, even when this is called from OnSlaveChanged.
        outerCall = false;

        IEnumerable<Toggle> toggles = GetSlavesFromPolicy();

        if (toggles.Count() > 0)
        {
            bool firstValue = toggles.First().isOn;
            bool allEqual = toggles.All(t => t.isOn == firstValue);
            if (globalToggle != null)
            {
                // All on gives on, while all off or a mix gives off.
                globalToggle.isOn = allEqual && firstValue;
            }
        }
        else if (globalToggle != null)
        {
            // With no slaves under the policy, the global toggle is off.
            globalToggle.isOn = false;
        }

        outerCall = true;
    }

    private void EnforceMaxToggles()
    {
        while (toggleLimit > 0 && onToggles.Count > toggleLimit)
        {
            Toggle next = onToggles.First.Value;
            onToggles.RemoveFirst();
            // From SetToggleLimit outerCall is true, so this write reaches OnSlaveChanged for
            // slaves with a listener; the slave is already out of onToggles and the global toggle
            // is recomputed. From the other handlers the callback returns early.
            next.isOn = false;
        }
    }
}
