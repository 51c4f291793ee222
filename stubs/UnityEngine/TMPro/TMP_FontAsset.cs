// Stands in for TMP_FontAsset of TextMesh Pro (TMPro). No font files ship, so every font asset is a
// blank placeholder with one simple metric: each character advances half the point size.
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        private const float POINT_SIZE = 90;

        private static TMP_FontAsset defaultFontAsset;

        public FaceInfo faceInfo { get; set; } = new FaceInfo { pointSize = POINT_SIZE };

        /// <summary>
        /// The text element every character of this font uses.
        /// </summary>
        internal TMP_TextElement characterElement { get; } = new TMP_TextElement
        {
            glyph = new Glyph { metrics = new GlyphMetrics { horizontalAdvance = POINT_SIZE / 2 } }
        };

        /// <summary>
        /// The font a text uses when it has none.
        /// </summary>
        internal static TMP_FontAsset Default
        {
            get
            {
                if (defaultFontAsset == null)
                {
                    defaultFontAsset = CreateInstance<TMP_FontAsset>();
                    defaultFontAsset.name = "Default";
                }
                return defaultFontAsset;
            }
        }
    }
}
