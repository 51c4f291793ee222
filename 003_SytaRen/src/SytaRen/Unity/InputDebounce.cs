/*
 * Raises OnDebounce with the input field's text after typing pauses for delay seconds while the
 * field is selected, and optionally when editing ends. Each value change records a timestamp.
 * Update checks it, and Debounce resets it and fires only if the text differs from the last text
 * it reported. While the field stays selected, the check repeats every delay seconds but does
 * nothing until the text changes. For example, with a delay of 0.5, typing at t=0 fires near
 * t=0.5, and the check at t=1.0 finds the same text and stays silent.
 */
using System;
using TMPro;
using SytaRen.Extensions;
using UnityEngine;
using UnityEngine.Events;

namespace SytaRen.Unity
{
    [RequireComponent(typeof(TMP_InputField))]
    public class InputDebounce : MonoBehaviour
    {
        public class OnDebounceEvent : UnityEvent<string> { }
        public OnDebounceEvent OnDebounce { get; set; } = new OnDebounceEvent();

        [SerializeField]
        private float delay = 0.5f;
        [SerializeField]
        private bool invokeOnExit = true;

        public bool InvokeOnExit { get => invokeOnExit; set => invokeOnExit = value; }

        public float Delay { get => delay; set => delay = value; }

        private TMP_InputField input;
        private DateTime lastNotesChanged = DateTime.MaxValue;
        private string prevText = null;

        void Awake()
        {
            input = GetComponent<TMP_InputField>();
        }
        void Start()
        {
            // Seeding with the initial text keeps an unedited field from firing.
            prevText = input.text;

            input.onValueChanged.AddListener((s) => lastNotesChanged = DateTime.Now);
            input.onEndEdit.AddListener((s) =>
            {
                if (InvokeOnExit)
                    Debounce(s);
            });
        }

        void Update()
        {
            if (input.IsSelected() && lastNotesChanged.SecondsSince() >= delay)
                Debounce(input.text);
        }

        void Debounce(string curText)
        {
            // Resetting the timestamp makes the next check wait another full delay.
            lastNotesChanged = DateTime.Now;
            if (TextChanged(curText))
            {
                prevText = input.text;
                OnDebounce.Invoke(prevText);
            }
        }

        bool TextChanged(string curText)
        {
            return !curText.Equals(prevText);
        }
    }

}
