/*
 * Drives one header in a numbered tab strip. SetIndex writes the 1-based number and shows
 * connector lines only between neighbouring tabs. The setters change the title and colours, and
 * OnClick exposes the button's click event.
 */
using SytaRen.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen {

    public class TabHeader : MonoBehaviour {

        [SerializeField] private Button         button = null;
        [SerializeField] private TMP_Text       labelTitle = null;
        [SerializeField] private GuiCircleNumber circle = null;
        [SerializeField] private Image          connectorBefore = null;
        [SerializeField] private Image          connectorAfter = null;

        public Button.ButtonClickedEvent OnClick {
            get { return button.onClick; }
        }

        void Start() {
            
        }
        
        void Update() {
        }

        /// <summary>
        /// The number is found with GetComponentInChildren, not through the circle field. Example
        /// with count 3: index 0 shows 1 and only the after connector, index 1 shows both
        /// connectors, and index 2 shows 3 and only the before connector.
        /// </summary>
        public void SetIndex(int index, int count, Color color) {
            var number = GetComponentInChildren<GuiCircleNumber>();
            if(number != null) {
                number.SetNumberColor(Color.white);
                number.SetNumber(index+1);
            }

            if(connectorBefore != null) {
                connectorBefore.color = color;
                connectorBefore.gameObject.SetActive(index > 0);
            }

            if(connectorAfter != null) {
                connectorAfter.color = color;
                connectorAfter.gameObject.SetActive(index < count-1);
            }
        }

        public void SetText(string text) {
            labelTitle.SetTextSafe(text);
        }

        public void SetTextColor(Color color) {
            labelTitle.color = color;
        }

        public void SetCircleColor(Color color) {
            if(circle != null) {
                circle.SetCircleColor(color);
            }
        }
    }

}
