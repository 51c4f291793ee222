// Stands in for sharpPDF's pdfPage of the sharpPDF build the report export was written against
// (paragraphs that return their drawn size, JPEG images, circles, undo of the last elements).
// A page keeps its elements as PDF content operators until pdfDocument.createPDF writes them.
// Units are PDF points with the origin at the bottom left.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using sharpPDF.Enumerators;

namespace sharpPDF
{
    public class pdfPage
    {
        /// <summary>
        /// One drawn element: its content operators and, for an image, the JPEG it paints.
        /// </summary>
        internal class Element
        {
            public string Content;
            public byte[] Jpeg;
            public int ImageWidth;
            public int ImageHeight;
        }

        // Share of the font size above the baseline; the first line's baseline sits this far
        // below the paragraph's top edge.
        private const float ASCENT = 0.75f;

        internal readonly List<Element> elements = new List<Element>();

        public int height { get; }

        public int width { get; }

        internal pdfPage(int height, int width)
        {
            this.height = height;
            this.width = width;
        }

        public int[] addParagraph(string newText, int x, int y, predefinedFont fontType, int fontSize, int parWidth)
        {
            return addParagraph(newText, x, y, fontType, fontSize, parWidth, fontSize, predefinedAlignment.csLeft, predefinedColor.csBlack);
        }

        /// <summary>
        /// Draws the text broken into lines at spaces so no line is wider than parWidth; y is the
        /// paragraph's top edge. Returns the widest line's width and the height used
        /// (lines × lineHeight). A word wider than parWidth throws ArgumentOutOfRangeException.
        /// </summary>
        public int[] addParagraph(string newText, int x, int y, predefinedFont fontType, int fontSize, int parWidth,
            int lineHeight, predefinedAlignment parAlign, predefinedColor textColor)
        {
            List<string> lines = BreakLines(newText, fontSize, parWidth);

            StringBuilder content = new StringBuilder();
            // Helvetica, the only predefined font, is the document's font resource F1.
            content.Append("BT /F1 ").Append(Number(fontSize)).Append(" Tf ");
            content.Append(textColor == predefinedColor.csNoColor ? "3 Tr " : ColorOperands(textColor) + " rg ");
            float widest = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                float lineWidth = TextWidth(lines[i], fontSize);
                widest = Math.Max(widest, lineWidth);
                float lineX = parAlign == predefinedAlignment.csCenter ? x + (parWidth - lineWidth) / 2 : x;
                float baseline = y - i * lineHeight - ASCENT * fontSize;
                content.Append("1 0 0 1 ").Append(Number(lineX)).Append(' ').Append(Number(baseline)).Append(" Tm (")
                    .Append(EscapeString(lines[i])).Append(") Tj ");
            }
            content.Append("ET");
            elements.Add(new Element { Content = content.ToString() });

            return new[] { (int)Math.Ceiling(widest), lines.Count * lineHeight };
        }

        /// <summary>
        /// Paints the JPEG (imageWidth × imageHeight pixels) stretched to width × height points
        /// with its bottom left corner at X, Y.
        /// </summary>
        public void addImage(byte[] jpegData, int X, int Y, int imageWidth, int imageHeight, int width, int height)
        {
            elements.Add(new Element
            {
                Content = string.Format("q {0} 0 0 {1} {2} {3} cm /{{image}} Do Q", Number(width), Number(height), Number(X), Number(Y)),
                Jpeg = jpegData,
                ImageWidth = imageWidth,
                ImageHeight = imageHeight
            });
        }

