/*
 * Drives an image from a Toggle, swapping between the on and off sprites. It re-exposes value
 * changes through its own onValueChanged. Start wires the listeners only once. SetIconSprites and
 * GetToggle call it first, so callers that run before Unity's Start still get working events.
 */
using SytaRen.Extensions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ImageToggle : MonoBehaviour {
	[SerializeField]
	private Toggle toggle = null;
	[SerializeField]
	private Image image = null;
	[SerializeField]
	private Sprite spriteOff = null;
	[SerializeField]
	private Sprite spriteOn = null;

	private bool isStarted = false;

	public Toggle.ToggleEvent onValueChanged { get { return _onValueChanged; } }
	private Toggle.ToggleEvent _onValueChanged = new Toggle.ToggleEvent();

	void Awake() {
	}

	void Start() {
		if (!isStarted) {
			// Passes the raw toggle value to this component's own subscribers.
			toggle.onValueChanged.AddListener(onValueChanged.Invoke);
			toggle.onValueChanged.AddListener(ReflectToggleSprite);
			isStarted = true;
		}
	}

	void Update() {

	}

	public void SetIconSprites(Sprite spriteOn, Sprite spriteOff) {
		Start();
		this.spriteOff = spriteOff;
		this.spriteOn = spriteOn;
		ReflectToggleSprite(toggle.isOn);
	}

	public Toggle GetToggle() {
		Start();
		return toggle;
	}

	public Image GetImage() {
		return image;
	}

	private void ReflectToggleSprite(bool isOn) {
		image.SetSprite(isOn ? spriteOn : spriteOff, true);
	}

	public void SetIsOnWithoutNotify() {
		// Shows the on sprite only. The toggle's isOn stays unchanged and no event fires.
		ReflectToggleSprite(true);
	}
}
