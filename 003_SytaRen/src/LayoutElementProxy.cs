/*
 * Reports layout sizes by reading another RectTransform's min, preferred and flexible values
 * through LayoutUtility and adding configurable offsets to the min and preferred ones. Each frame,
 * Update takes a snapshot of the mirrored target's four min and preferred values. When that
 * snapshot differs from the last one, or SetDirty was called, it forces the parent's LayoutGroup
 * to rebuild so the parent reads the proxy again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SytaRen.Extensions;

/// <summary>
/// Gives its preferred values based on those of another RectTransform
/// </summary>
public class LayoutElementProxy : MonoBehaviour, ILayoutElement {

    [SerializeField] private RectTransform toMirror = null;
    [SerializeField] private float addMinHeight = 0.0f;
    [SerializeField] private float addMinWidth = 0.0f;
    [SerializeField] private float addPreferredHeight = 0.0f;
    [SerializeField] private float addPreferredWidth = 0.0f;
    /// <summary>
    /// Compares snapshots element by element with Mathf.Approximately, so float noise does not
    /// count as a change.
    /// </summary>
    private ArrayComparer comparer = new ArrayComparer();

    /// <summary>
    /// Starts as four zeros, so the first Update already forces a layout when any mirrored value is
    /// non-zero.
    /// </summary>
    private float[] prevValues = new float[4];
    private bool isDirty = false;

    #region ILayoutElement
    public float minWidth { get { return addMinWidth + LayoutUtility.GetMinWidth(toMirror); } }
    public float preferredWidth { get { return addPreferredWidth + LayoutUtility.GetPreferredWidth(toMirror); } }
    /// <summary>
    /// Flexible sizes pass through unchanged; only the min and preferred values get an offset.
    /// </summary>
    public float flexibleWidth { get { return LayoutUtility.GetFlexibleWidth(toMirror); } }
    public float minHeight { get { return addMinHeight + LayoutUtility.GetMinHeight(toMirror); } }
    public float preferredHeight { get { return addPreferredHeight + LayoutUtility.GetPreferredHeight(toMirror); } }
    public float flexibleHeight { get { return LayoutUtility.GetFlexibleHeight(toMirror); } }

    /// <summary>
    /// Priority 1 outranks layout components that report 0, such as Image and Text.
    /// </summary>
    public int layoutPriority { get { return 1; } }

    /// <summary>
    /// There is nothing to precompute, because every getter queries toMirror when it is read.
    /// </summary>
    public void CalculateLayoutInputHorizontal() { }
    public void CalculateLayoutInputVertical() { }
    #endregion

    private void Update() {
        float[] values = GetMasterPreferences();

        if (isDirty || !comparer.Equals(prevValues, values)) {
            LayoutGroup parentLayout = transform.parent.gameObject.GetSubclassComponent<LayoutGroup>();
            if (parentLayout != null) {
                parentLayout.ForceLayout();
                // The snapshot is kept only once a parent layout has been found, so without one
                // the same change is seen again next frame.
                prevValues = values;
            }
            isDirty = false;
        }
    }

    private float[] GetMasterPreferences() {
        return new float[] { LayoutUtility.GetMinHeight(toMirror), LayoutUtility.GetMinWidth(toMirror), LayoutUtility.GetPreferredHeight(toMirror), LayoutUtility.GetPreferredWidth(toMirror) };
    }

    public void SetDirty() {
        isDirty = true;
    }

    private class ArrayComparer : IEqualityComparer<float[]> {
        public bool Equals(float[] x, float[] y) {
            bool equal = true;
            if (x.Length != y.Length) {
                equal = false;
            }
            for (int i = 0; i < x.Length; ++i) {
                if (!Mathf.Approximately(x[i], y[i])) {
                    equal = false;
                }
            }
            return equal;
        }

        public int GetHashCode(float[] obj) {
            int hashCode = 17;
            for (int i = 0; i < obj.Length; ++i) {
                hashCode = hashCode * 23 + obj[i].GetHashCode();
            }
            return hashCode;
        }
    }
}
