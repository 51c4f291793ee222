/*
 * Button row with a label, an optional right-hand label and an icon. Its Start setup is guarded to
 * run once and is called by every setter except ToggleIcon, so values set right after creation are
 * not undone later.
 */
using SytaRen.Extensions;
using SytaRen.Table;
using SmartLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen
{
	public class DRASATORComboButton : MonoBehaviour
	{

		[SerializeField]
		private TMP_Text label = null, labelRight = null;
		[SerializeField]
		private Image icon = null;

		[SerializeField]
		private bool alwaysShowIcon = true;

		private bool isStarted = false; 

		// Use this for initialization
		void Start () {

			if (!this.isStarted)
			{
				this.isStarted = true;

				var layout = label.GetComponentInParent<TableLayoutGroup>();

				if (layout != null)
				{
					layout.SetColumnWeak(0);
				}

				// Icons that are not always shown start hidden, but only when a sprite is already
				// assigned (see OnHover).
				if (!this.alwaysShowIcon)
					this.OnHover(isHover: false);

				if (this.labelRight != null)
					this.labelRight.gameObject.SetActive(false);
			}
		}
		
		// Update is called once per frame
		void Update () {
			
		}

		public Button.ButtonClickedEvent OnClick
		{
			get
			{
				return this.SecureComponent<Button>().onClick;
			}
		}

		public void SetText(string text)
		{
			this.Start(); // Необходимо    вызвать   Start(),    т.к.

			// если кнопка создёться    через   Instantiate(), то  метод
			// Start()    вызывается     с     некоторой     задержкой,
			// такой    момент   приведёт   к   ошибке    значения    из
			// метода SetText()    будет   перезатёрты    значениями    в
			// Start()

			this.label.SetTextSafe(text);
		}

		public void SetTextFontStyle(FontStyles style)
		{
			this.Start();
			this.label.fontStyle = style;
		}

		public void SetTextRight(string text)
		{
			this.Start();

			// The right label is shown only for non-empty text.
			this.labelRight.gameObject.SetActive(!string.IsNullOrEmpty(text));
			this.labelRight.SetTextSafe(text);
		}

		public void SetIcon(string assetName)
		{
			this.Start();

			// E.g. assetName "arrow" loads "Sprites/arrow"; empty or null clears the sprite, and
			// OnHover then no longer shows or hides the icon.
			if (!string.IsNullOrEmpty(assetName))
			{
				this.icon.SetSprite("Sprites/" + assetName);
			}
			else
			{
				this.icon.sprite = null;
			}
		}

		public void ToggleIcon(bool isOn)
		{
			this.icon.transform.parent.gameObject.SetActive(isOn);

			// With the icon shown the label is left-aligned with a 12-unit left margin; without it
			// the label is centered with no margin.
			if (isOn)
			{
				this.label.alignment = TextAlignmentOptions.CaplineLeft;
				this.label.margin = new Vector4(12, 0, 0, 0);
			}
			else
			{
				this.label.alignment = TextAlignmentOptions.Capline;
				this.label.margin = Vector4.zero;
			}
				
		}

		public void OnHover(bool isHover)
		{
			if (!this.alwaysShowIcon && this.icon.sprite != null)
			{
				this.icon.transform.parent.gameObject.SetActive(isHover);
			}
		}

	}
}
