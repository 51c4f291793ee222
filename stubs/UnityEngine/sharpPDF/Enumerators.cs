// Stands in for sharpPDF.Enumerators of the sharpPDF build the report export was written against:
// the predefined fonts, colours and paragraph alignments it names.
namespace sharpPDF.Enumerators
{
    /// <summary>
    /// A standard PDF font, which every reader has, so nothing is embedded.
    /// </summary>
    public enum predefinedFont
    {
        csHelvetica
    }

    /// <summary>
    /// csNoColor paints nothing: no fill, no stroke, invisible text.
    /// </summary>
    public enum predefinedColor
    {
        csNoColor,
        csBlack,
        csWhite,
        csRed,
        csGreen,
        csBlue,
        csYellow,
        csCyan
    }

    public enum predefinedAlignment
    {
        csLeft,
        csCenter
    }
}
