/*
 * Shows one coordinate of a plot point as a text label. Awake writes the starting text and
 * subscribes to OnPositionChanged so the label follows later moves; Show and Hide toggle
 * visibility through a CanvasGroup's alpha.
 */
using UnityEngine;
using UnityEngine.Events;
using SytaRen.Extensions;

namespace SytaRen.Plot
{
	public class PlotTick : PlotPoint
	{
		[SerializeField] private RectTransform.Axis axis = RectTransform.Axis.Horizontal;
		public RectTransform.Axis Axis
		{
			get => axis;
			set => axis = value;
		}

		[SerializeField] private TMPro.TMP_Text label = null;

		private	void	Awake()
		{
			SetText(Coordinates);

			OnPositionChanged.AddListener(SetText);
		}

		public	bool	IsHidden => this.SecureComponent<CanvasGroup>().alpha == 0;

		public	void	Show() => this.SecureComponent<CanvasGroup>().alpha = 1;

		public	void	Hide() => this.SecureComponent<CanvasGroup>().alpha = 0;

		/// <summary>
		/// A horizontal tick shows x, any other axis y.
		/// </summary>
		private	void	SetText	(Vector2 v)		=> 	SetText((Axis == RectTransform.Axis.Horizontal) ? v.x : v.y);

		/// <summary>
		/// The "0.#" format keeps at most one decimal: 2.46 gives "2.5", 3.0 gives "3".
		/// </summary>
		private void	SetText	(float v)		=>	label.SetTextSafe(string.Format("{0:0.#}", v));
	}
}
