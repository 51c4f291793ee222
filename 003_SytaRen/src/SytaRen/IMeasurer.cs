using TMPro;
using UnityEngine;

namespace SytaRen {

    /// <summary>
    /// A word label used to measure text before it is laid out.
    /// </summary>
    public interface IMeasurer {

        TMP_TextMeasured Label { get; }

        bool IsBold { get; set; }

        bool IsItalic { get; set; }

        TMP_FontAsset Font { get; }

        GameObject gameObject { get; }

        void SetFont(string fontName);

        T SecureComponent<T>() where T : Component;
    }
}
