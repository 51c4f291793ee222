// Stands in for the UI graphics of Unity UI (UnityEngine.UI): Graphic, Image, RawImage, Shadow and
// GraphicRaycaster. They keep their values; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        /// <summary>
        /// The enabled graphics, which EventSystem.RaycastAll tests.
        /// </summary>
        internal static readonly List<Graphic> enabledGraphics = new List<Graphic>();

        public virtual Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        /// <summary>
        /// Marks layout, vertices and material for rebuilding; nothing is drawn here.
        /// </summary>
        public virtual void SetAllDirty()
        {
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            enabledGraphics.Add(this);
        }

        protected override void OnDisable()
        {
            enabledGraphics.Remove(this);
            base.OnDisable();
        }
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced
        }

        public Sprite sprite { get; set; }

        public bool preserveAspect { get; set; }

        private float fill = 1;

        public float fillAmount
        {
            get { return fill; }
            set { fill = Mathf.Clamp01(value); }
        }

        public Type type { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Shadow : UIBehaviour
    {
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }
}
