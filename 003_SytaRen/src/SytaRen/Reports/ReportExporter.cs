/*
 * Renders one user's report as a paginated PDF with sharpPDF. ExportToPDF walks the visible
 * components from the top of the page down. For each one, PlaceComponent asks a
 * ReportLayoutCalculator for element rectangles, converts them to page coordinates and draws text,
 * images, graphs or circles. When a component overflows the space left, its drawn elements are
 * undone and it is retried on a new page. Layout uses UI units with y growing downward, while the
 * page uses paper units (half the UI size) with y growing upward, so every rectangle passes
 * through the scale and flip helpers at the bottom.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SytaRen.DI.Factories;
using SytaRen.Extensions;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Report;
using SytaRen.Utilities.Extensions;
using sharpPDF;
using sharpPDF.Enumerators;
using UnityEngine;
using Zenject;
using static SytaRen.Extensions.LibraryExtensions;
using Color = UnityEngine.Color;
using Debug = UnityEngine.Debug;

namespace SytaRen.Reports
{

    public class ReportExporter
    {
        /// <summary>
        /// Both injected dependencies are used only by GraphToImage: the factory builds the graph
        /// view, and the canvas exporter lays it out and captures it.
        /// </summary>
        [Inject]
        public CanvasExporter CanvasExporter { private get; set; }
        [Inject]
        public ReportElementFactory ElementFactory { private get; set; }

        private static readonly predefinedFont PDF_FONT = predefinedFont.csHelvetica;
        private static readonly PaperType PDF_PAPER_TYPE = PaperType.A4;
        private static readonly string logoResourcePath = "Sprites/logo_a_default";
        /// <summary>
        /// Paper units per UI unit: ScreenToPaper multiplies by it and PaperToScreen divides by it,
        /// so 100 UI pixels become 50 paper units and back.
        /// </summary>
        private static readonly float UI_TO_PAPER_SCALE = 0.5f;
        /// <summary>
        /// Vertical gap in UI units left after each component that used space; it becomes 12 paper
        /// units because ScreenToPaper truncates 12.5.
        /// </summary>
        private static readonly int COMPONENT_BUFFER = 25;

        /// <summary>
        /// Exports the provided report for the user as PDF at the provided path.
        /// </summary>
        /// <param name="report">Report to export</param>
        /// <param name="userId">Id of the user to export the report for</param>
        /// <param name="path">Export path</param>
        public void ExportToPDF(Report report, long userId, string path)
        {
            pdfDocument document = new pdfDocument(report.Info.Title, "SytaRen", false);
            pdfPage page = document.addPage(PDF_PAPER_TYPE);
            AddLogo(page);

            // Margins are a tenth of the page width on every side, so a page 600 units wide gets
            // 60 and leaves 480 usable. y is the top edge of the free space, counted down from the
            // top margin because page coordinates grow upward.
            int margins = page.width / 10;
            int y = page.height - margins;
            int usableWidth = page.width - 2 * margins;

            var components = report.GetFinalDataContent(userId);

            // Hidden components are dropped, and so are those with no false entry in
            // ElementHidden, meaning every element is hidden or the map is empty.
            var visible = components.Components.Where(c =>
                c.Hidden == false && c.ElementHidden.Any(kv => !kv.Value)).ToArray();

            // i advances only when a component is placed or skipped; after a page break the same
            // component is retried on the new page.
            for (int i = 0; i < visible.Length;)
            {
                Report.ComponentData comp = visible[i];

                // Free area for this component: from the left margin to the right margin, and from
                // the bottom margin up to the current y.
                Rect bounds = Rect.MinMaxRect(margins, margins, margins + usableWidth, y);

                int usedHeight;
                bool success = PlaceComponent(comp, bounds, page, out usedHeight);

                if (success)
                {
                    y -= usedHeight;
                    if (usedHeight > 0)
                    {
                        // The buffer is added only when the component actually took space, so a
                        // component that drew nothing leaves no gap.
                        int buffer = ScreenToPaper(COMPONENT_BUFFER);
                        y -= buffer;
                    }

                    i++;
                }
                else if (y == page.height - margins)
                {
                    // Nothing has been placed on this page yet, so a new page would not fit the
                    // component either. It is skipped with a warning.
                    Debug.LogWarningFormat("Component {0} does not fit on a page and was skipped.", i);
                    i++;
                }
                else
                {
                    //Going to new page because no space on this one.
                    page = document.addPage(PDF_PAPER_TYPE);
                    // Resets y to the top margin of the new page; the else-if above compares
                    // against this value to tell that a page is still empty.
                    y = page.height - margins;
                    AddLogo(page);
                }
            }

            // The document is written to path only after all pages are filled.
            document.createPDF(path);
            Debug.LogFormat("Report (id={0}) exported for \"{1}\" to \"{2}\"",
                report.Id, userId, path);
        }

        /// <summary>
        /// Draws the logo at half its pixel size in the top-right corner, 5 paper units (10 UI
        /// units) in from the right and top edges, so a 200x100 logo is drawn 100x50. addImage
        /// receives both the source pixel size and the drawn size.
        /// </summary>
        private void AddLogo(pdfPage page)
        {
            Texture2D logo = Resources.Load<Texture2D>(logoResourcePath);
            byte[] jpeg = TextureToJpeg(logo);

            int width = ScreenToPaper(logo.width);
            int height = ScreenToPaper(logo.height);

            int x = page.width - ScreenToPaper(10) - width;
            int y = page.height - ScreenToPaper(10) - height;
            page.addImage(jpeg, x, y, logo.width, logo.height, width, height);
        }

        /// <summary>
        /// Draws one component inside bounds element by element. It returns false with zero height
        /// as soon as the accumulated layout height exceeds bounds.height, after removing the
        /// elements it drew so the caller can retry on a new page. On success, totalHeight is the
        /// final layout height in paper units.
        /// </summary>
        private bool PlaceComponent(Report.ComponentData comp, Rect bounds, pdfPage page, out int totalHeight)
        {
            var compType = ComponentType.Get(comp.ComponentType);

            // The calculator works in UI units, so the paper width is doubled: 480 paper units
            // give a layout 960 wide.
            ReportLayoutCalculator calc = new ReportLayoutCalculator(compType, PaperToScreen((int) bounds.width));

            //For each visible element type, we will try to add all its instances right here and now.
            //Real elements are sorted by their anchor bindings, so that the generated layout is the same as in UI.
            //Each instance has its own layout.
            var realElements = calc.GetOrderedElements(comp.GetMentionedElements());

            //How many elements were placed in this page
            int added = 0;

            foreach (string elem in realElements)
            {
                // Numbered instances such as Text2 share the placed-element definition of their
                // base name Text; First throws if no definition has that base name.
                ComponentType.PlacedElement chosenPlace = compType.Elements.First(pe => pe.Name == DRASATORUtils.SeparateNumber(elem).Item1);
                Rect localRect = calc.GetBoundsForElement(elem);

                // The offsets are the top-left corner of the free area, so the layout grows
                // downward from bounds.yMax.
                Rect paperRect = ComponentRectToPaper(chosenPlace, localRect, (int)bounds.xMin, (int)bounds.yMax);

                int spaceUsed = 0;
                // Hidden elements are still laid out and recorded with height zero, so elements
                // anchored to them still find their bounds.
                if (!comp.ElementHidden[elem])
                {
                    var data = comp.ElementData.TryGetWithDefault(elem, null);
                    var config = GetElementConfig(comp, elem);
                    spaceUsed = PlaceElement(page, chosenPlace.ElementType, data, config, paperRect);

                    if (spaceUsed > 0)
                    {
                        ++added;
                    }
                }
                // Feeding back the drawn height makes elements laid out later stack below what was
                // actually drawn rather than below the declared size; the paper height is doubled
                // back to UI units.
                calc.SetActualHeight(elem, PaperToScreen(spaceUsed));

                // The overflow check runs after every element, so the component stops at the first
                // element that pushes it past the free area.
                int componentHeight = ScreenToPaper(calc.GetCurrentHeight());
                //Checks if some element was left without place.

                if (componentHeight > bounds.height)
                {
                    totalHeight = 0;
                    // Only elements that reported a positive height were counted in added, and
                    // that count is what gets removed here.
                    page.UndoLastElements(added);
                    return false;
                }
            }
            totalHeight = ScreenToPaper(calc.GetCurrentHeight());

            return true;
        }

        /// <summary>
        /// Returns the ElementConfig of the placed element named by the base name, so Circle2 reads
        /// the config of Circle.
        /// </summary>
        private object GetElementConfig(Report.ComponentData comp, string elem)
        {
            //Getting actual config to use for resolving
            //Complete name
            string elemBase = DRASATORUtils.SeparateNumber(elem).Item1;
            var compType = ComponentType.Get(comp.ComponentType);
            return compType.Elements.First(pe => pe.Name == elemBase).ElementConfig;
        }

        /// <summary>
        /// Places an element on the page.
        /// </summary>
        /// <param name="page">Page to place on</param>
        /// <param name="type">Element type</param>
        /// <param name="elemData">Element data</param>
        /// <param name="elemConfig">Element configuration</param>
        /// <param name="paperRect">Where to place it</param>
        /// <returns>Pixel space used</returns>
        private int PlaceElement(pdfPage page, ReportElementType type, object elemData, object elemConfig, Rect paperRect)
        {
            // Each case returns the height used in paper units. Data is cast with as, so data of
            // the wrong type arrives as null and the text cases then return 0.
            switch (type)
            {
                case ReportElementType.Label:
                    string str = elemData as string;
                    return PlaceText(page, str, paperRect, PDF_FONT, 16);
                case ReportElementType.Title:
                    string title = elemData as string;
                    return PlaceText(page, title, paperRect, PDF_FONT, 26);
                case ReportElementType.TitleOverview:
                    string hero = elemData as string;
                    return PlaceText(page, hero, paperRect, PDF_FONT, 32, predefinedAlignment.csCenter);
                case ReportElementType.Image:
                    string imgPath = elemData as string;
                    return PlaceImage(page, imgPath, paperRect);
                case ReportElementType.Graph:
                    GraphData data = elemData as GraphData;
                    // The graph is rendered at the UI-unit size of the target rectangle, twice its
                    // paper size, and then drawn scaled into paperRect.
                    Rect screenSpace = Rect.MinMaxRect(0, 0, PaperToScreen((int)paperRect.width),
                        PaperToScreen((int)paperRect.height));
                    return PlaceImage(page, GraphToImage(data, screenSpace), paperRect);
                case ReportElementType.Percentage:
                    string percentage = elemData as string;
                    // A bare double config is the font size, and a tuple adds a hex colour. Any
                    // other config falls through to the warning below and nothing is drawn.
                    switch (elemConfig)
                    {
                        case double aDouble:
                            // Sizes from config are rounded, so 17.6 becomes 18.
                            int size = Mathf.RoundToInt((float) aDouble);
                            return PlaceText(page, percentage, paperRect, PDF_FONT, size,
                                predefinedAlignment.csCenter);
                        case JsonTuple<double, string> hasConfig:
                            int size2 = Mathf.RoundToInt((float) hasConfig.First);
                            predefinedColor color = HexToPdfColor(hasConfig.Second);
                            return PlaceText(page, percentage, paperRect, PDF_FONT, size2,
                                predefinedAlignment.csCenter, color);
                    }
                    break;
                    // Circle takes its colour from the config, not from the element data.
                    case ReportElementType.Circle:
                    string hex = elemConfig as string;
                    return PlaceCircle(page, paperRect, hex);
            }

            Debug.LogWarningFormat("Unable to place {0} in PDF.", type);
            return 0;
        }

        /// <summary>
        /// Draws a filled circle centred in paperRect with the rectangle width as its diameter. The
        /// radius is returned as the used height, so a 40-wide rectangle reports 20.
        /// </summary>
        private int PlaceCircle(pdfPage page, Rect paperRect, string hexColor)
        {
            predefinedColor color = HexToPdfColor(hexColor);
            int radius = Mathf.RoundToInt(paperRect.width / 2);
            page.drawCircle((int)paperRect.center.x, (int)paperRect.center.y, radius, color, color);

            return radius;
        }

        /// <summary>
        /// Maps a hex colour string onto sharpPDF's fixed predefined palette.
        /// </summary>
        private predefinedColor HexToPdfColor(string hexColor)
        {
            // A nine-character value ending in 00 maps to csNoColor.
            if (hexColor.Length == 9 && hexColor.Substring(7) == "00")
            {
                return predefinedColor.csNoColor;
            }

            // Only the first seven characters are compared, exactly and case-sensitively, so
            // #FF000080 maps to red while #ff0000 falls through to the default.
            switch (hexColor.SubstringSafe(0, 7))
            {
                case "#FFFFFF":
                    return predefinedColor.csWhite;
                case "#FF0000":
                    return predefinedColor.csRed;
                case "#00FF00":
                    return predefinedColor.csGreen;
                case "#0000FF":
                    return predefinedColor.csBlue;
                case "#FFFF00":
                    return predefinedColor.csYellow;
                case "#00FFFF":
                    return predefinedColor.csCyan;
                case "#000000":
                    return predefinedColor.csBlack;
            }

            // Any value outside the seven listed ones is drawn black.
            return predefinedColor.csBlack;
        }

        /// <summary>
        /// Draws text on the selected page and returns the amount of space of given page it used.
        /// </summary>
        /// <param name="page">Page to draw text on</param>
        /// <param name="text">Text to draw</param>
        /// <param name="paperRect">Bounds for the text</param>
        /// <param name="font">Font to use</param>
        /// <param name="fontSize">Font size</param>
        /// <returns>Pixel space used</returns>
        private int PlaceText(pdfPage page, string text, Rect paperRect, predefinedFont font, int fontSize)
        {
            // Empty text takes no space. The paragraph top is placed 4 units above the rectangle
            // top, the UI font size is halved to paper units, and the second value of
            // addParagraph's result is returned as the used height.
            if (text == null || text.Length == 0) return 0;
            return page.addParagraph(text, (int)paperRect.xMin, (int)paperRect.yMax + 4, font, ScreenToPaper(fontSize), (int)paperRect.width)[1];
        }

        /// <summary>
        /// Draws text on the selected page and returns the amount of space of given page it used.
        /// </summary>
        /// <param name="page">Page to draw text on</param>
        /// <param name="text">Text to draw</param>
        /// <param name="paperRect">Bounds for the text</param>
        /// <param name="font">Font to use</param>
        /// <param name="fontSize">Font size</param>
        /// <returns>Pixel space used</returns>
        private int PlaceText(pdfPage page, string text, Rect paperRect, predefinedFont font, int fontSize,
            predefinedAlignment align)
        {
            return PlaceText(page, text, paperRect, font, fontSize, align, predefinedColor.csBlack);
        }

        private int PlaceText(pdfPage page, string text, Rect paperRect, predefinedFont font, int fontSize,
            predefinedAlignment align, predefinedColor strokeColor)
        {
            if (text == null || text.Length == 0) return 0;
            // Raises the rectangle by half the font size, 16 units for size 32.
            paperRect.y += fontSize/2f;
            // An ArgumentOutOfRangeException from addParagraph is treated as text that does not
            // fit. Each retry lowers the size by one and moves the rectangle down one unit, so 32
            // is tried first, then 31 one unit lower, and so on.
            while (fontSize > 0)
            {
                try
                {
                    return page.addParagraph(text, (int)paperRect.xMin, (int)paperRect.yMax, font, 
                        ScreenToPaper(fontSize), (int)paperRect.width, fontSize, align, strokeColor)[1];
                }
                catch (System.ArgumentOutOfRangeException)
                {
                    fontSize--;
                    paperRect.y--;
                }
            }
            // Reached only when every size down to 1 threw; the text is then dropped and reports
            // no height.
            return 0;
        }

        /// <summary>
        /// Draws image on the selected page and returns the amount of space of given page it used.
        /// </summary>
        /// <param name="page">Page to draw text on</param>
        /// <param name="resourcePath">Path to the image</param>
        /// <param name="paperRect">Bounds for the image</param>
        /// <returns>Pixel space used</returns>
        private int PlaceImage(pdfPage page, string resourcePath, Rect paperRect)
        {
            // Resource paths are taken relative to Sprites/: chart becomes Sprites/chart, while
            // Sprites/chart is used as given.
            const string spritesPath = "Sprites/";
            if (resourcePath == null)
            {
                Debug.LogWarning("Image resource path is missing.");
                return 0;
            }
            if (!resourcePath.StartsWith(spritesPath))
            {
                resourcePath = spritesPath + resourcePath;
            }

            Texture2D image = Resources.Load<Texture2D>(resourcePath);
            if (image == null)
            {
                Debug.LogWarningFormat("Image resource \"{0}\" not found.", resourcePath);
                return 0;
            }

            return PlaceImage(page, image, paperRect);
        }

        /// <summary>
        /// Stretches the texture over the whole paperRect from its bottom-left corner and reports
        /// the rectangle height as used, regardless of the image's own aspect ratio.
        /// </summary>
        private int PlaceImage(pdfPage page, Texture2D image, Rect paperRect)
        {
            byte[] jpeg = TextureToJpeg(image);

            int width =(int) paperRect.width;
            int height = (int) paperRect.height;
            int x = (int) paperRect.xMin;
            int y = (int) paperRect.yMin;
            page.addImage(jpeg, x, y, image.width, image.height, width, height);

            return height;
        }

        /// <summary>
        /// Transparent pixels are first blended onto white, because JPEG has no alpha channel, and
        /// the result is encoded at quality 100.
        /// </summary>
        private byte[] TextureToJpeg(Texture2D image)
        {
            Texture2D noAlpha = RemoveAlpha(image);
            return noAlpha.EncodeToJPG(100);
        }

        /// <summary>
        /// Builds a graph view through the factory, applies the data and sizes it to bounds on the
        /// cleaned canvas. The canvas update and line rebuild run before the capture so the grabbed
        /// pixels show the new size and data. Cleaning the canvas again afterwards leaves it empty
        /// for the next graph.
        /// </summary>
        private Texture2D GraphToImage(GraphData data, Rect bounds)
        {
            //Cleaning canvas to prepare it for export
            CanvasExporter.CleanCanvas();

            const string path = "Instantiate/Report/ReportElementGraph";

            GraphREV rev = ElementFactory.Create(ReportElementType.Graph) as GraphREV;
            MultiGraph graph = rev.GetGraph();
            RectTransform trans = graph.GetComponent<RectTransform>();

            data.ApplyTo(graph);
            CanvasExporter.PlaceInCanvas(trans, bounds);
            Canvas.ForceUpdateCanvases();
            graph.UpdateLines();
            
            Texture2D graphTex = CanvasExporter.GrabToTexture2D(bounds);
            //Cleanup
            CanvasExporter.CleanCanvas();
            return graphTex;
        }

        /// <summary>
        /// Builds a new opaque texture of the same size, with each pixel's colour blended onto
        /// white by its alpha.
        /// </summary>
        private Texture2D RemoveAlpha(Texture2D texture)
        {
            Texture2D newTex = new Texture2D(texture.width, texture.height);
            Color[] colors = texture.GetPixels()
                .Select(c => new Color(RemoveAlpha(c.r, c.a), RemoveAlpha(c.g, c.a), RemoveAlpha(c.b, c.a)))
                .ToArray();

            newTex.SetPixels(colors);

            return newTex;
        }

        private float RemoveAlpha(float color, float alpha)
        {
            // Alpha 0 gives white and alpha 1 keeps the channel; a channel of 0.2 at alpha 0.5
            // becomes 0.6.
            return Mathf.Lerp(1, color, alpha);
        }

        /// <summary>
        /// Converts a layout rectangle (UI units, y measured down from the component top) into a
        /// paper rectangle whose y is its bottom edge. With offsets (60, 700) and a layout rect at
        /// x 40 with yMax 100, x is 60+20=80 and y is 700-50=650.
        /// </summary>
        private Rect ComponentRectToPaper(ComponentType.PlacedElement pe, Rect rect, int xOffset, int yOffset)
        {
            int x = xOffset + ScreenToPaper(rect.xMin);
            int y = yOffset - ScreenToPaper(rect.yMax);

            int width = ScreenToPaper(rect.width);
            int height = ScreenToPaper(rect.height);

            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// The cast truncates toward zero, so 25 gives 12 and 15 gives 7; PaperToScreen of the
        /// result does not always restore the original value.
        /// </summary>
        private int ScreenToPaper(float screenPixels)
        {
            return (int) (screenPixels * UI_TO_PAPER_SCALE);
        }

        private float PaperToScreen(int paperPixels)
        {
            return paperPixels * (1 / UI_TO_PAPER_SCALE);
        }
    }
}
