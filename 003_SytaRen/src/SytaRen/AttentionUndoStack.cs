/*
 * Keeps a stack of attentions that were hidden through OnAttentionHide events and shows the most
 * recent one as a single clickable GuiAttention child of this object. Clicking that child pops it
 * and broadcasts it as OnAttentionUndoHide. Start runs once, lazily creates the stack, and is also
 * called by every push and by Clear, so work done before Unity's own Start still finds a stack.
 * UpdateVisual runs after each change: it creates the GUI child when the stack first becomes
 * non-empty and destroys it again once the stack is empty.
 */
using SytaRen.AttentionPatterns;
using SytaRen.Extensions;
using SytaRen.Utilities.Extensions;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

namespace SytaRen
{
    public class AttentionUndoStack : MonoBehaviour
    {
        #region private fields
        private GuiAttention guiAttention = null;
        /// <summary>
        /// Guards Start so the stack is created only once, whether Unity or a public method calls
        /// it first; without the guard a second call would replace the stack and lose pushed
        /// attentions.
        /// </summary>
        private bool isStarted = false;
        private Stack<ResolvedAttention> stack;
        #endregion

        #region injected properties
        [Inject]
        public EventManager EventManager { private get; set; }
        #endregion

        #region mono and service
        private void Awake()
        {
            // Subscribing in Awake lets hides raised before Start arrive; OnAttentionHide pushes,
            // which calls Start itself.
            EventManager.SubscribeTo(EventManager.Event.OnAttentionHide, OnAttentionHide);
        }

        private void Start()
        {
            if (!isStarted)
            {
                isStarted = true;
                stack = new Stack<ResolvedAttention>();
                UpdateVisual();
            }
        }

        private void Update()
        {

        }
        #endregion

        #region public methods
        public void Clear()
        {
            Start();
            stack.Clear();
            UpdateVisual();
        }

        public void PushAttentions(IEnumerable<ResolvedAttention> atts)
        {
            Start();
            atts.ForEach(a => stack.Push(a));
            UpdateVisual();
        }

        /// <summary>
        /// Calls Start, so a push before Unity's Start has run still finds a stack.
        /// </summary>
        public void PushAttention(ResolvedAttention att)
        {
            Start();
            stack.Push(att);
            UpdateVisual();
        }

        public ResolvedAttention PopAttention()
        {
            ResolvedAttention ret = stack.Pop();
            UpdateVisual();
            return ret;
        }
        #endregion

        #region private methods
        private void UpdateVisual()
        {
            if (stack.Count > 0)
            {
                if (guiAttention == null)
                {
                    // Created only when the stack turns non-empty with no GUI present; later
                    // updates reuse this instance.
                    guiAttention = this.InstantiatePrefab<GuiAttention>("Instantiate/General/Attention");
                    guiAttention.transform.SetParent(transform, false);

                    //fix anchors to middle, in order to avoid Anchors are required when vertex is dirty warning
                    RectTransform rt = guiAttention.GetComponent<RectTransform>();
                    rt.anchorMin = new Vector2(.5f, .5f);
                    rt.anchorMax = rt.anchorMin;

                    guiAttention.SetHidable(false);
                    guiAttention.onClick.AddListener(OnAttentionClicked);
                }
                // Always shows the top of the stack, i.e. the most recently pushed attention.
                guiAttention.SetAttention(stack.Peek());
            }
            else
            {
                // Removes this object's children, including the GUI instance, and drops the
                // reference so the next push builds a fresh one.
                transform.Clear();
                guiAttention = null;
            }
        }

        private void OnAttentionClicked()
        {
            // Pops the shown attention and broadcasts it, with this component as source, so
            // listeners receive the item taken off the stack.
            ResolvedAttention att = PopAttention();
            EventManager.TriggerEvent(EventManager.Event.OnAttentionUndoHide, this, att);
        }
        #endregion

        #region event listeners
        private void OnAttentionHide(MonoBehaviour source, object payload)
        {
            // The as-cast yields null for a payload of any other type, and that null is pushed as
            // is.
            ResolvedAttention att = payload as ResolvedAttention;
            PushAttention(att);
        }
        #endregion
    }
}
