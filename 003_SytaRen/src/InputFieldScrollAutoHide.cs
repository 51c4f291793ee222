/*
 * Shows the input field's vertical scrollbar only while its text is taller than the viewport, and
 * rechecks this on each value change.
 */
using SytaRen.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(TMP_InputField))]
public class InputFieldScrollAutoHide : MonoBehaviour
{
    private TMP_InputField input;

    private void Awake()
    {
        // The field is cached in Awake, so the listener added in Start can use it.
        input = GetComponent<TMP_InputField>();
    }

    private void Start()
    {
        input.onValueChanged.AddListener(OnInputChanged);
    }

    private void OnInputChanged(string text)
    {
        bool scrolling = input.verticalScrollbar.gameObject.activeSelf;

        float viewportHeight = input.textViewport.Size().y;
        float contentHeight = input.textComponent.preferredHeight;
        // For example, a viewport 100 high holding text 140 high shows the bar, while text 100
        // high or less hides it.
        bool shouldScroll = viewportHeight < contentHeight;

        if (scrolling != shouldScroll)
        {
            input.verticalScrollbar.gameObject.SetActive(shouldScroll);
        }
    }
}
