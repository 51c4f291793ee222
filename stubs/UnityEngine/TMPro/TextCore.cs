// Stands in for the glyph and face metrics of UnityEngine.TextCore that TextMesh Pro's font assets
// carry.
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        /// <summary>
        /// The size the glyph metrics are given at.
        /// </summary>
        public float pointSize { get; set; }
    }

    public struct GlyphMetrics
    {
        public float horizontalAdvance { get; set; }
    }

    public class Glyph
    {
        public GlyphMetrics metrics { get; set; }
    }
}
