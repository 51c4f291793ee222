/*
 * Shows a sprite loaded by name from "Sprites/" and uses the missing sprite when loading reports
 * failure. GetData returns the name as given. Hiding tints the image instead of removing it, and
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
    public class ImageREV : ReportElementView
    {
        [SerializeField]
        private Image image = null;

        private string spriteSource = null;

        /// <summary>
        /// Colour applied while hidden, in place of the normal white.
        /// </summary>
        private static readonly Color HIDDEN_TINT = DRASATORConstants.GetColor(128, 128, 128, 64);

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
            return spriteSource;
        }

        public override void SetData(object obj)
        {
            spriteSource = obj as string;

            // A null or non-string argument leaves the name null, so only the bare "Sprites/" path
            // is tried.
            bool success = image.SetSprite("Sprites/" + spriteSource);
            if (!success)
            {
                image.SetSprite(DRASATORUtils.GetMissingSprite(), true);
            }
        }

        public override void SetHidden(bool isHidden)
        {
            base.SetHidden(isHidden);
            // The hidden state is shown only through the tint; unhiding restores plain white.
            image.color = isHidden ? HIDDEN_TINT : Color.white;
        }

        public override void SetConfig(object obj)
        {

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
