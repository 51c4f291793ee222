/*
 * Draws a two-bar comparison of a previous and a current value, with a marker for their average.
 * Both bars are scaled vertically against the larger of the two values. The three numbers are
 * printed with one decimal in the configured culture. The average's label, text and line are moved
 * to a height proportional to that same larger value. SetValues does all of this and must be
 * called after Configuration is injected.
 */
using SytaRen.Extensions;
using SytaRen.Services;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Zenject;

namespace SytaRen
{
    public class GuiBarDiagram : MonoBehaviour
    {
        [SerializeField]
        private Image lastSprite = null;
        [SerializeField]
        private Image nowSprite = null;
        [SerializeField]
        private TMP_Text lastValue = null;
        [SerializeField]
        private TMP_Text nowValue = null;
        [SerializeField]
        private RectTransform avgLabel = null;
        [SerializeField]
        private TMP_Text avgValue = null;
        [SerializeField]
        private RectTransform avgLine = null;

        [Inject]
        public Configuration Configuration { private get; set; }

        void Awake()
        {
            
        }
        
        void Update()
        {
            
        }

        /// <summary>
        /// Only the smaller bar is shrunk. For last=4 and now=8, the current bar stays at 1 and the
        /// last bar gets scale 0.5. For last=8 and now=2, the current bar gets 0.25.
        /// </summary>
        public void SetValues(float last, float now, float average)
        {
            if (now > last)
            {
                this.nowSprite.rectTransform.localScale = new Vector3(1, 1, 1);
                this.lastSprite.rectTransform.localScale = new Vector3(1, last / now, 1);
            }
            else
            {
                // The zero checks avoid dividing by zero. If last is about 0, the ratio starts at
                // 1. If now is about 0 (including both values being 0), the current bar collapses
                // to 0.
                var f = Mathf.Approximately(last, 0) ? 1 : now / last;
                if (Mathf.Approximately(now, 0)) f = 0;
                this.nowSprite.rectTransform.localScale = new Vector3(1, f, 1);
                this.lastSprite.rectTransform.localScale = new Vector3(1, 1, 1);
            }

            this.lastValue.text = last.ToLocalString(1, this.Configuration.LANGUAGE_CULTURE);
            this.nowValue.text = now.ToLocalString(1, this.Configuration.LANGUAGE_CULTURE);
            this.avgValue.text = average.ToLocalString(1, this.Configuration.LANGUAGE_CULTURE);

            var max = now > last ? now : last;
            // Anchor height is average over the larger value, clamped to 0..1.5 so the marker can
            // rise at most half a bar above the top. For average=6 and max=4, the marker sits at
            // 1.5.
            var diff = Mathf.Approximately(max, 0) ? 0.0f : average / max;
            diff = Mathf.Clamp(diff, 0.0f, 1.5f);

            avgLabel.anchorMin = new Vector2(avgLabel.anchorMin.x, diff);
            avgLabel.anchorMax = new Vector2(avgLabel.anchorMax.x, diff);

            var avgValRect = avgValue.GetComponent<RectTransform>();
            avgValRect.anchorMin = new Vector2(avgValRect.anchorMin.x, diff);
            avgValRect.anchorMax = new Vector2(avgValRect.anchorMax.x, diff);

            avgLine.anchorMin = new Vector2(avgLine.anchorMin.x, diff);
            avgLine.anchorMax = new Vector2(avgLine.anchorMax.x, diff);
        }
    }
}
