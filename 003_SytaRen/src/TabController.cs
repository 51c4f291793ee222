/*
 * Builds a row of tab headers from the Tabs array and shows the content of the selected tab.
 * Update rebuilds the headers when SetDirty was called, the tab count changed or the left padding
 * changed: it clears headerArea, creates one header per tab, hides disabled ones and lays them out
 * left to right with PositionTab. Selection is deferred, since SelectTab only records the index
 * and the next Update applies it through SelectTabImmediately. That method shows the selected
 * content, restyles every header and raises onTabChanged. The previous/next helpers skip disabled
 * tabs.
 */
using System;
using System.Linq;
using SytaRen;
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[ExecuteInEditMode]
public class TabController : MonoBehaviour
{

    /// <summary>
    /// One tab: header label, content root, and a flag that hides both its header and its content.
    /// </summary>
    [Serializable]
    public struct TabGroup
    {
        public string name;
        public RectTransform tab;
        public bool disabled;
    }

    [SerializeField]
    protected RectTransform headerArea = null;
    [SerializeField]
    TabHeader headerPrefab = null;
    [SerializeField]
    Sprite selectedHeaderBg = null;
    [SerializeField]
    Color selectedHeaderTextColor = Color.black;
    [SerializeField]
    Sprite defaultHeaderBg = null;
    [SerializeField]
    Color defaultHeaderTextColor = Color.grey;
    [SerializeField]
    protected float paddingHeadersLeft = 0;
    /// <summary>
    /// Padding at the last rebuild; a different value triggers a rebuild.
    /// </summary>
    float lastPadding = 0;
    [SerializeField]
    int selectedTab = 0;
    /// <summary>
    /// Recorded in Start; Reset returns to it.
    /// </summary>
    int initiallySelectedTab = 0;
    /// <summary>
    /// Selection last applied; Update reapplies when selectedTab differs.
    /// </summary>
    int lastSelectedTab = 0;

    TabHeader[] headers;

    [SerializeField]
    public TabGroup[] Tabs = null;

    public class TabChangedEvent : UnityEvent<int>
    {

    }

    public TabChangedEvent onTabChanged { get; } = new TabChangedEvent();

    /// <summary>
    /// Tab count at the last rebuild.
    /// </summary>
    int lastNumberOfHeaders = 0;
    bool dirty = false;

    // Use this for initialization
    public virtual void Start()
    {
        initiallySelectedTab = selectedTab;
    }

    // Update is called once per frame
    public virtual void Update()
    {
        bool didChange = false;
        if (dirty || Tabs.Length != lastNumberOfHeaders || paddingHeadersLeft != lastPadding)
        {
            didChange = true;
            dirty = false;
            lastPadding = paddingHeadersLeft;
            lastSelectedTab = selectedTab;
            lastNumberOfHeaders = Tabs.Length;
            headerArea.transform.Clear(true);
            // Every header receives the count of enabled tabs as its total, while headers holds
            // one entry per tab, disabled ones included, so headers[i] matches Tabs[i].
            var totalHeaderAmount = Tabs.Count(t => !t.disabled);
            headers = new TabHeader[Tabs.Length];
            int index = 0;
            for (int i = 0; i < Tabs.Length; i++)
            {
                var tabGroup = Tabs[i];
                var tabHeader = Instantiate(headerPrefab);
                tabHeader.transform.SetParent(headerArea, false);
                headers[index] = tabHeader;
                tabHeader.SetIndex(index, totalHeaderAmount, DRASATORConstants.COLOR_GRAY_TEXT);
                tabHeader.SetText(tabGroup.name);
                // A for loop shares one i across iterations, so each closure needs its own copy.
                var finalI = i;
                // A click only records the index; the next Update applies it.
                tabHeader.OnClick.AddListener(() => SelectTab(finalI));
                tabHeader.gameObject.SetActive(!tabGroup.disabled);
                index++;
            }
            if (Tabs.Length > 0)
            {
                PositionTab(headers.Select(b => b.GetComponent<RectTransform>()).ToArray());
            }
        }

        // A rebuild always reapplies the selection so the new headers get their selected or
        // default styling.
        if (didChange || selectedTab != lastSelectedTab)
        {
            SelectTabImmediately(selectedTab);
        }
    }