        public void drawCircle(int X, int Y, int ray, predefinedColor strokeColor, predefinedColor fillColor)
        {
            // Four Bézier quarters; k places the control points so each quarter follows the arc.
            float k = 0.5523f * ray;
            StringBuilder content = new StringBuilder("q ");
            if (strokeColor != predefinedColor.csNoColor) content.Append(ColorOperands(strokeColor)).Append(" RG ");
            if (fillColor != predefinedColor.csNoColor) content.Append(ColorOperands(fillColor)).Append(" rg ");
            content.Append(Point(X + ray, Y)).Append(" m ");
            content.Append(Point(X + ray, Y + k)).Append(' ').Append(Point(X + k, Y + ray)).Append(' ').Append(Point(X, Y + ray)).Append(" c ");
            content.Append(Point(X - k, Y + ray)).Append(' ').Append(Point(X - ray, Y + k)).Append(' ').Append(Point(X - ray, Y)).Append(" c ");
            content.Append(Point(X - ray, Y - k)).Append(' ').Append(Point(X - k, Y - ray)).Append(' ').Append(Point(X, Y - ray)).Append(" c ");
            content.Append(Point(X + k, Y - ray)).Append(' ').Append(Point(X + ray, Y - k)).Append(' ').Append(Point(X + ray, Y)).Append(" c ");
            bool stroke = strokeColor != predefinedColor.csNoColor;
            bool fill = fillColor != predefinedColor.csNoColor;
            content.Append(stroke && fill ? "b" : fill ? "f" : stroke ? "s" : "n").Append(" Q");
            elements.Add(new Element { Content = content.ToString() });
        }

        /// <summary>
        /// Removes the last count elements drawn on this page (all of them if there are fewer).
        /// </summary>
        public void UndoLastElements(int count)
        {
            int remove = Math.Min(count, elements.Count);
            elements.RemoveRange(elements.Count - remove, remove);
        }

        private static List<string> BreakLines(string text, int fontSize, int parWidth)
        {
            List<string> lines = new List<string>();
            foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                string current = string.Empty;
                foreach (string word in paragraph.Split(' '))
                {
                    if (TextWidth(word, fontSize) > parWidth)
                    {
                        throw new ArgumentOutOfRangeException(nameof(text), word, "A word is wider than the paragraph.");
                    }
                    string candidate = current.Length == 0 ? word : current + " " + word;
                    if (current.Length == 0 || TextWidth(candidate, fontSize) <= parWidth)
                    {
                        current = candidate;
                    }
                    else
                    {
                        lines.Add(current);
                        current = word;
                    }
                }
                lines.Add(current);
            }
            return lines;
        }

        /// <summary>
        /// Width in points, from a coarse table of Helvetica advances in thousandths of the size.
        /// </summary>
        internal static float TextWidth(string text, int fontSize)
        {
            int sum = 0;
            foreach (char c in text)
            {
                sum += CharWidth(c);
            }
            return sum * fontSize / 1000f;
        }

        private static int CharWidth(char c)
        {
            if ("ijl".IndexOf(c) >= 0) return 222;
            if (" ft.,:;!|'I[]/\\".IndexOf(c) >= 0) return 278;
            if ("r()-\"".IndexOf(c) >= 0) return 333;
            if ("cksvxyzJ".IndexOf(c) >= 0) return 500;
            if ("mM".IndexOf(c) >= 0) return 833;
            if ("wæ".IndexOf(c) >= 0) return 722;
            if ("WÆ".IndexOf(c) >= 0) return 944;
            if (char.IsUpper(c)) return 667;
            return 556;
        }

        private static string ColorOperands(predefinedColor color)
        {
            switch (color)
            {
                case predefinedColor.csWhite: return "1 1 1";
                case predefinedColor.csRed: return "1 0 0";
                case predefinedColor.csGreen: return "0 1 0";
                case predefinedColor.csBlue: return "0 0 1";
                case predefinedColor.csYellow: return "1 1 0";
                case predefinedColor.csCyan: return "0 1 1";
                default: return "0 0 0";
            }
        }

        /// <summary>
        /// A PDF literal string in WinAnsi (Latin-1) bytes; characters outside it become '?'.
        /// </summary>
        private static string EscapeString(string text)
        {
            StringBuilder result = new StringBuilder();
            foreach (char c in text)
            {
                if (c == '(' || c == ')' || c == '\\') result.Append('\\').Append(c);
                else if (c > 255 || c < 32) result.Append('?');
                else result.Append(c);
            }
            return result.ToString();
        }

        private static string Point(float x, float y)
        {
            return Number(x) + " " + Number(y);
        }

        private static string Number(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
