using SytaRen.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen
{
	/// <summary>
	/// Button made of a background and an icon image; clicks come from the icon's Button.
	/// </summary>
	public class GuiReportHideButton:MonoBehaviour {

		[SerializeField] private Image background = null;
		[SerializeField] private Image icon = null;
		
		// Use this for initialization
		private void Start() {
		
		}

		// Update is called once per frame
		private void Update() {
		}

		public Button.ButtonClickedEvent OnClick { get { return icon.GetComponent<Button>().onClick; } }

		// en funktion som heter "SetBackgroundSprite(string resourceName)" som byter ut backgroundens sprite.
		public void SetBackgroundSprite(string resourceName)
		{
			// Sprite names are resolved under the "Sprites/" resources folder.
			background.SetSprite("Sprites/" + resourceName);
		}
		
		// en funktion som heter "SetIconSprite(string resourceName)" som byter ut iconens sprite.
		public void SetIconSprite(string resourceName)
		{
			icon.SetSprite("Sprites/" + resourceName);
		}
		
		// en funktion som heter "SetIconColor(Color color)" som byter ut iconens färg.
		public void SetIconColor(Color color)
		{
			icon.color = color;
		}
	}
}
