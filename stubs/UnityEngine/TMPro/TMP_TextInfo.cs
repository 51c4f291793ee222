// Stands in for the layout information of TextMesh Pro (TMPro): TMP_TextInfo with its character,
// word, line and mesh entries, as TMP_Text's measure fills them.
using UnityEngine;

namespace TMPro
{
    public class TMP_TextInfo
    {
        public int characterCount;

        public int lineCount;

        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];

        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];

        public TMP_WordInfo[] wordInfo = new TMP_WordInfo[0];

        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo() };
    }

    /// <summary>
    /// One printed character (rich-text tags are not characters). x values are in the text's
    /// local space.
    /// </summary>
    public struct TMP_CharacterInfo
    {
        public char character;

        public bool isVisible;

        /// <summary>
        /// Left edge of the character.
        /// </summary>
        public float origin;

        /// <summary>
        /// Where the next character starts.
        /// </summary>
        public float xAdvance;

        /// <summary>
        /// First of the character's four vertices in the mesh colours (visible characters only).
        /// </summary>
        public int vertexIndex;

        public int materialReferenceIndex;

        public TMP_FontAsset fontAsset;

        public TMP_TextElement textElement;

        internal float descender;

        internal float ascender;
    }

    public struct TMP_WordInfo
    {
        public int firstCharacterIndex;

        public int lastCharacterIndex;
    }

    public struct TMP_LineInfo
    {
        /// <summary>
        /// Width of the line's visible characters.
        /// </summary>
        public float length;

        /// <summary>
        /// Width of the line up to its last character's advance, trailing spaces included.
        /// </summary>
        public float maxAdvance;

        public Extents lineExtents;
    }

    public struct Extents
    {
        public Vector2 min;

        public Vector2 max;
    }

    public class TMP_MeshInfo
    {
        public Color32[] colors32 = new Color32[0];
    }

    public class TMP_TextElement
    {
        public UnityEngine.TextCore.Glyph glyph { get; set; }
    }
}
