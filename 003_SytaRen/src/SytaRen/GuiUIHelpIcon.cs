/*
 * Fades this object's Image in or out over half a second, with cubic easing on the fade-in.
 */
using UnityEngine;
using SytaRen.Extensions;
using UnityEngine.UI;
using DG.Tweening;

namespace SytaRen {

    public class GuiUIHelpIcon : MonoBehaviour {
        public void Show() {
            GetComponent<Image>().DOFadeImageIn(0.5f, Ease.InOutCubic);
        }

        public void Hide() {
            GetComponent<Image>().DOFadeImageOut(0.5f);
        }
    }
}
