/*
 * Shows a LayoutGroup's items one page at a time: only elements whose indices fall on the current
 * page are active, and the rest are hidden. Items come lazily from a resolver delegate, which by
 * default is the group's own layouted children in sibling order. They are cached by item index and
 * reparented under this transform. SetPage places the cached items after any ignoreLayout
 * children, shows the previous and next buttons only when a neighbouring index resolves, and
 * raises OnPageChanged. Update polls for inspector edits and newly resolvable items, then
 * reapplies the page. Awake is guarded, so Clear, ForceUpdate and SetPage call it first and work
 * before Unity does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using SytaRen.Extensions;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using UnityEngine.EventSystems;
using TMPro;

[ExecuteInEditMode]
[RequireComponent(typeof(LayoutGroup))]
public class Paginator : MonoBehaviour
{
    /// <summary>
    /// Returns the GameObject for an item index, or null when that index has no item.
    /// </summary>
    public delegate GameObject ItemResolver(int itemIndex);

    public class PageChangedEvent : UnityEvent<int> { };
    public PageChangedEvent OnPageChanged { get { return onPageChanged; } }

    [SerializeField]
    public UnityEngine.UI.Button previousButton;
    [SerializeField]
    public UnityEngine.UI.Button nextButton;
    [SerializeField]
    public int itemsPerPage = 3;
    /// <summary>
    /// itemsPerPage as last applied; Update compares the two to catch edits made in the inspector.
    /// </summary>
    int lastItemsPerPage = 3;

    [SerializeField]
    int pageIndex = 0;
    /// <summary>
    /// The page SetPage last applied; if pageIndex differs, for example after an inspector edit,
    /// Update reapplies it.
    /// </summary>
    int lastPageIndex = 0;

    LayoutGroup group;
    /// <summary>
    /// An index is added only once the resolver returns a live object, so an index that resolved to
    /// null is asked for again on later lookups.
    /// </summary>
    Dictionary<int, GameObject> items;

    /// <summary>
    /// Awake installs ExistingElementsProvider only when this is still null, so a resolver set
    /// before Awake is kept.
    /// </summary>
    ItemResolver resolver = null;
    bool isAwake = false;
    PageChangedEvent onPageChanged = new PageChangedEvent();

    private void Awake()
    {
        // The guard keeps repeated calls from public methods from recreating the cache.
        if (!isAwake)
        {
            items = new Dictionary<int, GameObject>();
            group = GetComponent<LayoutGroup>();
            if(resolver == null)
            {
                resolver = ExistingElementsProvider;
            }
            isAwake = true;
        }
    }

    void Start()
    {
        SetPage(pageIndex);
        if (previousButton != null)
        {
            previousButton.onClick.AddListener(PreviousPage);
            previousButton.onClick.AddListener(Deselect);
        }
        if(nextButton != null)
        {
            nextButton.onClick.AddListener(NextPage);
            nextButton.onClick.AddListener(Deselect);
        }
    }

    void Update()
    {
        if (items == null) return;

        int len = items.Count;
        // Resolves the current page only to fill the cache; ToArray forces the lazy Select to run,
        // and a larger cache afterwards means new items appeared and the page is redrawn.
        GetElementIndices(lastPageIndex).Select(GetElement).ToArray();

        if (items.Count != len)
        {
            ForceUpdate();
        }
        // An itemsPerPage change already reapplies the page, so the page-index check is needed
        // only in the else branch.
        if(lastItemsPerPage != itemsPerPage)
        {
            lastItemsPerPage = itemsPerPage;
            SetPage(pageIndex);
        }else if(lastPageIndex != pageIndex)
        {
            SetPage(pageIndex);
        }
    }

    public void Clear()
    {
        Awake();

        // Hides every cached item before the cache is dropped, then SetPage(0) resolves page 0
        // afresh.
        foreach (var item in items.Values)
        {
            if (item != null)
            {
                item.gameObject.SetActive(false);
            }
        }

        items.Clear();
        SetPage(0);
    }

    public int GetItemsPerPage()
    {
        return itemsPerPage;
    }

    public void SetLazyElementResolver(ItemResolver resolver)
    {
        this.resolver = resolver;
    }

    public void ForceUpdate()
    {
        Awake();
        SetPage(pageIndex);
    }

    public void SetPage(int index)
    {
        Awake();
        pageIndex = index;
        lastPageIndex = index;

        // Example: itemsPerPage 3 and index 2 give start 6 and end argument 8 for
        // PrimitiveUtils.Range.
        var toUse = GetElementIndices(index).ToArray();
        bool isNotEmptyPage = false;
        // Resolving each index here also caches it; the flag stays false only if none resolves,
        // and the page is applied anyway after the warning.
        foreach (var elementIndex in toUse) {
            var currentElement = GetElement(elementIndex);
            isNotEmptyPage |= currentElement != null;
        }
        if (!isNotEmptyPage)
        {
            Debug.LogWarningFormat("No elements on page {0} which was changed to.", index);
        }

        // Children marked ignoreLayout keep the first sibling slots, and cached items follow in
        // key order so the visual order matches item index.
        int numIgnored = transform.GetChildren<LayoutElement>().Count(le => le.ignoreLayout);

        var allItems = items.Where(kv => kv.Value != null).OrderBy(kv=>kv.Key).ToList();
        for (int i = 0; i < allItems.Count; i++) {
            GameObject g = allItems[i].Value;
            g.transform.SetSiblingIndex(numIgnored + i);
            g.SetActive(toUse.Contains(allItems[i].Key));
        }

        // GameObject converts to bool as true only when the index resolves; on page 0 this probes
        // index -1, for which the default resolver returns null, hiding the previous button.
        bool prevPage = GetElement(toUse.First() - 1);
        // Probing the index after the page also caches that item if it exists.
        bool nextPage = GetElement(toUse.Last() + 1);

        if (previousButton != null) previousButton.gameObject.SetActive(prevPage);
        if (nextButton != null) nextButton.gameObject.SetActive(nextPage);

        onPageChanged.Invoke(pageIndex);
    }

    public void PreviousPage()
    {
        SetPage(pageIndex - 1);
    }

    public void NextPage()
    {
        SetPage(pageIndex + 1);
    }

    /// <summary>
    /// Default resolver: the itemIndex-th child of the group that passes IsLayouted and is not
    /// destroyed (Unity's Equals treats destroyed objects as null), ordered by sibling index;
    /// negative or out-of-range indices give null.
    /// </summary>
    GameObject ExistingElementsProvider(int itemIndex)
    {
        if (itemIndex < 0) return null;
        Transform[] childrenTransforms = group.GetChildren()
                                              .Where(t => t.IsLayouted())
                                              .Where(t => !t.gameObject.Equals(null))
                                              .OrderBy(t => t.GetSiblingIndex())
                                              .ToArray();
        if (childrenTransforms.Length <= itemIndex) return null;
        return childrenTransforms[itemIndex].gameObject;
    }

    bool IsOnPage(int i, int page)
    {
        return GetElementIndices(page).Contains<int>(i);
    }

    IEnumerable<int> GetElementIndices(int page)
    {
        int start = page * itemsPerPage;
        return PrimitiveUtils.Range(start, start + itemsPerPage - 1);
    }

    /// <summary>
    /// On a cache miss it asks the resolver; only a live result is cached and reparented with
    /// worldPositionStays false, so it takes this transform's layout space.
    /// </summary>
    GameObject GetElement(int elementIndex)
    {
        if (!items.ContainsKey(elementIndex))
        {
            var val = resolver(elementIndex);
            if (val)
            {
                items[elementIndex] = val;
                val.transform.SetParent(transform, false);
            }
        }
        if (items.ContainsKey(elementIndex))
        {
            return items[elementIndex];
        }
        return null;
    }

    void Deselect()
    {
        // Clears the UI selection after a button click so the clicked button does not stay
        // selected.
        EventSystem.current.SetSelectedGameObject(null);
    }
}
