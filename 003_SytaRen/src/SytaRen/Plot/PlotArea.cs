/*
 * Holds a rectangle in plot data coordinates for a PlotLayout to place and size. It runs in edit
 * mode as well, so Update polls Min and Max every frame, including changes made in the inspector.
 * When they change, it asks the enclosing PlotLayout to refresh. The last seen coordinates are
 * stored only once a layout has been found, so the check repeats until the area sits under one.
 * Subclasses react when the layout clips their right or top edge.
 */
using UnityEngine;

namespace SytaRen.Plot
{
    [ExecuteInEditMode]
    public abstract class PlotArea : MonoBehaviour, IPlotElement
    {
        [SerializeField] private Vector2 _min = Vector2.zero;
        [SerializeField] private Vector2 _max = Vector2.one;
        [SerializeField] private bool _ignoreForBounds = false;

        /// <summary>
        /// The order is min x, min y, max x, max y. The starting value matches the serialized
        /// defaults, so an untouched area does not trigger a refresh.
        /// </summary>
        private Vector4 prevCoords = new Vector4(0f, 0f, 1f, 1f);

        public Vector2 Min {
            get
            {
                return _min;
            }
            set
            {
                _min = value;
            }
        }

        public Vector2 Max
        {
            get
            {
                return _max;
            }
            set
            {
                _max = value;
            }
        }

        private void Update()
        {
            if ((_min.x != prevCoords.x)
                || (_min.y != prevCoords.y)
                || (_max.x != prevCoords.z)
                || (_max.y != prevCoords.w))
            {
                var e = GetComponentInParent<PlotLayout>();
                
                if (e != null)
                {
                    e.RefreshPositions();

                    prevCoords = new Vector4(_min.x, _min.y, _max.x, _max.y);
                }
            }
        }

        /// <summary>
        /// These nullable bounds always carry a value here, and PlotLayout reads them with .Value.
        /// </summary>
        public float? XMin => _min.x;

        public float? XMax => _max.x;

        public float? YMin => _min.y;

        public float? YMax => _max.y;

        public bool IgnoreForBounds
        {
            get
            {
                return _ignoreForBounds;
            }
            set
            {
                _ignoreForBounds = value;
            }
        }

        /// <summary>
        /// Explicit implementation that exposes the component's own GameObject through the
        /// interface.
        /// </summary>
        GameObject IPlotElement.gameObject => gameObject;

        public abstract void SetLimitedRight(bool isLimited);

        public abstract void SetLimitedTop(bool isLimited);
    }
}
