/*
 * Shows text in a TMP label, and its preferred size is the Source's Size, or 0 when there is no
 * Source. Data must be a string. Config is either a font size alone or a pair of font size and hex
 * colour. The font size becomes the upper limit for auto-sizing.
 */
using SytaRen.Extensions;
using SytaRen.TransferModel.Basic;
using SytaRen.Utilities.Extensions;
using SmartLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace SytaRen.Reports
{
    public class LabelREV : ReportElementView
    {
        [SerializeField]
        private TMP_Text label = null;

        public override float preferredWidth
        {
            get { return GetPreferredWidth(); }
        }

        public override float preferredHeight
        {
            get { return GetPreferredHeight(); }
        }

        public override object GetData()
        {
            return label.text;
        }

        public override void SetData(object obj)
        {
            // A null argument is ignored silently. Any other non-string is logged and leaves the
            // current text unchanged.
            if (obj is string)
            {
                label.text = obj as string;
            }
            else if (obj != null)
            {
                Debug.LogWarningFormat("LabelREV unable to set data = {0} ({1})", obj.ToString(), obj.GetType());
            }
        }

        public override void SetConfig(object obj)
        {
            // First is the maximum font size and Second the hex colour string.
            if (obj is JsonTuple<double, string>)
            {
                JsonTuple<double, string> tuple = obj as JsonTuple<double, string>;
                SetMaxFontSize(tuple.First);
                SetColor(tuple.Second);
            }
            else if (obj is double)
            {
                double size = (double)obj;
                SetMaxFontSize(size);
            }
            else if (obj != null)
            {
                Debug.LogWarningFormat("LabelREV unable to set config (font size) = {0} ({1})", obj.ToString(), obj.GetType());
            }
        }

        private void SetColor(string hexColor)
        {
            label.SetColorHex(hexColor);
        }

        private void SetMaxFontSize(double fontSize)
        {
            // With auto-sizing on, the font size sets the upper limit and TMP shrinks the text
            // below it to fit. For example, a size of 24 lets the text render at 24 or smaller.
            label.enableAutoSizing = true;
            label.fontSizeMax = (float)fontSize;
        }

        private float GetPreferredWidth()
        {
            if (Source != null)
            {
                return Source.Size.X;
            }
            return 0f;
        }

        private float GetPreferredHeight()
        {
            if (Source != null)
            {
                return Source.Size.Y;
            }
            return 0f;
        }
    }
}
