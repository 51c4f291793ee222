using DG.Tweening;
using SytaRen.Extensions;
using SytaRen.Table;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen
{
    public static class AnimationUtils 
    {
        public static Tweener StartRotateAnimation(RectTransform toRotate, float timePerRotation, Ease ease = Ease.InCubic)
        {
            // Each run adds -360° around the local z axis, which is one clockwise turn from the
            // current angle.
            var result = toRotate.DORotate(new Vector3(0, 0, -360), timePerRotation, RotateMode.LocalAxisAdd).SetEase(ease);

            // Restarting when the tween completes makes the spin repeat forever. The caller has to
            // kill the tween to stop it.
            result.OnComplete(() => result.Restart());

            return result;
        }

        public static Image CreateAnimatedLoadingIcon()
        {
            // A new GameObject has no parent; the caller is responsible for adding it to the UI.
            var res = new GameObject().SecureComponent<Image>();

            res.sprite = Resources.Load<Sprite>("Sprites/TEMP_start_over");
            res.color = DRASATORConstants.COLOR_GRAY_BGLOADING;
            res.preserveAspect = true;
            // The 18-pixel height here and the 18×18 sizeDelta below keep the icon square at the
            // same size both inside and outside the layout.
            res.SecureComponent<LayoutElement>().preferredHeight = 18;
            var tle = res.SecureComponent<TableLayoutElement>();
            tle.ignoreSizePreferences = true;
            tle.verticalAlignment = TableLayoutElement.VerticalAlignment.Center;
            tle.horizontalAlignment = TableLayoutElement.HorizontalAlignment.Center;
            res.rectTransform.sizeDelta = new Vector2(18, 18);
            // Linear easing over 0.5 s gives a steady two turns per second.
            StartRotateAnimation(res.rectTransform, 0.5f, Ease.Linear);

            return res;
        }


        /// <summary>
        /// Scrolls a Scroll view to place a vertical y-position (or a range) target into view.
        /// Gets a lot of its guidance from https://answers.unity.com/questions/941877/widthheight-of-recttransform-with-anchor-wrapping.html
        /// </summary>
        /// <param name="target">The gameobject to scroll to; must have a CanvasRenderer and RectTransform</param>
        /// <param name="yMin">The top level of the area to scroll to. If you want only the top of an area, just set this value</param>
        /// <param name="yMax">The bottom level of the area to Scroll to. If you want an exact position, use positionToYMin</param>
        /// <param name="animateTime">The amount of time to scroll. Use a value less than or equal to zero to scroll immediately without animation</param>
        public static void ScrollToVerticalArea(this RectTransform target, float yMin, float yMax, float animateTime)
        {
            //first get the current scroll, in pixels.
            var curScroll = GetScrollPosition(target);
            //get the inner height of the scroll area, so we know the max pixel value we're displaying
            var scrollArea = target.transform.parent.GetComponent<RectTransform>();
            // This is the visible height of the viewport, which is the parent of the scrolled
            // content.
            var innerHeight = scrollArea.Size().y;

            // Scrolls to show the top of the range either when the top is above the view or when
            // the range is taller than the view, since then the whole range cannot fit.
            if (curScroll > yMin || yMax - yMin > innerHeight) // no part of the target is within the vertical scroll area
            {
                // if only part of the range is in view, try to maximize the amount we can see
                // if the entire range is bigger than the in view area, just make the top of it visible
                AnimateScrollToPosition(target, yMin, animateTime);
            }
            else if (curScroll + innerHeight < yMax) // some or all of the target is outside the current scroll area
            {
                // Scrolls only as far as needed so the bottom of the range meets the bottom of the
                // view. For example, curScroll 100, height 400 and yMax 550 give amountOut 50, so
                // the new position is 150.
                var amountOut = yMax - curScroll - innerHeight;
                AnimateScrollToPosition(target, curScroll + amountOut, animateTime);
            }
            else // the entire area to scroll to is in view
            {
                // This is the simplest case. Dont animate. Just exit with no changes.
            }
        }

        /// <summary>
        /// Scrolls to place a gameobject in its ancestor's scroll list into view
        /// Used by the PSearch book detail panel, which pulls in a lot of its sub dialogs
        /// into the panel, so we need to be able to show the user the notes section or the error uploading data
        /// sections that are not in the initial scroll
        /// If not scrollable object can be found, this just does nothing
        /// </summary>
        /// <param name="go">The element</param>
        /// <param name="animateTime">How long to animate</param>
        public static void ScrollToElement(this GameObject go, float animateTime)
        {
            // This is the content object of the nearest ScrollRect. Its RectTransform is the one
            // that gets moved.
            var parent = GetAncestorInScroll(go);
            if (parent == null)
                return;
            var parentRect = parent.GetGUIPosition();
            var goRect = go.GetGUIPosition();

            // The distance is measured inside the content, so it is a scroll position that can be
            // used directly.
            var top = GetScrollDistanceToElement(parentRect, goRect);
            var bottom = top + goRect.height;

            ScrollToVerticalArea(parent.GetComponent<RectTransform>(), top, bottom, animateTime);
        }

        private static float GetScrollDistanceToElement(Rect tableRect, Rect goRect)
        {
            // table is: x = left edge, y = top edge, width = table width, height = table height, xMax = right edge, yMax = bottom edge
            // go is same except width is its starting width (whatever that is - not sure) and height is its height
            // if the go is above the top of the scroll, its y value will be positive
            // top of scroll means you can see the headings only and you're at the top of the list
            // but if you're scrolled down by 100 pix, and the go is at the very bottom of the scroll, its y value will be negative and its x value wont
            // relatively change by 100pix.
            // returns the number of pixels you need to scroll down to see the top of the element
            return tableRect.yMax - goRect.yMax;
        }



        private static Tweener AnimateScrollToPosition(RectTransform rt, float pix, float time)
        {
            // A time of zero or less jumps straight to the position and returns null, so callers
            // must not rely on getting a tween back.
            if (time > 0)
                return DOTween.To(() => GetScrollPosition(rt), f => SetScrollPosition(rt, f), pix, time).SetEase(Ease.InOutCubic);
            else
            {
                SetScrollPosition(rt, pix);
                return null;
            }
        }  

        public static void SetScrollPosition(this RectTransform rt, float pix)
        {
            // Scrolling changes only the y of the content's anchoredPosition and keeps x as it is.
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, pix);
        }

        public static float GetScrollPosition(this RectTransform rt)
        {
            return rt.anchoredPosition.y;
        }

        private static GameObject GetAncestorInScroll(GameObject go)
        {
            var res = go.transform.GetComponentInParent<UnityEngine.UI.ScrollRect>();
            // This is null when no ScrollRect is above the object, and ScrollToElement then does
            // nothing.
            return res?.content.gameObject;
        }
    }
}
