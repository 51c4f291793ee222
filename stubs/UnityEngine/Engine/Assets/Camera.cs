// Stands in for the Unity engine: Camera, a plain holder (nothing is rendered). Camera.main is the
// first enabled camera in the hierarchy, which the host creates as the scene would.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private static Camera s_Main;

        public float nearClipPlane { get; set; } = 0.3f;

        public RenderTexture targetTexture { get; set; }

        public int pixelWidth { get { return (object)targetTexture != null ? targetTexture.width : Screen.width; } }

        public int pixelHeight { get { return (object)targetTexture != null ? targetTexture.height : Screen.height; } }

        public static Camera main
        {
            get
            {
                if (s_Main == null || !s_Main.isActiveAndEnabled)
                {
                    s_Main = PlayerLoopHost.FindFirst<Camera>(c => c.isActiveAndEnabled);
                }
                return s_Main;
            }
        }

        public void Render()
        {
        }
    }
}
