/*
 * Runs on every scroll value change and raises the size of each scrollbar the ScrollRect has to at
 * least minimumSizeFrac. Missing scrollbars are skipped.
 */
using System;
using SytaRen.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Unity
{
    // Forces bar size to not be lower than 0.1
    [RequireComponent(typeof(ScrollRect))]
    public class ScrollRectBarMinSize : MonoBehaviour
    {
        [SerializeField, Range(0, 1f)]
        private float minimumSizeFrac = 0.1f;

        private ScrollRect scroll = null;
        void Awake()
        {
            scroll = GetComponent<ScrollRect>();
        }
        void Start()
        {
            scroll.onValueChanged.AddListener(EnforceMinimumSize);
        }

        private void EnforceMinimumSize(Vector2 pos)
        {
            SecureSize(scroll.verticalScrollbar);
            SecureSize(scroll.horizontalScrollbar);
        }

        private void SecureSize(Scrollbar bar)
        {
            if (bar != null)
            {
                // For example, a size of 0.03 with a minimum of 0.1 becomes 0.1, while 0.4 stays
                // 0.4.
                bar.size = Math.Max(minimumSizeFrac, bar.size);
            }
        }
    }
}
