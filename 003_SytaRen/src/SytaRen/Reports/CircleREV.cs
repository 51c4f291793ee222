/*
 * Shows a single coloured image whose config is a hex colour string. It holds no data, and its
 * preferred size is the Source's Size, or 0 when there is no Source.
 */
using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.TransferModel.Basic;
using SmartLocalization;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Reports
{
    public class CircleREV : ReportElementView
    {
        [SerializeField]
        private Image image = null;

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
            return null;
        }

        public override void SetData(object obj)
        {

        }

        public override void SetConfig(object obj)
        {
            image.SetColorHex(obj as string);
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
