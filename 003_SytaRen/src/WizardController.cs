/*
 * Turns a tab controller into a step wizard with Previous and Next buttons. Next on the last
 * enabled tab raises OnCompleted instead of advancing. Start wires the buttons once and hooks tab
 * changes so the buttons are relabelled.
 */
using SmartLocalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class WizardController : TabController
{
    [SerializeField]
    private string textPrev = null;
    [SerializeField]
    private string textNext = null;
    [SerializeField]
    private string textComplete = null;
    [SerializeField]
    private Button btnPrev = null;
    [SerializeField]
    private Button btnNext = null;
    public UnityEvent OnCompleted { get; } = new UnityEvent();
    private bool isStarted = false;

    public void Awake()
    {
    }

    public override void Start()
    {
        // Start is public and can run more than once; the flag stops listeners from being added
        // twice.
        if (!isStarted)
        {
            base.Start();

            // Clears listeners added at runtime before adding this class's own.
            btnPrev.onClick.RemoveAllListeners();
            btnNext.onClick.RemoveAllListeners();

            onTabChanged.AddListener(UpdateButtons);

            // textPrev is used as a localization key, while textNext and textComplete are used as
            // literal labels.
            btnPrev.GetComponentInChildren<TMPro.TMP_Text>().text = LanguageManager.Instance.GetTextValue(textPrev);
            btnPrev.onClick.AddListener(SelectPreviousTab);
            btnNext.onClick.AddListener(OnNextClicked);

            isStarted = true;
        }
    }

    public void SetStepTitles(string[] titles)
    {
        for (int i = 0; i < titles.Length; i++)
        {
            SetTabText(i, titles[i]);
        }
    }

    public void SetCompletedText(string text)
    {
        textComplete = text;
        // Refreshes only when the last tab is selected, where the completion label shows.
        if (GetTabCount() - 1 == GetSelectedTab())
        {
            UpdateButtons();
        }
    }

    public void SetNextText(string text)
    {
        textNext = text;
        // Refreshes only when a later tab exists, where the Next label may show.
        if (GetTabCount() > 1 + GetSelectedTab())
        {
            UpdateButtons();
        }
    }

    public void Complete()
    {
        OnCompleted.Invoke();
    }

    protected override void PositionTab(RectTransform[] tabs)
    {
        if (tabs.Length == 1)
        {
            // A single step hides its tab header.
            tabs[0].gameObject.SetActive(false);
        }
    }

    private void OnNextClicked()
    {
        // The button stays disabled while the step change or completion handlers run, which blocks
        // a second click.
        btnNext.interactable = false;
        if (GetSelectedTab() < GetLastEnabledTab())
        {
            SelectNextTab();
        }
        else
        {
            Complete();
        }
        btnNext.interactable = true;
    }

    private void UpdateButtons(int newTab)
    {
        // Previous shows only past the first enabled tab.
        btnPrev.gameObject.SetActive(GetFirstEnabledTab() < newTab);

        int lastTab = GetLastEnabledTab();
        // Example: with enabled tabs 1 to 3, tab 3 shows textComplete and tab 2 shows textNext.
        string label = (newTab >= lastTab ? textComplete : textNext);
        btnNext.GetComponentInChildren<TMPro.TMP_Text>().text = label;
    }

    private void UpdateButtons()
    {
        UpdateButtons(GetSelectedTab());
    }
}
