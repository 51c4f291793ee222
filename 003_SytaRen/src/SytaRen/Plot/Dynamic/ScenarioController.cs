/*
 * Builds the reading-analysis plot scenarios and runs the dropdown for choosing among them.
 * GenerateScenarios turns a caller-supplied selector from T to its sessions into five aggregated
 * properties, and pairs those properties into two scenarios, each with a set of labelled regions.
 * SetScenarios loads the scenarios into ddScenario as tagged options and wires changes so that the
 * scenario label's markdown trigger and OnScenarioChanged follow the selection. The Get and
 * SetCurrentScenario methods read and move that selection. InstantiateArea turns one region into
 * an area with its own markdown trigger, using the injected MarkdownFactory, which must be set
 * before SetScenarios or InstantiateArea run.
 */
using SytaRen.TransferModel.Session;
using SytaRen.Utilities.Extensions;
using SmartLocalization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Zenject;
using static SytaRen.Extensions.LibraryExtensions;
using static SytaRen.Extensions.UnityExtensions;

namespace SytaRen.Plot.Dynamic
{
  public class ScenarioController : MonoBehaviour
  {
    /// <summary>
    /// Carries the newly selected dropdown index. SetScenarios forwards ddScenario.onValueChanged
    /// to it.
    /// </summary>
    public class ScenarioChangedEvent : UnityEvent<int> { }
    public ScenarioChangedEvent OnScenarioChanged { get; } = new ScenarioChangedEvent();

    [SerializeField] TMP_Text labelScenario = null;
    [SerializeField] TMP_Dropdown ddScenario = null;
    /// <summary>
    /// Prefab cloned by InstantiateArea once per region.
    /// </summary>
    [SerializeField] TextPlotArea areaPrefab = null;

