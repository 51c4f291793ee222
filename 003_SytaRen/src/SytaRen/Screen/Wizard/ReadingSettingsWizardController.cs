/*
 * Drives a three-tab wizard for editing reading settings. The first tab picks books, with filters,
 * a search field and a hover preview; the second sets the start rule, allowed help and termination
 * rule; the third picks a font. GetWizardConfig declares the layout under string keys, and
 * OnWizardConfigured then labels and initialises those components, loads the passed-in settings
 * and applies the customer plan. OnWizardReadyCoroutine later wires up the book selector, the
 * filters and the change listeners. Each change rebuilds a fresh settings object from the
 * controls, which feeds the summary labels, and the same object is handed to onComplete when the
 * wizard finishes. The component keys are the contract shared by every method, so a renamed key
 * must be changed everywhere.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Screen.Wizard {
  public class ReadingSettingsWizardController : IWizardController {
    /// <summary>
    /// Key of the book selector component; its presence is the test for whether the wizard holds
    /// the book tab and its settings controls.
    /// </summary>
    public const string COMP_BOOK_SELECTOR = "books";
    
    /// <summary>
    /// Checked once by ReflectCustomerPlan; a null plan disables the help choice just as a plan
    /// without the help feature does.
    /// </summary>
    private readonly TransferModel.Customer.CustomerPlan customerPlan;
    /// <summary>
    /// Initial values shown in the controls; its BookOptions also preselect books in the selector.
    /// </summary>
    private readonly TransferModel.Planning.ReadingSettings settings;
    /// <summary>
    /// Full book list, including deleted ones; the selector and filters get only non-deleted books,
    /// but the summary text is built from this full list.
    /// </summary>
    private readonly IEnumerable<TransferModel.Book.BookInfo> books;
    private readonly Action<TransferModel.Planning.ReadingSettings> onComplete;
    private readonly Action onError;

    /// <summary>
    /// Created in OnWizardReadyCoroutine; ClearBookFilters and UpdateBookFilterButtonVisible
    /// dereference it and are only hooked up after it exists.
    /// </summary>
    private BookFilterComposite bookFilters;

    private Button btnFilterClear;

    public ReadingSettingsWizardController(TransferModel.Customer.CustomerPlan customerPlan, TransferModel.Planning.ReadingSettings settings, IEnumerable<TransferModel.Book.BookInfo> books, Action<TransferModel.Planning.ReadingSettings> onComplete, Action onError) {
      this.customerPlan = customerPlan;
      this.settings = settings;
      this.books = books;
      this.onComplete = onComplete;
      this.onError = onError;
    }

    /// <summary>
    /// Only declares the layout; nothing here touches live components, which is left to
    /// OnWizardConfigured and OnWizardReadyCoroutine.
    /// </summary>
    public GuiWizard.Config GetWizardConfig() {
      GuiWizard.Config config = new(this) {
        CompleteButtonTextKey = "main.save",
        HeaderTextKey = "student.settings.readingsettings",
      };

      // Auswahlseite
      GuiWizard.WizardTab TAB_Seite1 = config.AddTab(SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.reading.steps1"));
      TAB_Seite1.AddComponent("labelContent", GuiWizard.WizComponentType.Header);
      // Placed on the same row as its header; its visibility is driven by the number of selected
      // books.
      TAB_Seite1.AddComponentNextTo("labelContent", "btnBookClear", GuiWizard.WizComponentType.Button);
      TAB_Seite1.AddComponent(COMP_BOOK_SELECTOR, GuiWizard.WizComponentType.BookSelector);

      // Filter und Vorschau
      TAB_Seite1.AddSideComponent(GuiWizard.WizardTab.Position.Left, "labelFilter", GuiWizard.WizComponentType.Header);
      TAB_Seite1.AddComponentNextTo("labelFilter", "btnFilterClear", GuiWizard.WizComponentType.Button);
      TAB_Seite1.AddSideComponent(GuiWizard.WizardTab.Position.Left, "bookSearch", GuiWizard.WizComponentType.Search);
      TAB_Seite1.AddSideComponent(GuiWizard.WizardTab.Position.Left, "bookFilter", GuiWizard.WizComponentType.SimpleSelector);
      TAB_Seite1.AddSideComponent(GuiWizard.WizardTab.Position.Right, "labelSummary0", GuiWizard.WizComponentType.Header);
      TAB_Seite1.AddSideComponent(GuiWizard.WizardTab.Position.Right, "labelStats0", GuiWizard.WizComponentType.Hint);
      TAB_Seite1.AddSideComponent(GuiWizard.WizardTab.Position.Right, "bookInfo", GuiWizard.WizComponentType.BookInfo);

      // Einstellungen
      GuiWizard.WizardTab TAB_Seite2 = config.AddTab(SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.reading.steps2"));
      TAB_Seite2.AddComponent("labelStart", GuiWizard.WizComponentType.Header);
      TAB_Seite2.AddComponent("ddStart", GuiWizard.WizComponentType.Dropdown);
      TAB_Seite2.AddComponent("labelHelp", GuiWizard.WizComponentType.Header);
      TAB_Seite2.AddComponent("help", GuiWizard.WizComponentType.HelpModesSelector);
      TAB_Seite2.AddComponent("labelTerm", GuiWizard.WizComponentType.Header);
      // Three switch positions: 0 shows the time spinner, 1 the word input, 2 no extra control.
      // This order must match GetEndRuleIndex and EndRuleIndexToEnum.
      var switchTerm = TAB_Seite2.AddSwitch("switchTerm", 3);
      switchTerm.AddComponentRef(0, "spinnerTime");
      switchTerm.AddComponentRef(1, "inputWords");
      switchTerm.AddComponentRef(2, null);
      // The spinner and input are the components the switch positions refer to by key.
      TAB_Seite2.AddComponent("spinnerTime", GuiWizard.WizComponentType.Spinner);
      TAB_Seite2.AddComponent("inputWords", GuiWizard.WizComponentType.Input);

      // Each tab gets its own summary header and stats hint, suffixed 0 to 2; the loops in
      // OnWizardConfigured and UpdateSummaryLabels rely on this numbering.
      TAB_Seite2.AddSideComponent(GuiWizard.WizardTab.Position.Right, "labelSummary1", GuiWizard.WizComponentType.Header);
      TAB_Seite2.AddSideComponent(GuiWizard.WizardTab.Position.Right, "labelStats1", GuiWizard.WizComponentType.Hint);

      // Optische Aspekte
      GuiWizard.WizardTab TAB_Seite3 = config.AddTab(SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.reading.steps3"));
      TAB_Seite3.AddComponent("labelFont", GuiWizard.WizComponentType.Header);
      TAB_Seite3.AddComponent("ddFont", GuiWizard.WizComponentType.Dropdown);

      TAB_Seite3.AddSideComponent(GuiWizard.WizardTab.Position.Right, "labelSummary2", GuiWizard.WizComponentType.Header);
      TAB_Seite3.AddSideComponent(GuiWizard.WizardTab.Position.Right, "labelStats2", GuiWizard.WizComponentType.Hint);

      return config;
    }

    public void OnWizardConfigured(GuiWizard wizard) {
      wizard.IsWizardOverlay = false;

      // Stops here when the layout from GetWizardConfig is absent, since every lookup below
      // assumes those keys exist.
      if (!wizard.HasWizardComponent("labelContent")) return;

      // The hover preview starts hidden.
      wizard.GetWizardComponent<BookInfoPanel>("bookInfo").gameObject.SetActive(false);

      wizard.SetComponentText("labelContent", "wizard.reading.content");
      wizard.SetComponentText("labelFilter", "wizard.reading.filter");
      // Stats labels show the loading text until the first UpdateSummaryLabels call in
      // OnWizardReadyCoroutine replaces it.
      for (int i = 0; i < 3; i++) {
        // Für jede Seite einmal "Vorschau" anzeigen
        string summaryKey = "labelSummary" + i;
        if (wizard.HasWizardComponent(summaryKey)) {
          wizard.SetComponentText(summaryKey, "wizard.reading.summary");
          wizard.GetWizardComponent<TMP_Text>(summaryKey).alignment = TextAlignmentOptions.Right;
          wizard.SetComponentText("labelStats" + i, "main.loading");
        }
      }

      wizard.SetComponentText("labelStart", "wizard.reading.fromrule");
      wizard.SetComponentText("labelHelp", "wizard.reading.help");
      wizard.SetComponentText("labelTerm", "wizard.reading.termination");
      wizard.SetSwitchTextArray("switchTerm", "wizard.reading.termination.switch");
      wizard.GetWizardComponent<TMP_InputField>("inputWords").SetPlaceholder(SmartLocalization.LanguageManager.Instance.GetTextValue("wizard.reading.termination.placeholderwords"));

      if (wizard.HasWizardComponent("labelFont")) {
        wizard.SetComponentText("labelFont", "wizard.reading.font");
      }

      // Allgemein
      wizard.GetWizardComponent<Button>("btnBookClear").GetComponentInChildren<TMP_Text>().SetTextSafe(SmartLocalization.LanguageManager.Instance.GetTextValue("main.clear"));
      wizard.GetWizardComponent<Button>("btnFilterClear").GetComponentInChildren<TMP_Text>().SetTextSafe(SmartLocalization.LanguageManager.Instance.GetTextValue("main.clear"));
      wizard.GetWizardComponent<TMP_Text>("labelStats0").margin = new Vector4(0, 0, 0, 15);

      // Options come from the FromRule enum, so UpdateToSettings and GetCurrentReadingSettings can
      // set and read the choice by tag rather than by position.
      wizard.GetWizardComponent<TMP_Dropdown>("ddStart").SetEnumOptionsLocalized<TransferModel.Planning.ReadingSettings.FromRule>(new int[] { 0, 4 });
      wizard.GetWizardComponent<TMP_InputField>("inputWords").SetNumberInputType(1);
      wizard.GetWizardComponent<Spinner>("spinnerTime").SetMinValue(1);
      if (wizard.HasWizardComponent("ddFont")) {
        SetFontOptions(wizard.GetWizardComponent<TMP_Dropdown>("ddFont"));
      }

      // Order matters: settings are applied first, then the plan. For a plan without the help
      // feature, ReflectCustomerPlan clears the help toggles that the stored settings have just
      // set.
      UpdateToSettings(wizard, settings);
      ReflectCustomerPlan(wizard, customerPlan);
    }

    /// <summary>
    /// A null argument leaves every control as it is. Only the control for the chosen EndRule
    /// receives EndValue, with null shown as 0. For example, EndRule Words with EndValue 150 sets
    /// the switch to 1 and the input to "150", and leaves the spinner untouched.
    /// </summary>
    public void UpdateToSettings(GuiWizard wizard, TransferModel.Planning.ReadingSettings curSettings) {
      if (curSettings == null) return;

      wizard.GetWizardComponent<GuiWizHelpModes>("help").ToggleHelp(curSettings.AllowedHelp, true);

      wizard.GetWizardComponent<TMP_Dropdown>("ddStart").SetValueByTag(curSettings.StartRule);
      wizard.GetWizardComponent<Switch>("switchTerm").Value = GetEndRuleIndex(curSettings.EndRule);
      if (curSettings.EndRule == TransferModel.Planning.ReadingSettings.TerminationRule.Minutes) wizard.GetWizardComponent<Spinner>("spinnerTime").Value = curSettings.EndValue ?? 0;
      if (curSettings.EndRule == TransferModel.Planning.ReadingSettings.TerminationRule.Words) wizard.GetWizardComponent<TMP_InputField>("inputWords").text = (curSettings.EndValue ?? 0).ToString();
      // A null font keeps the dropdown's current choice.
      if (curSettings.Font != null) {
        wizard.GetWizardComponent<TMP_Dropdown>("ddFont").SetValueByTag(curSettings.Font);
      }
    }

    /// <summary>
    /// Maps a rule to its switch position; an unlisted rule falls back to 0, the Minutes position.
    /// </summary>
    private int GetEndRuleIndex(TransferModel.Planning.ReadingSettings.TerminationRule endRule) {
      return endRule switch {
        TransferModel.Planning.ReadingSettings.TerminationRule.Minutes => 0,
        TransferModel.Planning.ReadingSettings.TerminationRule.Words => 1,
        TransferModel.Planning.ReadingSettings.TerminationRule.None => 2,
        _ => 0,
      };
    }

    /// <summary>
    /// Inverse of GetEndRuleIndex; an out-of-range index also yields Minutes.
    /// </summary>
    private TransferModel.Planning.ReadingSettings.TerminationRule EndRuleIndexToEnum(int index) {
      return index switch {
        0 => TransferModel.Planning.ReadingSettings.TerminationRule.Minutes,
        1 => TransferModel.Planning.ReadingSettings.TerminationRule.Words,
        2 => TransferModel.Planning.ReadingSettings.TerminationRule.None,
        _ => TransferModel.Planning.ReadingSettings.TerminationRule.Minutes,
      };
    }

    /// <summary>
    /// Waits one frame before touching components. Deleted books are dropped once, and that single
    /// list is shared by the selector and every filter.
    /// </summary>
    public IEnumerator OnWizardReadyCoroutine(GuiWizard wizard) {
      if (wizard.HasWizardComponent(COMP_BOOK_SELECTOR)) {
        yield return 0;

        GuiWizBookSelector selector = wizard.GetWizardComponent<GuiWizBookSelector>(COMP_BOOK_SELECTOR);
        System.Collections.Generic.List<TransferModel.Book.BookInfo> allBooks = books.Where(b => !b.IsDeleted).ToList();

        Button bookClearButton = wizard.GetWizardComponent<Button>("btnBookClear");
        // The clear button empties the selection, and the selection listener hides the button
        // again once the count falls to 0.
        bookClearButton.onClick.AddListener(selector.ClearSelection);
        selector.OnSelectionChanged.AddListener((l) => UpdateBooksClearButtonVisible(bookClearButton, l.Count()));

        // Buchfilter
        GuiWizSimpleSelector bookFilter = wizard.GetWizardComponent<GuiWizSimpleSelector>("bookFilter");
        bookFilter.table.SetColumnWeak(0);
        // The composite is handed to the selector before any filter is added; filters added
        // afterwards still reach it through the same instance.
        bookFilters = new BookFilterComposite(allBooks);
        selector.SetFilter(bookFilters);
        // Books without metadata give a null publisher.
        BookFilterString publisherFilter = new("book.publisher", b => b.Metadata?.Publisher);
        publisherFilter.PlaceIn(bookFilter, 0, allBooks);
        bookFilters.AddBookFilter(publisherFilter);
        BookFilterBookBundle bundleFilter = new("book.bundle");
        bundleFilter.PlaceIn(bookFilter, 4, allBooks);
        bookFilters.AddBookFilter(bundleFilter);
        // Search has no PlaceIn call because it reads the separate bookSearch field rather than a
        // row in bookFilter.
        BookFilterSearch searchFilter = new(wizard.GetWizardComponent<SearchField>("bookSearch"));
        bookFilters.AddBookFilter(searchFilter);
        // Missing metadata is treated as 0, so such books fall at the low end of this range.
        BookFilterFloat lixFilter = new("book.lix", b => b.Metadata?.Lix ?? 0f);
        lixFilter.PlaceIn(bookFilter, 1, allBooks);
        bookFilters.AddBookFilter(lixFilter);
        BookFilterFloat letFilter = new("book.let", b => b.Metadata?.Lettal ?? 0f, "", false, true, SmartLocalization.LanguageManager.Instance.GetTextValue("main.unknown"));
        letFilter.PlaceIn(bookFilter, 2, allBooks);
        bookFilters.AddBookFilter(letFilter);
        // Filters on the percentage the book reports for this word type, shown with a "%" unit.
        BookFilterFloat wordtypeFilter = new("wordtype.defaultsound", b => b.GetWordTypePercent("wordtype.defaultsound"), "%", false, false, null);
        wordtypeFilter.PlaceIn(bookFilter, 3, allBooks);
        bookFilters.AddBookFilter(wordtypeFilter);

        btnFilterClear = wizard.GetWizardComponent<Button>("btnFilterClear");
        btnFilterClear.onClick.AddListener(ClearBookFilters);
        // The listener keeps the button in step with later filter changes; the direct call sets
        // its state before any change happens.
        bookFilters.OnFilterChanged.AddListener(UpdateBookFilterButtonVisible);
        UpdateBookFilterButtonVisible();

        // Alles frisch rendern, damit die Filter-Spalte ihre endgültige Größe hat
        yield return 0;

        // Bücher
        selector.SetBooks(allBooks, settings.BookOptions);
        // Gives the selector a way to build the current settings from the controls whenever it
        // needs them.
        selector.SetReadingSettingsController(() => GetCurrentReadingSettings(wizard));
        // Initial visibility has to be set by hand, since the selection listener fires only on
        // later changes.
        UpdateBooksClearButtonVisible(bookClearButton, selector.GetToggledBookIds().Count());

        // Einstellungen
        selector.OnSelectionChanged.AddListener(_ => UpdateSummaryLabels(wizard));
        wizard.GetWizardComponent<TMP_Dropdown>("ddStart").onValueChanged.AddListener(_ => UpdateSummaryLabels(wizard));
        wizard.GetWizardComponent<GuiWizHelpModes>("help").OnSelectionChanged.AddListener(_ => UpdateSummaryLabels(wizard));
        wizard.GetWizardComponent<Switch>("switchTerm").onSwitchChanged.AddListener(_ => UpdateSummaryLabels(wizard));
        wizard.GetWizardComponent<Spinner>("spinnerTime").OnValueChanged.AddListener(_ => UpdateSummaryLabels(wizard));
        wizard.GetWizardComponent<TMP_InputField>("inputWords").onValueChanged.AddListener(_ => UpdateSummaryLabels(wizard));

        UpdateSummaryLabels(wizard);

        // Mouse-over Buchvorschau
        BookInfoPanel bookInfo = wizard.GetWizardComponent<BookInfoPanel>("bookInfo");
        // Hovering a book shows it in the preview panel.
        selector.OnBookHover.AddListener((b) => bookInfo.SetBook(b));
      }
      // Without a book selector the coroutine only yields this one frame.
      yield return 0;
    }

    private void UpdateBooksClearButtonVisible(Button btn, int selected) {
      bool nowActive = selected > 0;
      // SetActive is called only when the state actually changes.
      if (btn.gameObject.activeSelf != nowActive) {
        btn.gameObject.SetActive(nowActive);
      }
    }

    private void ReflectCustomerPlan(GuiWizard wizard, TransferModel.Customer.CustomerPlan plan) {
      // A null plan, or a plan missing the help feature, greys the label to half alpha, locks the
      // help control and clears all help toggles. A plan that has the feature leaves everything as
      // it was.
      if (plan == null || !plan.Features.ContainsKey(TransferModel.Enum.PlanFeature.StudentHelp)) {
        wizard.GetWizardComponent<TMP_Text>("labelHelp").color = DRASATORConstants.COLOR_GRAY_BOOK_WORD.WithAlpha(0.5f);
        var graphic = wizard.GetWizardComponent<GuiWizHelpModes>("help");
        graphic.Interactable = false;
        graphic.ToggleHelp(new TransferModel.Planning.ReadingHelpType[0], true);
      }
    }

    /// <summary>
    /// Builds a new object on each call. When the book selector is absent, every field keeps its
    /// default.
    /// </summary>
    private TransferModel.Planning.ReadingSettings GetCurrentReadingSettings(GuiWizard wizard) {
      TransferModel.Planning.ReadingSettings settings = new();
      if (wizard.HasWizardComponent(COMP_BOOK_SELECTOR)) {
        settings.BookOptions = new(wizard.GetWizardComponent<GuiWizBookSelector>(COMP_BOOK_SELECTOR).GetToggledBookIds());
        settings.StartRule = wizard.GetWizardComponent<TMP_Dropdown>("ddStart").GetTag<TransferModel.Planning.ReadingSettings.FromRule>();
        settings.AllowedHelp = new(wizard.GetWizardComponent<GuiWizHelpModes>("help").GetToggledHelp().Select(h => h.GetHelpType()));
        settings.EndRule = EndRuleIndexToEnum(wizard.GetWizardComponent<Switch>("switchTerm").Value);
        switch (settings.EndRule) {
          case TransferModel.Planning.ReadingSettings.TerminationRule.None:
            settings.EndValue = null;
            break;
          case TransferModel.Planning.ReadingSettings.TerminationRule.Words:
            // Unparsable or non-positive text means no limit. For example, "abc" parses as 0 and
            // "-5" as -5, and both give null, while "120" gives 120.
            int.TryParse(wizard.GetWizardComponent<TMP_InputField>("inputWords").text, out int userWordCount);
            settings.EndValue = userWordCount <= 0 ? null : userWordCount;
            break;
          case TransferModel.Planning.ReadingSettings.TerminationRule.Minutes:
            // The spinner value is taken as is, with no parsing.
            settings.EndValue = wizard.GetWizardComponent<Spinner>("spinnerTime").Value;
            break;
        }
        if (wizard.HasWizardComponent("ddFont")) {
          // Reads the raw tag, the same value UpdateToSettings matches when restoring Font.
          settings.Font = wizard.GetWizardComponent<TMP_Dropdown>("ddFont").GetTag<string>();
        }
      }
      return settings;
    }

    /// <summary>
    /// Re-reads the controls rather than caching. With no book selected, it calls onError and
    /// returns false; otherwise it passes the settings to onComplete and returns true. onComplete
    /// may be null, but onError is called directly.
    /// </summary>
    public bool OnWizardCompleted(GuiWizard wizard) {
      var settings = GetCurrentReadingSettings(wizard);
      if (settings.BookOptions.Count() <= 0) {
        onError();
        return false;
      }
      onComplete?.Invoke(settings);
      return true;
    }

    private void ClearBookFilters() {
      // The button state is refreshed right after clearing, without waiting for a change event.
      bookFilters.Clear();
      UpdateBookFilterButtonVisible();
    }

    private void UpdateBookFilterButtonVisible() {
      btnFilterClear.gameObject.SetActive(!bookFilters.IsClear);
    }

    /// <summary>
    /// Each font name stays as the tag, while its label gets a space before each capital letter and
    /// is then trimmed; for example, "AbcDef" becomes " Abc Def" and then "Abc Def". Each option's
    /// text is drawn in its own font.
    /// </summary>
    private void SetFontOptions(TMP_Dropdown dropdown) {
      if (dropdown == null) return;

      var fonts = new[] { "Quicksand", "OpenDyslexic" };
      dropdown.SetOptions(fonts,
          s => s.Replace(SpaceBeforeCapital).Trim(),
          (s, t) => t.SetFontResource(s));
    }

    /// <summary>
    /// Returns the character with a space inserted before it when it is uppercase, and on its own
    /// otherwise.
    /// </summary>
    private IEnumerable<char> SpaceBeforeCapital(char c) {
      if (char.IsUpper(c)) return new[] { ' ', c };
      else return new[] { c };
    }

    /// <summary>
    /// The summary text is built once from the current settings, the full book list and the help
    /// modes available, then written to every stats label that exists.
    /// </summary>
    private void UpdateSummaryLabels(GuiWizard wizard) {
      GuiWizHelpModes help = wizard.GetWizardComponent<GuiWizHelpModes>("help");
      var settings = GetCurrentReadingSettings(wizard);
      string summary = DRASATORUtils.GetReadingSettingsText(settings, books, help.GetAvailableHelp());
      for (int i = 0; i < 3; i++) {
        string statsKey = "labelStats" + i;
        if (wizard.HasWizardComponent(statsKey)) {
          wizard.GetWizardComponent<TMP_Text>(statsKey).SetText(summary);
        }
      }
    }
  }
}
