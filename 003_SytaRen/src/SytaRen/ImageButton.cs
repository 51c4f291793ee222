/*
 * Pairs a Button with an icon whose sprite is picked by name from a serialized list of named
 * states, and passes the button's clicks on through its own onClick event. Awake finds the button
 * and the icon once. SetState and the accessors call Awake again, so they work even before Unity
 * has run it.
 */
using UnityEngine;
using System.Linq;
using SytaRen.Utilities.Extensions;
using UnityEngine.UI;

namespace SytaRen {
    [RequireComponent(typeof(Button))]
    public class ImageButton : MonoBehaviour {
        [SerializeField] private Image icon = null;
        [SerializeField] public NamedImage[] states = null;

        private string state = null;
        public Button.ButtonClickedEvent onClick = new Button.ButtonClickedEvent();

        private Button button;
        private bool isAwake = false;

        public void Awake() {
            if (!isAwake) {
                button = GetComponent<Button>();
                if (button == null) {
                    button = GetComponentInChildren<Button>();
                }
                if (icon == null) {
                    icon = GetComponentInChildren<Image>();
                }
                isAwake = true;
            }
        }

        // Use this for initialization
        public void Start() {
            // Falls back to the first state when none was set before Start, so states needs at
            // least one entry.
            if (state == null) {
                SetState(states[0].name);
            }
            // Passes the inner button's clicks on to this component's own event.
            button.onClick.AddListener(onClick.Invoke);
        }

        public void SetState(string key) {
            Awake();
            state = key;
            icon.sprite = Get(key);
        }

        public void SetNextState() {
            int current = states.IndexOf(s => s.name.Equals(state));
            // Wraps around the list: with 3 states, the state after index 2 is index 0.
            int next = (current + 1) % states.Length;
            SetState(states[next].name);
        }

        public string GetState() {
            return state;
        }

        public void ShowImage(bool toShow) {
            icon.gameObject.SetActive(toShow);
        }

        public Image GetImage() {
            Awake();
            return icon;
        }

        public Button GetButton() {
            Awake();
            return button;
        }

        private Sprite Get(string key) {
            // First throws when no state has the given name.
            return states.First(ni => ni.name.Equals(key)).image;
        }

        [System.Serializable]
        public struct NamedImage { public string name; public Sprite image; };
    }
}