    /// <summary>
    /// selector maps one T to the sessions to aggregate, and each property reduces those sessions
    /// to one value. Property names are localized when this method runs, while scenario and region
    /// titles and descriptions are fixed strings.
    /// </summary>
    public IEnumerable<PlotScenario<T>> GenerateScenarios<T>(Func<T, IEnumerable<SessionInfo>> selector)
    {
      // The scenarios below pick properties by index (2 misread percent, 0 seen WPM, 4 Lix), so
      // reordering or inserting entries here changes what they plot. Speeds of zero are filtered
      // out before averaging, so sessions without a measured speed do not pull the mean down.
      // Reading time sums LengthSeconds and divides by 60, so sessions of 90 and 150 seconds give
      // 240 / 60 = 4.
      var mainVars = new List<PlotProperty<T>> {
        new PlotSubProperty<T, IEnumerable<SessionInfo>>(LanguageManager.Instance.GetTextValue("teacher.analysis.seenwpm"), selector, l => l.Where(s => s.SeenWPM > 0).AverageSafe(s => s.SeenWPM)),
        new PlotSubProperty<T, IEnumerable<SessionInfo>>(LanguageManager.Instance.GetTextValue("teacher.analysis.presentedwpm"), selector, l => l.Where(s => s.PresentedWPM > 0).AverageSafe(s => s.PresentedWPM)),
        new PlotSubProperty<T, IEnumerable<SessionInfo>>(LanguageManager.Instance.GetTextValue("teacher.analysis.misread"), selector, CalcMisreadPct),
        new PlotSubProperty<T, IEnumerable<SessionInfo>>(LanguageManager.Instance.GetTextValue("teacher.analysis.readingtime"), selector, l => l.Sum(s => s.LengthSeconds) / 60),
        new PlotSubProperty<T, IEnumerable<SessionInfo>>(LanguageManager.Instance.GetTextValue("book.lix"), selector, l => l.AverageSafe(s => s.Book.Metadata.Lix)),
      };

      // Each scenario takes a title, a description, two properties and its regions. Limits of
      // float.MaxValue make a region open-ended; InstantiateArea marks such areas IgnoreForBounds
      // when that value ends up in the region's Max.
      return new List<PlotScenario<T>> {
        new PlotScenario<T>("Hastighed og fejlprocent", "Hvad er forholdet mellem elevens læsehastighed og fejlprocent? \nKategorierne svarer til normerede kategorier for individuel højtlæsning tilpasset 3.-7. klassetrin for udvalgte tekster med LIX 9-26 og sætninger af stigende sværhedsgrad. \nLIX er et upræcist mål for sværhedsgrad der ikke tager højde for om teksten faktisk egner sig til aldersgruppen. Kun elever der har læst samme tekst og fået samme instruktion bør sammenlignes direkte. \n(Kilde: IL-Individuel læseundersøgelse, Hogrefe psykologisk forlag, normeret i 1991)", mainVars[2], mainVars[0], new[] {
          new PlotRegion(0, 5, 120, 180, "Hurtig, sikker oplæsning", "Højt tempo og stor sikkerhed. \nVelfungerende, pålidelige afkodnings\u00ADstrategier til tekstens niveau. \nUmiddelbar selvstændig læsning. \nTekster kan være for lette."),
          new PlotRegion(5, 10, 120, 180, "Hurtig, overvejende sikker oplæsning", "Højt tempo. \nFejl kan være forstyrrende for flow og forståelse. \nGrundlæggende afkodnings\u00ADstrategier er overvejende etableret og automatiseret for tekstens niveau."),
          new PlotRegion(10, 100, 120, float.MaxValue, "Hurtig, usikker oplæsning", "Kombinationen af høj læsehastighed og mange fejl kan være tegn på at eleven gætter mere end læser. \nTeksten kan være delvist memoriseret ved gentaget læsning.", true),
          new PlotRegion(0, 5, 60, 120, "Jævn, sikker oplæsning", "Blandet hastighed men stor sikkerhed. \nVelfungerende, pålidelige afkodnings\u00ADstrategier til tekstens niveau. \nNogen automatisering med passager af forsigtig eller afbrudt læsning. \nFejl sjældent opdagede eller forstyrrende."),
          new PlotRegion(5, 10, 60, 120, "Jævn, overvejende sikker oplæsning", "Blandet hastighed. \nFejl kan være forstyrrende for flow og forståelse. \nGrundlæggende afkodnings\u00ADstrategier er overvejende etableret for tekstens niveau. \nNogen automatisering med passager af forsigtig eller afbrudt læsning."),
          new PlotRegion(10, 20, 60, 120, "Jævn, usikker oplæsning", "Blandet hastighed og afbrudt læsning. \nFejl er forstyrrende for flow og forståelse. \nLæsningen kan bære præg af mange gæt. \nGrundlæggende afkodnings\u00ADstrategier for tekstens niveau er ikke fuldt pålidelige selvom nogle kan være automatiserede."),
          new PlotRegion(0, 5, 0, 60, "Langsom, sikker oplæsning", "Lav hastighed men stor sikkerhed. \nPålidelige afkodnings\u00ADstrategier til tekstens niveau. \nMeget forsigtig eller afbrudt læsning. \nFejl sjældent opdagede eller forstyrrende."),
          new PlotRegion(5, 10, 0, 60, "Langsom, overvejende sikker oplæsning", "Lav hastighed men stor sikkerhed. \nPålidelige afkodnings\u00ADstrategier til tekstens niveau. \nMeget forsigtig eller afbrudt læsning. \nFejl sjældent opdagede eller forstyrrende."),
          new PlotRegion(10, 20, 0, 60, "Langsom, usikker oplæsning", "Lav hastighed og afbrudt læsning. \nFejl er forstyrrende for flow og forståelse. \nGrundlæggende afkodnings\u00ADstrategier er ikke fuldt pålidelige eller automatiserede for tekstens niveau."),
          new PlotRegion(20, 100, 0, 120, "Meget afbrudt oplæsning", "Meget afbrudt læsning. \nGrundlæggende afkodnings\u00ADstrategier for tekstens niveau er ikke etableret. \nTeksten kan være frustrerende svær for læseren.", true),
          new PlotRegion(0, 10, 180, float.MaxValue, "Meget hurtig oplæsning","Tempo uegnet til oplæsning. \nVed gentaget læsning kan teksten være memoriseret. \nKontroller læserens forståelse.")
        }),


        new PlotScenario<T>("Hastighed og lix", "Har teksten et passende niveau for eleven? \nFra slutningen af 2. klasse er den forventede læsehastighed ca. 100 ord pr. minut for oplæsning af alderssvarende børnelitteratur. Hvis eleven kan læse op med denne hastighed og få fejl, er teksten altså ikke for svær.\nLIX er et upræcist mål for sværhedsgrad der ikke tager højde for om teksten egner sig til aldersgruppen. Kun elever der har læst samme tekst og fået samme instruktion bør sammenlignes direkte. \n(kilde: Pøhler og Sørensen, Nationale test og anden evaluering af elevens læsning. Dafolo, 2010). \nFor elever der har læst bøger med meget forskellige LIX-tal i SytaRen, er det kun indstillingen ‘seneste læsning’ der giver et pålideligt billede.", mainVars[4], mainVars[0], new[] {
          new PlotRegion(0, 5, 100, float.MaxValue, "Ekstra let","Bemærk at tekster med meget lav LIX kan være svære at forstå."),
          new PlotRegion(5, 10, 100, float.MaxValue, "1. klasse", "Læsehastigheden indikerer at strategier er etableret og automatiseret for tekstens niveau. \nRigtighed og forståelse bør også vurderes."),
          new PlotRegion(10, 15, 100, float.MaxValue, "2. klasse", "Læsehastigheden indikerer at strategier er etableret og automatiseret for tekstens niveau. \nRigtighed og forståelse bør også vurderes."),
          new PlotRegion(15, 20, 100, float.MaxValue, "3. klasse", "Læsehastigheden indikerer at strategier er etableret og automatiseret for tekstens niveau. \nRigtighed og forståelse bør også vurderes."),
          new PlotRegion(20, 25, 100, float.MaxValue, "4. klasse", "Læsehastigheden indikerer at strategier er etableret og automatiseret for tekstens niveau. \nRigtighed og forståelse bør også vurderes."),
          new PlotRegion(25, 30, 100, float.MaxValue, "5.-9. klasse", "Læsehastigheden indikerer at strategier er etableret og automatiseret for tekstens niveau. \nRigtighed og forståelse bør også vurderes."),
          new PlotRegion(30, 35, 100, float.MaxValue, "6.-9. klasse", "Læsehastigheden indikerer at strategier er etableret og automatiseret for tekstens niveau. \nRigtighed og forståelse bør også vurderes."),
          new PlotRegion(35, 40, 100, float.MaxValue, "7.-9. klasse", "Læsehastigheden indikerer at strategier er etableret og automatiseret for tekstens niveau. \nRigtighed og forståelse bør også vurderes."),

          new PlotRegion(0, 5, 0, 100, "Ekstra let", "100 o/min er forventet hastighed ved  oplæsning af alderssvarende tekst fra ca. 3.kl."),
          new PlotRegion(5, 10, 0, 100, "1. klasse", "afkodnings\u00ADstrategier er ikke automatiseret nok til flydende læsning på tekstens niveau."),
          new PlotRegion(10, 15, 0, 100, "2. klasse", "afkodnings\u00ADstrategier er ikke automatiseret nok til flydende læsning på tekstens niveau."),
          new PlotRegion(15, 20, 0, 100, "3. klasse", "afkodnings\u00ADstrategier er ikke automatiseret nok til flydende læsning på tekstens niveau."),
          new PlotRegion(20, 25, 0, 100, "4. klasse", "afkodnings\u00ADstrategier er ikke automatiseret nok til flydende læsning på tekstens niveau."),
          new PlotRegion(25, 30, 0, 100, "5.-9. klasse", "afkodnings\u00ADstrategier er ikke automatiseret nok til flydende læsning på tekstens niveau."),
          new PlotRegion(30, 35, 0, 100, "6.-9. klasse", "afkodnings\u00ADstrategier er ikke automatiseret nok til flydende læsning på tekstens niveau."),
          new PlotRegion(35, 40, 0, 100, "7.-9. klasse", "afkodnings\u00ADstrategier er ikke automatiseret nok til flydende læsning på tekstens niveau."),
        }),
      };
    }


