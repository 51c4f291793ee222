/*
 * Shows a hover box with a header and a body. The body is either a label's text or a supplied
 * GameObject, never both at once. Each SetBody call first clears whatever body was there before.
 */
using SytaRen.Extensions;
using TMPro;
using UnityEngine;

namespace SytaRen.Plot
{
    public class HoverBox : MonoBehaviour
    {
        [SerializeField] private TMP_Text labelHeader = null;
        [SerializeField] private TMP_Text labelBody = null;

        private GameObject goBody = null;

        public void SetHeader(string text)
        {
            labelHeader.SetTextSafe(text);
        }

        /// <summary>
        /// The box takes ownership of go. It is reparented beside the body label without keeping
        /// its world position, and it is destroyed by the next Clear.
        /// </summary>
        public void SetBody(GameObject go)
        {
            Clear();

            goBody = go;
            go.SetActive(true);
            go.transform.SetParent(labelBody.transform.parent, false);
        }

        public void SetBody(string text)
        {
            Clear();

            labelBody.gameObject.SetActive(true);
            labelBody.SetTextSafe(text);
        }

        public void Show(bool toShow)
        {
            gameObject.SetActive(toShow);
        }

        /// <summary>
        /// Destroys any GameObject body and always hides the text label. SetBody(string) turns the
        /// label back on after this call.
        /// </summary>
        private void Clear()
        {
            if (goBody != null)
            {
                Destroy(goBody);
                goBody = null;
            }

            labelBody.gameObject.SetActive(false);
        }
    }
}
