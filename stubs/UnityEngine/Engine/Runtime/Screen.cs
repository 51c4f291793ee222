// Stands in for the Unity engine: Screen, a display of the fixed size the host sets
// (PlayerLoopHost.Configure); SetResolution changes the size the program sees.
namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString()
        {
            return string.Format("{0} x {1} @ {2}Hz", width, height, refreshRate);
        }
    }

    public static class Screen
    {
        private static Resolution s_Display = new Resolution { width = 1920, height = 1080, refreshRate = 60 };
        private static int s_Width = 1920;
        private static int s_Height = 1080;

        public static int width { get { return s_Width; } }

        public static int height { get { return s_Height; } }

        public static float dpi { get { return 96f; } }

        public static bool fullScreen { get; set; }

        public static bool autorotateToPortrait { get; set; }

        public static Resolution currentResolution { get { return s_Display; } }

        public static Resolution[] resolutions { get { return new[] { s_Display }; } }

        /// <summary>
        /// Width and height change at once in this stub, whereas Unity applies a new resolution
        /// only after the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            s_Width = width;
            s_Height = height;
            fullScreen = fullscreen;
        }

        internal static void SetSize(int width, int height)
        {
            s_Display = new Resolution { width = width, height = height, refreshRate = 60 };
            s_Width = width;
            s_Height = height;
        }
    }
}