    /// <summary>
    /// Returns null for an empty sequence, so that case stays distinct from a 0 percent average.
    /// Sessions with no presented words are skipped to avoid dividing by zero. Each remaining
    /// session contributes its misread words as a percentage: 3 misread of 60 presented gives 100 *
    /// (3 / 60f) = 5. The float cast keeps integer division from truncating 3 / 60 to 0.
    /// </summary>
    static float? CalcMisreadPct(IEnumerable<SessionInfo> sessions)
    {
      if (sessions.IsEmpty())
        return null;
      else
        return sessions
          .Where(s => s.PresentedWordsCount > 0)
          .AverageSafe(s => 100 * (s.MisreadWords.Count / (float)s.PresentedWordsCount), 0);
    }

    /// <summary>
    /// Filled by Zenject injection. The getter is private, so only this class creates markdown
    /// triggers through it.
    /// </summary>
    [Inject]
    public MarkdownTrigger.Factory MarkdownFactory { private get; set; }


    /// <summary>
    /// The label text is read from LanguageManager once here, so it does not follow later language
    /// changes.
    /// </summary>
    void Start()
    {
      labelScenario.SetTextSafe(LanguageManager.Instance.GetTextValue("teacher.analysis.scenario") + ":");
    }


    void Update()
    {
    }


