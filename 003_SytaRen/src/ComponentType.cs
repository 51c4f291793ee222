/*
 * Holds the fixed catalogue of report component layouts, each a list of named elements with
 * placement data and, for some, default content. The catalogue is stored in a static dictionary
 * keyed by Id and is built lazily by InitializeComps on the first GetAll or Get call. Elements can
 * be placed relative to an earlier element named in RelativeTo, and DefaultData keys reuse those
 * element names. Localized default texts are read from LanguageManager.Instance during that first
 * call, so the localization manager must be available by then. After that, the same stored texts
 * are returned until the catalogue is rebuilt.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using SytaRen.Extensions;
using SytaRen.Utilities;
using SmartLocalization;
using UnityEngine;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Report;

/*****************************************************/

public class ComponentType {

    /// <summary>
    /// Stays null until the first GetAll call; after that it holds the whole catalogue.
    /// </summary>
    private static Dictionary<long, ComponentType> allComps = null;

    [JsonProperty(PropertyName = "Id")]
    public long Id { get; set; }

    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    [JsonProperty(PropertyName = "elements")]
    public List<PlacedElement> Elements { get; set; }

    [JsonProperty(PropertyName = "default_data")]
    public Report.ComponentData DefaultData { get; set; }

    public class PlacedElement {

        [JsonProperty(PropertyName = "type")]
        public ReportElementType ElementType { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "editable")]
        public bool IsEditable { get; set; }

        /// <summary>
        /// Holds different kinds of value depending on the element: a localization key string, a
        /// hex colour string, or a JsonTuple of a number and a hex colour.
        /// </summary>
        [JsonProperty(PropertyName = "element_config")]
        public object ElementConfig { get; set; }

        /// <summary>
        /// Holds the Name of another element in the same component, for example "header" or "icon".
        /// </summary>
        [JsonProperty(PropertyName = "relative_to")]
        public string RelativeTo { get; set; }

        [JsonProperty(PropertyName = "anchor_min")]
        public JsonVector2 AnchorMin { get; set; }

        [JsonProperty(PropertyName = "anchor_max")]
        public JsonVector2 AnchorMax { get; set; }

        [JsonProperty(PropertyName = "pivot")]
        public JsonVector2 Pivot { get; set; }

        [JsonProperty(PropertyName = "offset_min")]
        public JsonVector2 OffsetMin { get; set; }

        [JsonProperty(PropertyName = "offset_max")]
        public JsonVector2 OffsetMax { get; set; }

        [JsonProperty(PropertyName = "size")]
        public JsonVector2 Size { get; set; }

        /// <summary>
        /// Defaults are a Text element that can be edited, with no anchors, and zero pivot, offsets
        /// and size; the catalogue entries below change only the fields that differ from these.
        /// </summary>
        public PlacedElement() {
            ElementType = ReportElementType.Text;
            Name = null;
            IsEditable = true;
            RelativeTo = null;
            AnchorMin = null;
            AnchorMax = null;
            Pivot = new JsonVector2(0, 0);
            OffsetMin = new JsonVector2(0, 0);
            OffsetMax = new JsonVector2(0, 0);
            Size = new JsonVector2(0, 0);
        }

