// Stands in for TMP_Text and TextMeshProUGUI of TextMesh Pro (TMPro): the text with its settings
// and a simple deterministic measure instead of font rendering. Each printed character advances
// by its font's glyph advance scaled to the font size (half the size with the placeholder fonts);
// a line is 0.8 of the size above the baseline and 0.2 below, with 0.2 between lines; with word
// wrapping on, lines break at spaces (inside a word only when the word alone is too wide) so they
// fit the rect width less the margins; rich-text tags (<...>) are not characters. The protected
// and private members TMP_TextMeasured reaches keep the names it looks for.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Lays out text with fixed metrics so that layout code gets stable numbers. Each setter that
    /// changes the layout marks it dirty, and textInfo, textBounds, GetTextInfo and the preferred
    /// sizes all run LayoutText on the processing array that SetTextInternal fills. Every path
    /// except textInfo leaves the layout dirty, so the next textInfo lays out this component's own
    /// text again. A Bold fontStyle never widens characters here, whereas TextMesh Pro adds its
    /// bold spacing to each advance.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101,
        Top = 0x102,
        TopRight = 0x104,
        Right = 0x204,
        Center = 0x202,
        BottomLeft = 0x401,
        Bottom = 0x402,
        BaselineRight = 0x804,
        CaplineLeft = 0x1001,
        Capline = 0x1002
    }

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextOverflowModes
    {
        Overflow
    }

    public enum TMP_VertexDataUpdateFlags
    {
        Colors32
    }

    public abstract class TMP_Text : Graphic, ILayoutElement
    {
        private const float ASCENT = 0.8f;
        private const float DESCENT = 0.2f;
        private const float LINE_GAP = 0.2f;

        protected static readonly Vector2 k_LargePositiveVector2 = new Vector2(2147483647, 2147483647);

        protected float m_fontSize = 36;
        protected bool m_enableWordWrapping = true;
        protected bool m_isCalculatingPreferredValues;
        protected float m_charWidthAdjDelta;
        protected int m_AutoSizeIterationCount;
        protected TMP_TextInfo m_textInfo = new TMP_TextInfo();

        /// <summary>
        /// The characters the next measure lays out.
        /// </summary>
        private char[] m_TextProcessingArray = new char[0];

        private string m_text = string.Empty;
        private TMP_FontAsset m_fontAsset;
        private Vector4 m_margin;
        private bool m_richText = true;
        private TextAlignmentOptions m_alignment = TextAlignmentOptions.TopLeft;
        private bool layoutDirty = true;
        private Rect laidOutRect;

        public virtual string text
        {
            get { return m_text; }
            set
            {
                m_text = value;
                SetTextInternal(value);
                layoutDirty = true;
            }
        }

        /// <summary>
        /// A text with no font (or given null) uses the blank default font asset.
        /// </summary>
        public TMP_FontAsset font
        {
            get { return m_fontAsset != null ? m_fontAsset : TMP_FontAsset.Default; }
            set
            {
                m_fontAsset = value;
                layoutDirty = true;
            }
        }

        public float fontSize
        {
            get { return m_fontSize; }
            set
            {
                m_fontSize = value;
                layoutDirty = true;
            }
        }

        /// <summary>
        /// Auto-sizing is kept as a setting only; the size stays fontSize.
        /// </summary>
        public bool enableAutoSizing { get; set; }

        public float fontSizeMax { get; set; } = 72;

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment
        {
            get { return m_alignment; }
            set
            {
                m_alignment = value;
                layoutDirty = true;
            }
        }

        public bool richText
        {
            get { return m_richText; }
            set
            {
                m_richText = value;
                layoutDirty = true;
            }
        }

        public bool enableWordWrapping
        {
            get { return m_enableWordWrapping; }
            set
            {
                m_enableWordWrapping = value;
                layoutDirty = true;
            }
        }

        public TextOverflowModes overflowMode { get; set; }

        /// <summary>
        /// Left, top, right, bottom (x, y, z, w) space between the rect and the text.
        /// </summary>
        public virtual Vector4 margin
        {
            get { return m_margin; }
            set
            {
                m_margin = value;
                layoutDirty = true;
            }
        }

        public override Color color
        {
            get { return base.color; }
            set
            {
                base.color = value;
                layoutDirty = true;
            }
        }

        public float alpha
        {
            get { return color.a; }
            set { color = new Color(color.r, color.g, color.b, value); }
        }

        /// <summary>
        /// The layout of the current text, measured again when the text, a setting or the rect
        /// size changed.
        /// </summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                Rect rect = GetRect();
                if (layoutDirty || rect.width != laidOutRect.width || rect.height != laidOutRect.height)
                {
                    SetTextInternal(m_text);
                    float width = rect.width - m_margin.x - m_margin.z;
                    LayoutText(m_fontSize, width, m_enableWordWrapping && width > 0);
                    layoutDirty = false;
                    laidOutRect = rect;
                }
                return m_textInfo;
            }
        }

        /// <summary>
        /// The box around the visible characters in local space.
        /// </summary>
        public Bounds textBounds
        {
            get
            {
                TMP_TextInfo info = textInfo;
                Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
                bool any = false;
                for (int i = 0; i < info.characterCount; i++)
                {
                    TMP_CharacterInfo character = info.characterInfo[i];
                    if (!character.isVisible)
                    {
                        continue;
                    }
                    Vector3 min = new Vector3(character.origin, character.descender);
                    Vector3 max = new Vector3(character.xAdvance, character.ascender);
                    if (any)
                    {
                        min = new Vector3(Mathf.Min(min.x, bounds.min.x), Mathf.Min(min.y, bounds.min.y));
                        max = new Vector3(Mathf.Max(max.x, bounds.max.x), Mathf.Max(max.y, bounds.max.y));
                    }
                    bounds.SetMinMax(min, max);
                    any = true;
                }
                return bounds;
            }
        }

        public virtual float preferredWidth
        {
            get { return GetPreferredValues(float.PositiveInfinity, float.PositiveInfinity).x; }
        }

        public virtual float preferredHeight
        {
            get { return GetPreferredValues(GetRect().width, float.PositiveInfinity).y; }
        }

        public virtual float minWidth
        {
            get { return 0; }
        }

        public virtual float minHeight
        {
            get { return 0; }
        }

        public virtual float flexibleWidth
        {
            get { return -1; }
        }

        public virtual float flexibleHeight
        {
            get { return -1; }
        }

        public virtual int layoutPriority
        {
            get { return 0; }
        }

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        public void SetText(string text)
        {
            this.text = text;
        }

        public void SetText(string text, bool syncTextInputBox)
        {
            this.text = text;
        }

        /// <summary>
        /// Lays out the given text (not this component's own, which stays) with this component's
        /// settings and returns the result; the next textInfo measures the own text again.
        /// </summary>
        public TMP_TextInfo GetTextInfo(string text)
        {
            SetTextInternal(text);
            Rect rect = GetRect();
            float width = rect.width - m_margin.x - m_margin.z;
            LayoutText(m_fontSize, width, m_enableWordWrapping && width > 0);
            layoutDirty = true;
            return m_textInfo;
        }

        /// <summary>
        /// The size the current text needs within the given width, margins included.
        /// </summary>
        public Vector2 GetPreferredValues(float width, float height)
        {
            SetTextInternal(m_text);
            float fontSize = m_fontSize;
            return CalculatePreferredValues(ref fontSize, new Vector2(width - m_margin.x - m_margin.z, height), false, m_enableWordWrapping);
        }

        /// <summary>
        /// Vertex colours are not drawn here, so there is nothing to upload.
        /// </summary>
        public virtual void UpdateVertexData(TMP_VertexDataUpdateFlags flags)
        {
        }

        /// <summary>
        /// Lays out the processing array within marginSize.x (when wrapping) and returns the size
        /// with the margins.
        /// </summary>
        protected virtual Vector2 CalculatePreferredValues(ref float fontSize, Vector2 marginSize, bool isTextAutoSizingEnabled, bool isWordWrappingEnabled)
        {
            Vector2 size = LayoutText(fontSize, marginSize.x, isWordWrappingEnabled && marginSize.x > 0);
            layoutDirty = true;
            m_isCalculatingPreferredValues = false;
            return new Vector2(size.x + m_margin.x + m_margin.z, size.y + m_margin.y + m_margin.w);
        }

        private void SetTextInternal(string sourceText)
        {
            m_TextProcessingArray = (sourceText ?? string.Empty).ToCharArray();
        }

        /// <summary>
        /// Makes room in the text info for as many characters as the processing array holds.
        /// </summary>
        private void SetArraySizes(char[] textProcessingArray)
        {
            if (m_textInfo.characterInfo.Length < textProcessingArray.Length)
            {
                m_textInfo.characterInfo = new TMP_CharacterInfo[textProcessingArray.Length];
            }
        }

        private Rect GetRect()
        {
            return rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
        }

        /// <summary>
        /// Fills m_textInfo from the processing array and returns the size of the text without
        /// margins (widest line to its last visible character, and the lines' height).
        /// </summary>
        private Vector2 LayoutText(float size, float maxWidth, bool wrap)
        {
            List<char> chars = new List<char>();
            for (int i = 0; i < m_TextProcessingArray.Length; i++)
            {
                if (m_richText && m_TextProcessingArray[i] == '<')
                {
                    int close = System.Array.IndexOf(m_TextProcessingArray, '>', i + 1);
                    int open = System.Array.IndexOf(m_TextProcessingArray, '<', i + 1);
                    if (close > i && (open < 0 || open > close))
                    {
                        i = close;
                        continue;
                    }
                }
                chars.Add(m_TextProcessingArray[i]);
            }

            TMP_FontAsset fontAsset = font;
            TMP_TextElement element = fontAsset.characterElement;
            float advance = element.glyph.metrics.horizontalAdvance * size / fontAsset.faceInfo.pointSize;
            int count = chars.Count;
            float[] x = new float[count];
            int[] line = new int[count];
            int currentLine = 0;
            float pen = 0;
            for (int i = 0; i < count;)
            {
                if (chars[i] == '\n')
                {
                    x[i] = pen;
                    line[i++] = currentLine++;
                    pen = 0;
                    continue;
                }
                if (char.IsWhiteSpace(chars[i]))
                {
                    x[i] = pen;
                    line[i++] = currentLine;
                    pen += advance;
                    continue;
                }
                int end = i;
                while (end < count && !char.IsWhiteSpace(chars[end]))
                {
                    end++;
                }
                if (wrap && pen > 0 && pen + (end - i) * advance > maxWidth)
                {
                    currentLine++;
                    pen = 0;
                }
                for (; i < end; i++)
                {
                    if (wrap && pen > 0 && pen + advance > maxWidth)
                    {
                        currentLine++;
                        pen = 0;
                    }
                    x[i] = pen;
                    line[i] = currentLine;
                    pen += advance;
                }
            }

            int lineCount = count == 0 ? 0 : line[count - 1] + 1;
            float[] lineEnd = new float[lineCount];
            float[] lineStartVisible = new float[lineCount];
            float[] lineMaxAdvance = new float[lineCount];
            for (int l = 0; l < lineCount; l++)
            {
                lineStartVisible[l] = -1;
            }
            for (int i = 0; i < count; i++)
            {
                if (chars[i] == '\n')
                {
                    continue;
                }
                lineMaxAdvance[line[i]] = Mathf.Max(lineMaxAdvance[line[i]], x[i] + advance);
                if (!char.IsWhiteSpace(chars[i]))
                {
                    lineEnd[line[i]] = Mathf.Max(lineEnd[line[i]], x[i] + advance);
                    if (lineStartVisible[line[i]] < 0)
                    {
                        lineStartVisible[line[i]] = x[i];
                    }
                }
            }
            float contentWidth = 0;
            for (int l = 0; l < lineCount; l++)
            {
                contentWidth = Mathf.Max(contentWidth, lineEnd[l]);
            }
            float lineHeight = (ASCENT + DESCENT + LINE_GAP) * size;
            float contentHeight = lineCount == 0 ? 0 : (ASCENT + DESCENT) * size + (lineCount - 1) * lineHeight;

            // Place the block in the rect, inside the margins, as the alignment asks.
            Rect rect = GetRect();
            float left = rect.xMin + m_margin.x;
            float right = rect.xMax - m_margin.z;
            float top = rect.yMax - m_margin.y;
            float bottom = rect.yMin + m_margin.w;
            int horizontal = (int)m_alignment & 0xFF;
            int vertical = (int)m_alignment & 0xFF00;
            float firstBaseline;
            if (vertical == 0x100)
            {
                firstBaseline = top - ASCENT * size;
            }
            else if (vertical == 0x400)
            {
                firstBaseline = bottom + contentHeight - ASCENT * size;
            }
            else
            {
                firstBaseline = (top + bottom + contentHeight) / 2 - ASCENT * size;
            }
            float[] lineX = new float[lineCount];
            for (int l = 0; l < lineCount; l++)
            {
                lineX[l] = horizontal == 1 ? left : horizontal == 2 ? (left + right - lineEnd[l]) / 2 : right - lineEnd[l];
            }

            TMP_TextInfo info = m_textInfo;
            if (info.characterInfo.Length != count)
            {
                info.characterInfo = new TMP_CharacterInfo[count];
            }
            info.characterCount = count;
            info.lineCount = lineCount;
            int visible = 0;
            List<TMP_WordInfo> words = new List<TMP_WordInfo>();
            for (int i = 0; i < count; i++)
            {
                float baseline = firstBaseline - line[i] * lineHeight;
                bool isVisible = !char.IsWhiteSpace(chars[i]);
                info.characterInfo[i] = new TMP_CharacterInfo
                {
                    character = chars[i],
                    isVisible = isVisible,
                    origin = lineX[line[i]] + x[i],
                    xAdvance = lineX[line[i]] + x[i] + (chars[i] == '\n' ? 0 : advance),
                    vertexIndex = isVisible ? 4 * visible++ : 0,
                    materialReferenceIndex = 0,
                    fontAsset = fontAsset,
                    textElement = element,
                    descender = baseline - DESCENT * size,
                    ascender = baseline + ASCENT * size
                };
                bool isWordCharacter = char.IsLetterOrDigit(chars[i]);
                bool continuesWord = i > 0 && char.IsLetterOrDigit(chars[i - 1]) && line[i - 1] == line[i];
                if (isWordCharacter && continuesWord)
                {
                    TMP_WordInfo word = words[words.Count - 1];
                    word.lastCharacterIndex = i;
                    words[words.Count - 1] = word;
                }
                else if (isWordCharacter)
                {
                    words.Add(new TMP_WordInfo { firstCharacterIndex = i, lastCharacterIndex = i });
                }
            }
            info.wordInfo = words.ToArray();

            info.lineInfo = new TMP_LineInfo[lineCount];
            for (int l = 0; l < lineCount; l++)
            {
                float baseline = firstBaseline - l * lineHeight;
                float visibleStart = lineStartVisible[l] < 0 ? 0 : lineStartVisible[l];
                info.lineInfo[l] = new TMP_LineInfo
                {
                    length = lineEnd[l] - visibleStart,
                    maxAdvance = lineMaxAdvance[l],
                    lineExtents = new Extents
                    {
                        min = new Vector2(lineX[l] + visibleStart, baseline - DESCENT * size),
                        max = new Vector2(lineX[l] + lineEnd[l], baseline + ASCENT * size)
                    }
                };
            }

            Color32[] colors = new Color32[4 * visible];
            Color32 vertexColor = color;
            for (int v = 0; v < colors.Length; v++)
            {
                colors[v] = vertexColor;
            }
            info.meshInfo[0].colors32 = colors;

            return new Vector2(contentWidth, contentHeight);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
