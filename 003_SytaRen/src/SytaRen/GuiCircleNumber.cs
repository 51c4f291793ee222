/*
 * Shows an integer in a circle: a text label holds the number and its color, and an image holds
 * the circle sprite and tint. Awake fills any reference left unset in the inspector by searching
 * this object and its children. The circle setters call Awake first, so they work before Unity has
 * woken the component.
 */
using SytaRen.Extensions;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SytaRen
{
    public class GuiCircleNumber : MonoBehaviour
    {
        [SerializeField]
        TMP_Text       label = null;
        [SerializeField]
        Image          image = null;

        void Awake()
        {
            if (label == null)
            {
                label = GetComponentInChildren<TMP_Text>();
            }
            if (image == null)
            {
                image = GetComponentInChildren<Image>();
            }
        }

        public void SetNumber(int number)
        {
            if (label != null)
            {
                label.text = number.ToString();
            }
        }

        public void SetNumberColor(Color textColor)
        {
            if (label != null)
            {
                label.color = textColor;
            }
        }

        public void SetCircleSprite(Sprite sprite)
        {
            Awake();
            image.SetSprite(sprite, true);
        }

        public void SetCircleColor(Color color)
        {
            Awake();
            image.color = color;
        }
    }
}
