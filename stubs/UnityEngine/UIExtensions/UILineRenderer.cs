// Stands in for UILineRenderer of the Unity UI Extensions, a UI graphic that draws a line through
// its points. Here it only holds the points (two to begin with); drawing is plain.
namespace UnityEngine.UI.Extensions
{
    public class UILineRenderer : Graphic
    {
        public Vector2[] Points { get; set; } = new Vector2[2];
    }
}