    /// <summary>
    /// Copies the region's corners, text and label mode onto a fresh clone of areaPrefab. An area
    /// is excluded from bounds when the region asks for it, or when either Max component equals
    /// float.MaxValue, so open-ended regions do not count toward the plot bounds. The markdown puts
    /// the region title as a heading above its description.
    /// </summary>
    public PlotArea InstantiateArea(PlotRegion region, bool alwaysShowText)
    {
      var area = Instantiate(areaPrefab);
      area.Min = region.Min;
      area.Max = region.Max;
      area.IgnoreForBounds = region.IgnoreBounds || Mathf.Approximately(region.Max.x, float.MaxValue) || Mathf.Approximately(region.Max.y, float.MaxValue);
      area.Text = region.Text;
      area.AlwaysShowLabel = alwaysShowText;
      MarkdownFactory.PlaceMarkdownTriggerText(area.gameObject, "# " + region.Text + "\n" + region.Description, new Vector2(0.5f, 0.5f));
      return area;
    }


    /// <summary>
    /// Options are built from the same sequence that the listener indexes with ElementAt, so
    /// dropdown index i maps to the i-th scenario. The markdown listener is attached after
    /// SetOptions, so the trigger is set by hand for the current value right after.
    /// </summary>
    public void SetScenarios<T>(IEnumerable<PlotScenario<T>> scenarios)
    {
      ddScenario.SetOptions(scenarios.Select(s => new Tuple<string, object>(s.Title, s)), true);
      ddScenario.onValueChanged.AddListener(i => SetMarkdownTrigger<T>(scenarios.ElementAt(i)));
      SetMarkdownTrigger<T>(scenarios.ElementAt(ddScenario.value));
      ddScenario.onValueChanged.AddListener(OnScenarioChanged.Invoke);
    }


    /// <summary>
    /// Reads back the scenario objects that SetScenarios stored as option tags.
    /// </summary>
    public IEnumerable<PlotScenario<T>> GetScenarios<T>()
    {
      return ddScenario.GetTags<PlotScenario<T>>();
    }


    public PlotScenario<T> GetCurrentScenario<T>()
    {
      return ddScenario.GetTag<PlotScenario<T>>();
    }


    /// <summary>
    /// Setting value on TMP_Dropdown raises onValueChanged when the index changes, so the markdown
    /// trigger and OnScenarioChanged update through the listeners SetScenarios added.
    /// </summary>
    public void SetCurrentScenario(int index)
    {
      ddScenario.value = index;
    }


    /// <summary>
    /// Selects the option whose tag is this scenario, matching the tags that SetScenarios stored.
    /// </summary>
    public void SetCurrentScenario<T>(PlotScenario<T> scenario)
    {
      ddScenario.SetValueByTag(scenario);
    }


    /// <summary>
    /// Builds the markdown as a heading with the scenario title followed by its description, placed
    /// on the scenario label's object.
    /// </summary>
    void SetMarkdownTrigger<T>(PlotScenario<T> scenario)
    {
      MarkdownFactory.Create(labelScenario.gameObject).MarkdownText = $"# {scenario.Title}\n{scenario.Description}";
    }
  }
}
