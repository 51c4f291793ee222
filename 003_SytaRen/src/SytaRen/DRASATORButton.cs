/*
 * Wraps a Button with a main label and two side labels; setting a side text shows that label and
 * hides the other one.
 */
using UnityEngine.UI;
using UnityEngine;
using SmartLocalization;
using TMPro;

namespace SytaRen
{
	[RequireComponent(typeof(Button))]
	public class DRASATORButton : MonoBehaviour
	{	
		[SerializeField]
		private TMP_Text buttonText = null, leftText = null, rightText = null;

		private Button button;

		void Awake()
		{
			button = GetComponent<Button>();
		}
		
		void Update ()
		{
		}

		/// <summary>
		/// Runs Awake itself when the Button is not cached yet, so listeners can be added before
		/// Unity has called Awake.
		/// </summary>
		public Button.ButtonClickedEvent onClick
		{
			get
			{
				if (button == null) Awake();
				return button.onClick;
			}
		}

		public void SetTextLeft(string text)
		{
			this.leftText.text = text;
			this.leftText.gameObject.SetActive(true);
			this.rightText.gameObject.SetActive(false);
		}

		public void SetTextRight(string text)
		{
			this.rightText.text = text;
			this.leftText.gameObject.SetActive(false);
			this.rightText.gameObject.SetActive(true);
		}

		public void SetTextButton(string text)
		{
			this.buttonText.text = text;
		}
	}
}
