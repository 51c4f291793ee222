/*
 * Binds a toggle to a legend entry: switching it dims or restores the label and shows or hides the
 * point's center. Start may run early from the accessors, so the listener is registered before
 * outside code uses the toggle.
 */
using UnityEngine;
using UnityEngine.UI;
using SytaRen.Extensions;
using SytaRen.Plot.Dynamic;

namespace SytaRen.Plot.Users
{
	public class DRASATORPlotLegend : MonoBehaviour
	{
		[SerializeField]
		private Toggle				toggle = null;
		[SerializeField]
		private ColorPlotPoint		point = null;
		[SerializeField]
		private TMPro.TMP_Text		label = null;

		public	ColorPlotPoint		PlotPoint		=> point;
		public	TMPro.TMP_Text		Label			=> label;
		/// <summary>
		/// Calling Start here ensures SetAlpha is subscribed first, even before Unity has run
		/// Start.
		/// </summary>
		public	Toggle.ToggleEvent	OnToggleChanged	{ get { Start(); return toggle.onValueChanged; } }
		public	bool				IsOn			{ get { return toggle.isOn; } set { Start(); toggle.isOn = value; } }

		public	Toggle				Toggle		{ get { Start(); return toggle; } }
		
		//////////////////////////////////////////

		private	bool				isStarted = false;

		//////////////////////////////////////////

		private	void				Start()
		{
			// The flag keeps SetAlpha from being added twice when Start is reached both from
			// accessors and from Unity.
			if (!isStarted)
			{
				toggle.onValueChanged.AddListener(SetAlpha);

				isStarted = true;
			}
		}

		private	void				SetAlpha(bool isOn)
		{
			// On gives full opacity, off half opacity.
			label.SetColorAlpha(isOn ? 1f : .5f);
			
			point.ShowCenter(isOn);
		}
	}
}
