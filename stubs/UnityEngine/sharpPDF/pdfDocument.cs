// Stands in for sharpPDF's pdfDocument of the sharpPDF build the report export was written against:
// collects pages and writes them as a PDF 1.4 file with the standard Helvetica font (a reader has
// it, so nothing is embedded) and the JPEG images embedded as they are (/DCTDecode).
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace sharpPDF
{
    public class pdfDocument
    {
        private readonly string title;
        private readonly string author;
        private readonly List<pdfPage> pages = new List<pdfPage>();

        /// <summary>
        /// createOutlines asks for a bookmark tree; no bookmarks are ever added, so none is
        /// written.
        /// </summary>
        public pdfDocument(string title, string author, bool createOutlines)
        {
            this.title = title;
            this.author = author;
        }

        public pdfPage addPage(int height, int width)
        {
            pdfPage page = new pdfPage(height, width);
            pages.Add(page);
            return page;
        }

        public void createPDF(string outputFile)
        {
            using (FileStream file = File.Create(outputFile))
            {
                new Writer(file).Write(this);
            }
        }

        /// <summary>
        /// Writes the objects in order and keeps their offsets for the cross-reference table.
        /// Objects 1-4 are the catalog, the page tree, the info and the font; pages follow.
        /// </summary>
        private class Writer
        {
            private readonly Stream output;
            private readonly List<long> offsets = new List<long>();

            public Writer(Stream output)
            {
                this.output = output;
            }

            public void Write(pdfDocument document)
            {
                Text("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");

                // Each page takes its page object, its content stream and one object per image.
                List<int> pageIds = new List<int>();
                int next = 5;
                foreach (pdfPage page in document.pages)
                {
                    pageIds.Add(next);
                    next += 2 + page.elements.FindAll(e => e.Jpeg != null).Count;
                }

                Object(1, "<< /Type /Catalog /Pages 2 0 R >>");
                StringBuilder kids = new StringBuilder();
                pageIds.ForEach(id => kids.Append(id).Append(" 0 R "));
                Object(2, "<< /Type /Pages /Kids [" + kids + "] /Count " + pageIds.Count + " >>");
                Object(3, "<< /Title (" + Escape(document.title) + ") /Author (" + Escape(document.author) + ") /Producer (sharpPDF) >>");
                Object(4, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");

                for (int p = 0; p < document.pages.Count; p++)
                {
                    WritePage(document.pages[p], pageIds[p]);
                }

                long xref = output.Position;
                Text("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
                offsets.ForEach(offset => Text(offset.ToString("0000000000") + " 00000 n \n"));
                Text("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R /Info 3 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            }

            private void WritePage(pdfPage page, int pageId)
            {
                int contentId = pageId + 1;
                int imageId = pageId + 2;
                StringBuilder content = new StringBuilder();
                StringBuilder xObjects = new StringBuilder();
                List<pdfPage.Element> images = new List<pdfPage.Element>();
                foreach (pdfPage.Element element in page.elements)
                {
                    string ops = element.Content;
                    if (element.Jpeg != null)
                    {
                        string name = "Im" + images.Count;
                        xObjects.Append('/').Append(name).Append(' ').Append(imageId + images.Count).Append(" 0 R ");
                        ops = ops.Replace("{image}", name);
                        images.Add(element);
                    }
                    content.Append(ops).Append('\n');
                }

                Object(pageId, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + page.width + " " + page.height + "]"
                    + " /Resources << /Font << /F1 4 0 R >> /XObject << " + xObjects + ">> >> /Contents " + contentId + " 0 R >>");
                Stream(contentId, "", Encoding.Latin1.GetBytes(content.ToString()));
                for (int i = 0; i < images.Count; i++)
                {
                    pdfPage.Element image = images[i];
                    Stream(imageId + i, "/Type /XObject /Subtype /Image /Width " + image.ImageWidth + " /Height " + image.ImageHeight
                        + " /ColorSpace /" + JpegColorSpace(image.Jpeg) + " /BitsPerComponent 8 /Filter /DCTDecode", image.Jpeg);
                }
            }

            /// <summary>
            /// The colour space that matches the component count in the JPEG's frame header.
            /// </summary>
            private static string JpegColorSpace(byte[] jpeg)
            {
                for (int i = 2; i + 9 < jpeg.Length; i++)
                {
                    if (jpeg[i] == 0xFF && jpeg[i + 1] >= 0xC0 && jpeg[i + 1] <= 0xC2)
                    {
                        switch (jpeg[i + 9])
                        {
                            case 1: return "DeviceGray";
                            case 4: return "DeviceCMYK";
                            default: return "DeviceRGB";
                        }
                    }
                }
                return "DeviceRGB";
            }

            private void Object(int id, string body)
            {
                Begin(id);
                Text(body + "\nendobj\n");
            }

            private void Stream(int id, string dictionary, byte[] data)
            {
                Begin(id);
                Text("<< " + dictionary + " /Length " + data.Length + " >>\nstream\n");
                output.Write(data, 0, data.Length);
                Text("\nendstream\nendobj\n");
            }

            private void Begin(int id)
            {
                while (offsets.Count < id)
                {
                    offsets.Add(0);
                }
                offsets[id - 1] = output.Position;
                Text(id + " 0 obj\n");
            }

            private void Text(string text)
            {
                byte[] bytes = Encoding.Latin1.GetBytes(text);
                output.Write(bytes, 0, bytes.Length);
            }

            private static string Escape(string text)
            {
                return (text ?? string.Empty).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            }
        }
    }
}
