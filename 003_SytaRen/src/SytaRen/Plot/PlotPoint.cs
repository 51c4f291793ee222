/*
 * Places an element at 2D plot coordinates and reports that single point as its bounds. Changes go
 * through Update, which compares with the last coordinates and, when a parent PlotLayout exists,
 * refreshes positions and then raises OnPositionChanged with the new value.
 */
using UnityEngine;
using UnityEngine.Events;
using SytaRen.Extensions;

namespace SytaRen.Plot
{
	[ExecuteInEditMode]
	public class PlotPoint : MonoBehaviour, IPlotElement
	{
		public class ValueChangedEvent : UnityEvent<Vector2> { }

		[SerializeField]
		private Vector2 coords = Vector2.zero;

		public	Vector2	Coordinates
		{
			get => coords;
			set
			{
				coords = value;
				// Called directly so a change from code takes effect at once rather than on the
				// next frame.
				Update();
			}
		}

		private	Vector2 prevCoords = Vector2.zero;

		public	ValueChangedEvent	OnPositionChanged { get; set; } = new ValueChangedEvent();

		public	float	X
		{
			get => Coordinates.x;
			// Rebuilds the whole vector so the change passes through the Coordinates setter.
			set => Coordinates = new Vector2(value, Coordinates.y);
		}

		public	float	Y
		{
			get => Coordinates.y;
			set => Coordinates = new Vector2(Coordinates.x, value);
		}

		/// <summary>
		/// Looks the component up on every access.
		/// </summary>
		public	RectTransform RectTransform => GetComponent<RectTransform>();
		
		//////////////////////////////////////////

		private void Update()
		{
			if (!coords.Equals(prevCoords))
			{
				PlotLayout plotLayout = GetComponentInParent<PlotLayout>();

				if (plotLayout != null)
				{
					plotLayout.RefreshPositions();

					prevCoords = coords;

					// Fires only when a layout was found, after the cache has been updated.
					OnPositionChanged.Invoke(coords);
				}
			}
		}
		
		//////////////////////////////////////////

		public	float?		XMin => X;
		/// <summary>
		/// A point at (3, 4) reports X bounds 3..3 and Y bounds 4..4.
		/// </summary>
		public	float?		XMax => X;
		public	float?		YMin => Y;
		public	float?		YMax => Y;

		[SerializeField]
		private bool _ignoreForBounds = false;

		public	bool		IgnoreForBounds	{ get => _ignoreForBounds; set => _ignoreForBounds = value; }
	}
}
