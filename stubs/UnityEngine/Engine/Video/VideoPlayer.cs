// Stands in for the Unity engine: VideoPlayer, a plain holder. No video is decoded, so a video is
// never prepared (prepareCompleted is not raised) and nothing plays.
namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler prepareCompleted;

        public string url { get; set; }

        public RenderTexture targetTexture { get; set; }

        public bool isPlaying { get { return false; } }

        public uint width { get { return 0; } }

        public uint height { get { return 0; } }

        public void Play()
        {
        }
    }
}