        /// <summary>
        /// True only when both anchors are set; if only one anchor is set, the element counts as
        /// having none.
        /// </summary>
        public bool HasAnchor() {
            return AnchorMin != null && AnchorMax != null;
        }
    }

    public ComponentType() {
        this.Elements = new List<PlacedElement>();
    }

    [JsonIgnore]
    public ReportComponentType Type {
        // Id is cast to int before the enum lookup, so it has to fit in an int for this to match a
        // ReportComponentType member.
        get { return BasicUtils.GetEnumMember<ReportComponentType>((int)Id); }
    }

    //**************************************************************
    // # Static Members #########################################

    public static Dictionary<long, ComponentType> GetAll() {
        if (allComps == null) {
            InitializeComps();
        }
        return allComps;
    }

    public static ComponentType Get(long id) {
        // Indexing throws KeyNotFoundException for an id that InitializeComps does not add.
        return GetAll()[id];
    }

    public static ComponentType Get(ReportComponentType rct) {
        // Each component's Id is the long value of its ReportComponentType, so this lookup matches
        // the ids stored in InitializeComps.
        return Get((long)rct);
    }

    private static void InitializeComps() {
        // One PlacedElement variable is reused, and a fresh instance is created before each
        // element is added; reusing the old instance would let later changes alter elements
        // already in a list.
        allComps = new Dictionary<long, ComponentType>();

        ComponentType COMP_TEXT = new ComponentType();
        COMP_TEXT.Id = (long)ReportComponentType.TextField;
        COMP_TEXT.Name = "report.comp.textfield";

        PlacedElement el;

        el = new PlacedElement();
        el.ElementType = ReportElementType.Header;
        el.Name = "header";
        el.Size = new JsonVector2(0, 50);
        el.ElementConfig = "report.placeholder.header";
        COMP_TEXT.Elements.Add(el);

        el = new PlacedElement();
        el.ElementType = ReportElementType.Text;
        el.Name = "text";
        el.Size = new JsonVector2(0, 100);
        el.ElementConfig = "report.placeholder.text";
        COMP_TEXT.Elements.Add(el);

        // Dictionary.Add throws ArgumentException if two components share an Id.
        allComps.Add(COMP_TEXT.Id, COMP_TEXT);

        ComponentType COMP_ATTENTION = new ComponentType();
        COMP_ATTENTION.Id = (long)ReportComponentType.Attention;
        COMP_ATTENTION.Name = "report.comp.attention";

        // This element has no ElementConfig; its text comes from the "header" entry in DefaultData
        // below.
        el = new PlacedElement();
        el.ElementType = ReportElementType.Header;
        el.Name = "header";
        el.IsEditable = false;
        el.Size = new JsonVector2(0, 50);
        COMP_ATTENTION.Elements.Add(el);

        el = new PlacedElement();
        el.ElementType = ReportElementType.Image;
        el.Name = "icon";
        el.IsEditable = false;
        // The icon is placed against the header with anchors at (0, 1), and the notes, circle and
        // count elements below are in turn placed against the icon.
        el.RelativeTo = "header";
        el.AnchorMin = new JsonVector2(0, 1);
        el.AnchorMax = new JsonVector2(0, 1);
        el.OffsetMin = new JsonVector2(0, 5);
        el.Size = new JsonVector2(50, 50);
        COMP_ATTENTION.Elements.Add(el);

        el = new PlacedElement();
        el.ElementType = ReportElementType.Text;
        el.Name = "notes";
        el.IsEditable = false;
        el.RelativeTo = "icon";
        el.AnchorMin = new JsonVector2(1, 0);
        el.AnchorMax = new JsonVector2(1, 0);
        el.OffsetMin = new JsonVector2(5, 0);
        // The notes element is anchored at (1, 0) of the icon with a horizontal offset of 5 and a
        // zero size.
        el.Size = new JsonVector2(0, 0);
        COMP_ATTENTION.Elements.Add(el);

        el = new PlacedElement();
        el.ElementType = ReportElementType.Circle;
        el.Name = "circle";
        el.IsEditable = false;
        el.RelativeTo = "icon";
        el.AnchorMin = new JsonVector2(1, 0);
        el.AnchorMax = new JsonVector2(1, 0);
        el.Size = new JsonVector2(20, 20);
        // The circle and the count label below share the same anchors, the same 20 by 20 size and
        // the same (-20, 0) offset, so they sit in the same spot.
        el.OffsetMin = new JsonVector2(-20, 0);
        el.ElementConfig = UnityExtensions.ToHex(Color.red);
        COMP_ATTENTION.Elements.Add(el);

        el = new PlacedElement();
        el.ElementType = ReportElementType.Label;
        el.Name = "count";
        el.IsEditable = false;
        el.RelativeTo = "icon";
        el.AnchorMin = new JsonVector2(1, 0);
        el.AnchorMax = new JsonVector2(1, 0);
        el.Size = new JsonVector2(20, 20);
        el.OffsetMin = new JsonVector2(-20, 0);
        el.ElementConfig = new JsonTuple<double, string>(14, UnityExtensions.ToHex(Color.white));
        COMP_ATTENTION.Elements.Add(el);

        COMP_ATTENTION.DefaultData = new Report.ComponentData();
        COMP_ATTENTION.DefaultData.Hidden = false;
        // These keys must match the element names above; the text is looked up in the current
        // language at the time the catalogue is first built.
        COMP_ATTENTION.DefaultData.ElementData.Add("header", LanguageManager.Instance.GetTextValue("report.comp.attention"));
        COMP_ATTENTION.DefaultData.ElementData.Add("icon", "Instantiate/Sprites/missing");
        COMP_ATTENTION.DefaultData.ElementData.Add("notes", LanguageManager.Instance.GetTextValue("report.comp.attention.nonotes"));
        // The count starts as the string "0", because ElementData values are stored as strings
        // here.
        COMP_ATTENTION.DefaultData.ElementData.Add("count", 0.ToString());

        COMP_ATTENTION.DefaultData.ElementHidden.Add("header", false);
        COMP_ATTENTION.DefaultData.ElementHidden.Add("icon", false);
        COMP_ATTENTION.DefaultData.ElementHidden.Add("notes", false);
        COMP_ATTENTION.DefaultData.ElementHidden.Add("count", false);

        allComps.Add(COMP_ATTENTION.Id, COMP_ATTENTION);

        ComponentType COMP_TITLE = new ComponentType();
        COMP_TITLE.Id = (long)ReportComponentType.Title;
        COMP_TITLE.Name = "report.comp.title";

        el = new PlacedElement();
        el.ElementType = ReportElementType.Title;
        el.Name = "title";
        el.IsEditable = true;
        el.ElementConfig = "report.placeholder.header";
        // Title and graph set Pivot to null, replacing the (0, 0) default from the PlacedElement
        // constructor.
        el.Pivot = null;
        el.Size = new JsonVector2(0, 75);
        COMP_TITLE.Elements.Add(el);

        allComps.Add(COMP_TITLE.Id, COMP_TITLE);

        ComponentType COMP_GRAPH = new ComponentType();
        COMP_GRAPH.Id = (long)ReportComponentType.Graph;
        COMP_GRAPH.Name = "report.comp.graph";

        el = new PlacedElement();
        el.ElementType = ReportElementType.Graph;
        el.Name = "graph";
        el.Pivot = null;
        el.Size = new JsonVector2(0, 300);
        COMP_GRAPH.Elements.Add(el);

        allComps.Add(COMP_GRAPH.Id, COMP_GRAPH);

        ComponentType COMP_NOTES = new ComponentType();
        COMP_NOTES.Id = (long)ReportComponentType.Notes;
        COMP_NOTES.Name = "report.comp.notes";

        el = new PlacedElement();
        el.ElementType = ReportElementType.Text;
        el.Name = "notes";
        el.IsEditable = false;
        el.Size = JsonVector2.Zero;
        COMP_NOTES.Elements.Add(el);

        allComps.Add(COMP_NOTES.Id, COMP_NOTES);

        ComponentType COMP_MISREAD = new ComponentType();
        COMP_MISREAD.Id = (long)ReportComponentType.Misread;
        COMP_MISREAD.Name = "report.comp.misread";

        el = new PlacedElement();
        el.ElementType = ReportElementType.Label;
        el.Name = "word";
        el.IsEditable = false;
        el.Size = JsonVector2.Zero;
        // The misread word uses the same JsonTuple form of ElementConfig as the attention count, a
        // number with a red hex colour.
        el.ElementConfig = new JsonTuple<double, string>(24, UnityExtensions.ToHex(Color.red));
        COMP_MISREAD.Elements.Add(el);

        allComps.Add(COMP_MISREAD.Id, COMP_MISREAD);
    }
}
