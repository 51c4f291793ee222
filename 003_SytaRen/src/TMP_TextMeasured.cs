/*
 * Extends TextMeshPro UI text to measure a string. Non-public TMP_Text members are reached by
 * reflection, and the text is loaded into the internal processing buffers. The preferred size is
 * then calculated at the current font size with auto-size disabled.
 * GetSizesAfterCalculatingPreferred reads per-character widths from m_textInfo and is meant to
 * follow that calculation.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;

public class TMP_TextMeasured : TextMeshProUGUI
{
    public MethodInfo SetArraySizes_Method { get; private set; }

    private Action<string> SetTextInternal;
    private FieldInfo m_TextProcessingArray_Field;
    private FieldInfo m_TextInfo_Field;

    /// <summary>
    /// Looks up non-public instance members of TMP_Text by name, binding SetTextInternal as a
    /// delegate on this instance.
    /// </summary>
    private void InitTMPHacks()
    {
        //Already done!
        if (m_TextInfo_Field != null)
            return;
        
        Type tMP = typeof(TMP_Text);
        SetTextInternal = tMP.GetMethod("SetTextInternal", BindingFlags.NonPublic | BindingFlags.Instance).CreateDelegate(typeof(Action<string>), this) as Action<string>;
        m_TextProcessingArray_Field = tMP.GetField("m_TextProcessingArray", BindingFlags.NonPublic | BindingFlags.Instance);
        SetArraySizes_Method = tMP.GetMethod("SetArraySizes", BindingFlags.NonPublic | BindingFlags.Instance);
    }

    private void SetArraySizesForTextProcessingArray()
    {
        // SetArraySizes is given the current processing array, so buffers match the text just set.
        SetArraySizes_Method.Invoke(this, new[] {m_TextProcessingArray_Field.GetValue(this)});
    }

    public Vector2 GetPreferredValuesOptimizedForNonAutoSize(string text)
    {
        InitTMPHacks();
        m_isCalculatingPreferredValues = true;
        SetTextInternal(text);
        SetArraySizesForTextProcessingArray();

        Vector2 Vector2_largePositive = TMP_Text.k_LargePositiveVector2;
        float targetFontSize = m_fontSize;

        // Resets auto-size state left from earlier layouts so it does not alter this measurement.
        m_charWidthAdjDelta = 0;
        m_AutoSizeIterationCount = 0;

        // Lays out in an effectively unbounded area, with auto-sizing off and this component's own
        // word-wrapping setting.
        return CalculatePreferredValues(ref targetFontSize, Vector2_largePositive, false, m_enableWordWrapping);
    }

    public List<float> GetSizesAfterCalculatingPreferred(string text)
    {
        List<float> sizes = new List<float>();
        foreach (TMP_CharacterInfo t in m_textInfo.characterInfo)
        {
            // Stops at the first slot with no text element, or once there is one width per
            // character of text.
            if (t.textElement == null)
            {
                break;
            }

            // The glyph advance is scaled from the font asset's point size to this font size, e.g.
            // advance 50 at point size 100 with font size 36 gives 18.
            sizes.Add((t.textElement.glyph.metrics.horizontalAdvance * m_fontSize) / t.fontAsset.faceInfo.pointSize);
            
            if (sizes.Count == text.Length)
                break;
        }
        if (sizes.Count > 0) {
            // The left margin is added to the first width and the right margin to the last.
            sizes[0] += margin.x;
            sizes[sizes.Count - 1] += margin.z;
        }
        
        return sizes;
    }
}
