/*
 * One labeled toggle whose icon sprite and text color follow its checked state; the sprites are
 * applied again whenever they change or the toggle's value changes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SytaRen.Extensions;

namespace SytaRen
{
	public class GuiAttentionToggleRow : MonoBehaviour
	{
		[SerializeField]
		internal Color textColorEnabled = Color.black, textColorDisabled = Color.grey;
		[SerializeField]
		internal TMP_Text label = null;

		private Toggle toggle;
		private Image icon;
		private Sprite enabledSprite, disabledSprite;

		private bool started = false;

		void Awake ()
		{
			this.toggle = GetComponent<Toggle>();
			this.icon = GetComponentInChildren<Image>();
		}

		// Use this for initialization
		void Start () 
		{
			// Guard so the listener is added once, even though UpdateState also calls Start.
			if (!started)
			{
				toggle.onValueChanged.AddListener(this.UpdateState);

				started = true;
			}
		}
		
		// Update is called once per frame
		void Update () {
			
		}

		public Toggle.ToggleEvent onValueChanged
		{
			get
			{
				// Calls Awake so the Toggle is cached when listeners are added before Unity's
				// Awake.
				this.Awake();
				return this.toggle.onValueChanged;
			}
		}

		public bool isOn
		{
			set
			{
				this.toggle.isOn = value;
			}
			get
			{
				return this.toggle.isOn;
			}
		}

		public void SetIcons(string name)
		{
			// E.g. name "flag" loads Sprites/flag_small_default for on and
			// Sprites/flag_small_disabled for off.
			this.SetIcons(name + "_small_default", name + "_small_disabled");
		}
		
		public void SetIcons(string enabled, string disabled)
		{
			this.SetIcons(Resources.Load<Sprite>("Sprites/" + enabled), Resources.Load<Sprite>("Sprites/" + disabled));
		}

		public void SetIcons(Sprite enabled, Sprite disabled)
		{
			this.enabledSprite = enabled;
			this.disabledSprite = disabled;
			// Applies the new sprites to the current state at once.
			this.UpdateState(this.toggle.isOn);
		}

		public void SetText(string text)
		{
			this.label.SetTextSafe(text);
		}

		private void UpdateState(bool isCheched)
		{
			Start();

			this.icon.SetSprite(isCheched ? enabledSprite : disabledSprite);
			this.label.color = isCheched ? this.textColorEnabled : this.textColorDisabled;
		}

		private void UpdateVisual()
		{
		}
	}
}