    /// <summary>
    /// Places enabled headers side by side, and disabled ones take no width. Example: padding 10,
    /// offsetMin.x 0, pivot.x 0.5 and widths 100 and 80 give x 60 for the first header and 10 + 40
    /// + 100 = 150 for the second.
    /// </summary>
    protected virtual void PositionTab(RectTransform[] tabs)
    {
        var totalWidthSoFar = 0f;
        for (int i = 0; i < tabs.Length; i++)
        {
            var theTab = tabs[i];
            if (Tabs[i].disabled)
            {
                continue;
            }
            var tabWidth = theTab.rect.width;
            theTab.anchoredPosition = new Vector2(paddingHeadersLeft + ((tabWidth * theTab.pivot.x)) + headerArea.offsetMin.x + totalWidthSoFar, 0);
            totalWidthSoFar += tabWidth;
        }
    }

    public void SelectPreviousTab()
    {
        // Take keeps the tabs before the current one, and LastIndexOf finds the nearest enabled
        // one; -1 leaves the selection unchanged.
        var lastIndex = Tabs.Take(selectedTab).LastIndexOf(t=>!t.disabled);
        if(lastIndex >= 0)
        {
            SelectTab(lastIndex);
        }
    }

    public void SelectNextTab()
    {
        // The result is relative to selectedTab + 1; for example, with tab 1 selected, tab 2
        // disabled and tab 3 enabled, the distance is 1 and tab 3 is selected.
        int distanceToNext = Tabs.Skip(selectedTab + 1).IndexOf(t=>!t.disabled);
        if(distanceToNext >= 0)
        {
            SelectTab(selectedTab + 1 + distanceToNext);
        }
    }

    public int GetFirstEnabledTab()
    {
        return Tabs.IndexOf(t=>!t.disabled);
    }

    public int GetLastEnabledTab()
    {
        return Tabs.LastIndexOf(t => !t.disabled);
    }

    public void SelectTab(int index)
    {
        selectedTab = index;
    }

    /// <summary>
    /// Selects the tab immediately.
    /// </summary>
    /// <param name="index">The index of the tab to be selected.</param>
    public void SelectTabImmediately(int index)
    {
        // Before the first rebuild, when headers is null, or for an index past the end, only the
        // index is recorded for Update to apply later.
        if (headers != null && Tabs.Length > index)
        {
            selectedTab = index;
            lastSelectedTab = index;
            for (int i = 0; i < Tabs.Length; i++) {
                var go = Tabs[i].tab != null ? Tabs[i].tab.gameObject : null;
                if (go != null)
                {
                    // The selected content is shown only if its tab is enabled, and all other
                    // content is hidden.
                    go.SetActive(i == index ? !Tabs[i].disabled : false);
                }
                else
                {
                    Debug.LogWarningFormat("No content set for tab {0}", i);
                }

                if (headers.Length > i)
                {
                    MarkSelected(headers[i], i == index);
                }
            }

            onTabChanged.Invoke(index);
        } else
        {
            selectedTab = index;
        }
    }

    public void SetTabEnabled(int index, bool isEnabled)
    {
        if (index < Tabs.Length)
        {
            Tabs[index].disabled = !isEnabled;
            // Disabling the selected tab moves the selection to index 0.
            if(GetSelectedTab() == index && !isEnabled)
            {
                SelectTab(0);
            }
            // Headers are rebuilt on the next Update.
            SetDirty();
        }
    }

    public int GetSelectedTab()
    {
        return selectedTab;
    }

    /// <summary>
    /// A changed selection is restored and applied at once by calling Update; an unchanged one just
    /// raises onTabChanged again.
    /// </summary>
    public void Reset()
    {
        if(selectedTab != initiallySelectedTab)
        {
            selectedTab = initiallySelectedTab;
            Update();
        }
        else
        {
            onTabChanged.Invoke(selectedTab);
        }
    }

    public void SetTabText(int index, string text)
    {
        Tabs[index].name = text;
        SetDirty();
    }

    public void SetDirty()
    {
        dirty = true;
        // Clears the headers at once instead of waiting for the rebuild in Update.
        headerArea.transform.Clear(true);
    }

    public int GetTabCount()
    {
        return Tabs.Length;
    }

    /// <summary>
    /// The background sprite is swapped only when the header has an Image; the text and circle
    /// share one colour.
    /// </summary>
    void MarkSelected(TabHeader header, bool isSelected)
    {
        if (header.GetComponent<Image>() != null)
        {
            header.GetComponent<Image>().SetSprite(isSelected ? selectedHeaderBg : defaultHeaderBg, true);
        }
        header.SetTextColor(isSelected ? selectedHeaderTextColor : defaultHeaderTextColor);
        header.SetCircleColor(isSelected ? selectedHeaderTextColor : defaultHeaderTextColor);
    }
}
