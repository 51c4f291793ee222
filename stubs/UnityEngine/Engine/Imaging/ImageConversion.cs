// Stands in for the Unity engine: ImageConversion (LoadImage, EncodeToPNG, EncodeToJPG) with the
// managed stb codecs from NuGet (StbImageSharp, StbImageWriteSharp). Unity keeps texture rows
// bottom first; image files keep them top first.
using System.IO;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>Replaces the texture's size and pixels with the decoded PNG/JPEG; false (texture unchanged) if the bytes are no image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Unity's LoadImage also takes an optional markNonReadable argument (default false),
            // which this stub lacks.
            Texture2D decoded = Decode(data);
            if ((object)decoded == null)
            {
                return false;
            }
            tex.Resize(decoded.width, decoded.height);
            decoded.m_Pixels.CopyTo(tex.m_Pixels, 0);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Always writes four 8-bit channels, whatever the texture holds. Unity chooses the
                // PNG's channels and bit depth from the texture format, for example leaving out
                // alpha for RGB24.
                new StbImageWriteSharp.ImageWriter().WritePng(ToRows(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WriteJpg(ToRows(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
                return stream.ToArray();
            }
        }

        internal static Texture2D Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            StbImageSharp.ImageResult image;
            try
            {
                image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (System.Exception)
            {
                return null;
            }
            Texture2D texture = new Texture2D(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
            {
                int row = (image.Height - 1 - y) * image.Width * 4;
                for (int x = 0; x < image.Width; x++)
                {
                    int i = row + x * 4;
                    texture.m_Pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            return texture;
        }

        private static byte[] ToRows(Texture2D tex)
        {
            byte[] rows = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
            {
                int row = (tex.height - 1 - y) * tex.width * 4;
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = tex.m_Pixels[y * tex.width + x];
                    int i = row + x * 4;
                    rows[i] = c.r;
                    rows[i + 1] = c.g;
                    rows[i + 2] = c.b;
                    rows[i + 3] = c.a;
                }
            }
            return rows;
        }
    }
}
