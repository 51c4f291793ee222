using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SytaRen.TransferModel.Basic;
using SytaRen.Utilities.Extensions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SytaRen.Extensions
{
    /// <summary>
    /// Extension helpers for Unity colours, transforms, components, event triggers, Resources
    /// loading, background threads and RectTransform geometry.
    /// </summary>
    public static class UnityExtensions
    {
        #region Color
        
         /// <summary>
         /// Create a lighter variant of this color.
         /// 
         /// Intensity is on the same scale as 0-255 in byte values,
         /// where 255 will make the color white.
         /// </summary>
         /// <param name="color">The color to extend</param>
         /// <param name="bytePoints">The amount on a scale of 0-255 by which to make the color lighter</param>
         /// <returns>The color, but lighter</returns>
         public static Color Brighter(this Color color, int bytePoints)
         {
             // Converts a byte step to the 0-1 scale, so 51 becomes 0.2 and 255 becomes 1.
             return color.Brighter(bytePoints / 255f);
         }
        
         /// <summary>
         /// Create a lighter variant of this color.
         /// 
         /// Intensity is a flat amount of brightness from 0-1,
         /// where 1 will make the color white.
         /// </summary>
         /// <param name="color">The color to extend</param>
         /// <param name="adjustment">The PERCENTAGE ON A SCALE OF 0-1 by which to make the color lighter</param>
         /// <returns>The color, but lighter</returns>
         public static Color Brighter(this Color color, float adjustment)
         {
             // The three-argument Color constructor always gives full alpha, so any transparency
             // in the input is lost. Each channel is clamped, so (0.9, 0.5, 0.2) brightened by 0.2
             // gives (1, 0.7, 0.4).
             return new Color(Mathf.Clamp01(color.r + adjustment), Mathf.Clamp01(color.g + adjustment), Mathf.Clamp01(color.b + adjustment));
         }
        
         /// <summary>
         /// Create a darker variant of this color.
         /// 
         /// Intensity is on the same scale as 0-255 in byte values,
         /// where 255 will make the color black.
         /// </summary>
         /// <param name="color">The color to darken</param>
         /// <param name="bytePoints">The amount on a scale of 0-255 by which to make the color darker</param>
         /// <returns>The color, but darker</returns>
         public static Color Darker(this Color color, int bytePoints)
         {
             // Converts a byte step to the 0-1 scale before darkening, so 255 becomes 1 and turns
             // any colour black.
             return color.Darker(bytePoints / 255f);
         }
        
         /// <summary>
         /// Create a darker variant of this color.
         /// 
         /// Intensity is a flat percentage of brightness from 0-1.
         /// </summary>
         /// <param name="color">The color to darken</param>
         /// <param name="adjustment">The PERCENTAGE ON A SCALE OF 0-1 by which to make the color darker</param>
         /// <returns>The color, but darker</returns>
         public static Color Darker(this Color color, float adjustment)
         {
             // As with Brighter, alpha resets to 1 and channels clamp at 0, so (0.3, 0.1, 0.5)
             // darkened by 0.2 gives (0.1, 0, 0.3).
             return new Color(Mathf.Clamp01(color.r - adjustment), Mathf.Clamp01(color.g - adjustment), Mathf.Clamp01(color.b - adjustment));
         }
        
         /// <summary>
         /// Converts the Color32 object into a classic hex string, i.e. #rrggbb.
         /// </summary>
         /// <param name="color">The Color to build the hex for</param>
         /// <returns>The hex ("html") string of the color</returns>
         public static string ToHex(this Color32 color)
         {
             return ColorToHex(color);
         }
        
         /// <summary>
         /// Converts the Color object into a classic hex string, i.e. #rrggbb.
         /// </summary>
         /// <param name="color">The Color to build the hex for</param>
         /// <returns>The hex ("html") string of the color</returns>
         public static string ToHex(this Color color)
         {
             // The Color is implicitly converted to Color32, rounding each channel to a byte.
             // Alpha is never written to the string.
             return ColorToHex(color);
         }     
        
         /// <summary>
         /// Sets the alpha through a surrogate method to get around read-only Color shenanigans.
         /// </summary>
         /// <param name="color">The base color</param>
         /// <param name="alpha">The alpha to apply</param>
         public static Color WithAlpha(this Color color, float alpha)
         {
             // Color is a struct, so a new value is built here instead of changing the caller's
             // copy.
             return new Color(color.r, color.g, color.b, alpha);
         }

        #endregion

        #region MonoBehaviour

        public static string GetBreadcrumb(this MonoBehaviour mono)
        {
            // Orders the names from the root down to this object, for example "Canvas ▶ Panel ▶
            // Button".
            return mono.transform.GetAncestors(true).Reverse().BuildString(g => g.name, " ▶ ");
        }

        /// <summary>
        /// Returns the V component of each MonoBehaviour's game object, skipping those that have none.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="V"></typeparam>
        /// <param name="monos"></param>
        /// <returns></returns>
        public static IEnumerable<V> GetComponents<T, V>(this IEnumerable<T> monos) where T : MonoBehaviour where V: MonoBehaviour
        {
            // The lookup runs lazily on each enumeration. Objects without a V component are
            // dropped, so the result can be shorter than the input.
            return monos.Select(m => m.GetComponent<V>()).Where(t => t != null);
        }

        #endregion

        #region Transform

        public static IEnumerable<Transform> GetSiblings(this Transform tf)
        {
            // Needs a parent. For a root transform, tf.parent is null and GetChildren would throw.
            return tf.parent.GetChildren().Where(t => t != tf);
        }

        public static IEnumerable<Transform> GetAncestors(this Transform tf, bool includeSelf = false)
        {
            // By default the walk starts at the parent, so the object itself is left out unless
            // includeSelf is set.
            Transform curTf = includeSelf ? tf : tf.parent;
           
            while (curTf != null)
            {
                yield return curTf;
                curTf = curTf.parent;
            }
        }

        public static bool IsDescendantOf(this Transform tf, Transform other)
        {
            // Only strict ancestors are checked, so a transform is not a descendant of itself.
            return tf.GetAncestors().Any(t => t == other);
        }
        
        public static IEnumerable<Transform> GetDescendants(this Transform tf)
        {
            return tf.GetDescendants(t => true);
        }
        
        /// <summary>
        /// Depth-first, pre-order and lazy. A child that fails the predicate is skipped, but its
        /// own subtree is still searched.
        /// </summary>
        public static IEnumerable<Transform> GetDescendants(this Transform tf, Predicate<Transform> predicate)
        {   
            foreach (Transform child in tf.GetChildren())
            {
                if (predicate.Invoke(child))
                {
                    yield return child;
                }
                
                foreach (Transform grandchild in child.GetDescendants(predicate))
                {
                    yield return grandchild;
                }
            }
        }

        public static Transform GetDescendant(this Transform tf, string name)
        {
            // Returns the first match in depth-first order. When names repeat, a shallower match
            // can lose to one nested under an earlier sibling.
            return tf.GetDescendants(t => t.name.Equals(name)).FirstOrDefault();
        }

        public static T GetDescendant<T>(this Transform tf, string name) where T: Component
        {
            // Takes the first object with that name that also has a T. Same-named objects without
            // a T are skipped, not returned as null.
            return tf.GetDescendants(t => t.name.Equals(name)).Select(t => t.GetComponent<T>()).Where(t => t != null).FirstOrDefault();
        }

        #endregion

        #region GameObject
        
        public static IEnumerable<Transform> GetChildren(this Transform tf)
        {
            // This enumerates the live child list lazily, so adding or removing children while
            // iterating can break the loop. ClearWhere takes a snapshot first for this reason.
            foreach (Transform child in tf)
            {
                if (child.gameObject != null)
                {
                    yield return child;
                }
            }
        }

        public static IEnumerable<T> GetChildren<T>(this Transform transform)
        {
            // Children without a T component are filtered out.
            return transform.GetChildren().Select(tf => tf.GetComponent<T>()).Where(t => t != null);
        }

        public static IEnumerable<Transform> GetChildren(this MonoBehaviour mono)
        {
            return mono.transform.GetChildren();
        }

        public static IEnumerable<T> GetChildren<T>(this MonoBehaviour mono)
        {
            return mono.GetChildren().Select(tf => tf.GetComponent<T>()).Where(t => t != null);
        }

        public static T GetSubclassComponent<T>(this MonoBehaviour mono)
        {
            return mono.gameObject.GetSubclassComponent<T>();
        }

        public static T GetSubclassComponent<T>(this GameObject go)
        {
            // Only Behaviour components are searched, so T can be an interface or a base class.
            // Components that are not Behaviours, such as Transform or Renderer, are never found.
            return go.GetComponents<Behaviour>().OfType<T>().Where(m => m != null).FirstOrDefault();
        }

        public static T GetSubclassComponentInDescendants<T>(this MonoBehaviour mono)
        {
            return mono.gameObject.GetSubclassComponentInDescendants<T>();
        }

        public static T GetSubclassComponentInDescendants<T>(this GameObject go)
        {
            return go.GetSubclassComponentsInDescendants<T>().FirstOrDefault();
        }

        public static IEnumerable<T> GetSubclassComponentsInDescendants<T>(this MonoBehaviour mono)
        {
            return mono.gameObject.GetSubclassComponentsInDescendants<T>();
        }

        public static IEnumerable<T> GetSubclassComponentsInDescendants<T>(this GameObject go)
        {
            // Covers descendants only; components on go itself are not included. Results come in
            // depth-first order.
            return go.transform.GetDescendants().Select(t => t.gameObject.GetSubclassComponent<T>()).Where(c => c != null);
        }

        public static T GetSubclassComponentInAncestors<T>(this MonoBehaviour mono)
        {
            return mono.gameObject.GetSubclassComponentInAncestors<T>();
        }

        public static T GetSubclassComponentInAncestors<T>(this GameObject go)
        {
            return go.GetSubclassComponentsInAncestors<T>().FirstOrDefault();
        }

        public static IEnumerable<T> GetSubclassComponentsInAncestors<T>(this MonoBehaviour mono)
        {
            return mono.gameObject.GetSubclassComponentsInAncestors<T>();
        }

        public static IEnumerable<T> GetSubclassComponentsInAncestors<T>(this GameObject go)
        {
            // Starts at the parent and moves toward the root, so the nearest ancestor comes first
            // and go itself is skipped.
            return go.transform.GetAncestors()
                .Select(t => t.gameObject.GetSubclassComponent<T>()).Where(c => c != null);
        }
        
        /// <summary>
        /// Get the component of the MonoBehaviour GameObject if it exists, otherwise create and return a new one.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="mono"></param>
        /// <returns></returns>
        public static T SecureComponent<T>(this MonoBehaviour mono) where T : Component
        {
            return mono.gameObject.SecureComponent<T>();
        }

        /// <summary>
        /// Get the component of the GameObject if it exists, otherwise create and return a new one.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="go"></param>
        /// <returns></returns>
        public static T SecureComponent<T>(this GameObject go) where T : Component
        {
            // Uses Unity's overloaded == so that a destroyed component also counts as missing.
            var comp = go.GetComponent<T>();
            if (comp == null) comp = go.AddComponent<T>();

            return comp;
        }

        public static void DestroyComponent<T>(this MonoBehaviour mono) where T: Component
        {
            mono.gameObject.DestroyComponent<T>();
        }

        public static void DestroyComponent<T>(this GameObject go, bool immediate = false) where T : Component
        {
            var comp = go.GetComponent<T>();
            if (comp != null)
            {
                // DestroyImmediate takes effect at once, which edit-mode code needs. Destroy waits
                // until the end of the frame, so the component still exists until then.
                if (immediate) UnityEngine.Object.DestroyImmediate(comp);
                else UnityEngine.Object.Destroy(comp);
            }
        }

        public static void Clear(this Transform mb, bool immediate = false)
        {
            mb.ClearWhere(g => true, immediate);
        }

        /// <summary>
        /// The children are copied into a list first, because destroying while enumerating the
        /// transform would change the collection being iterated.
        /// </summary>
        public static void ClearWhere(this Transform mb, Predicate<GameObject> predicate, bool immediate = false)
        {
            List<GameObject> toDelete = new List<GameObject>();
            foreach(Transform child in mb)
            {
                toDelete.Add(child.gameObject);
            }

            foreach (GameObject child in toDelete)
            {
                if (predicate(child))
                {
                    // With immediate false, the children stay attached until the end of the frame,
                    // so childCount does not drop straight away.
                    if (immediate) UnityEngine.Object.DestroyImmediate(child);
                    else UnityEngine.Object.Destroy(child);
                }
            }
        }
        
        /// <summary>
        /// Returns true if the current Unity UI canvas selected game object is this.
        /// </summary>
        /// <param name="go"></param>
        /// <returns></returns>
        public static bool IsSelected(this GameObject go)
        {
            // Throws if no EventSystem is active in the scene.
            return EventSystem.current.currentSelectedGameObject == go;
        }

        public static bool IsSelected(this MonoBehaviour mono)
        {
            return mono.gameObject.IsSelected();
        }

        public static void UnSelect(this GameObject go)
        {
            if (go.IsSelected())
            {
                // Clears the selection only when this object holds it, so another object's
                // selection is left alone.
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        public static void UnSelect(this MonoBehaviour mono)
        {
            mono.gameObject.UnSelect();
        }

        /// <summary>
        /// Creates an event trigger, if one does not already exist, for this type of trigger with the specified listener added to the UnityEvent.
        /// </summary>
        /// <param name="go"></param>
        /// <param name="triggerType"></param>
        /// <param name="onTrigger"></param>
        /// <returns></returns>
        public static EventTrigger.Entry CreateEventTrigger(this GameObject go, EventTriggerType triggerType, Action<BaseEventData> onTrigger)
        {
            // Reuses any existing EventTrigger, but always appends a new entry. Calling this twice
            // for the same trigger type registers two listeners.
            var trigger = go.SecureComponent<EventTrigger>();

            EventTrigger.Entry entry = new EventTrigger.Entry();
            entry.eventID = triggerType;
            // Passing the method group binds to onTrigger, which must not be null when the event
            // fires.
            entry.callback.AddListener(onTrigger.Invoke);
            trigger.triggers.Add(entry);

            return entry;
        }

        /// <summary>
        /// Creates an event trigger, if one does not already exist, for this type of trigger with the specified listener added to the UnityEvent.
        /// </summary>
        /// <param name="mono"></param>
        /// <param name="triggerType"></param>
        /// <param name="onTrigger"></param>
        /// <returns></returns>
        public static EventTrigger.Entry CreateEventTrigger(this MonoBehaviour mono, EventTriggerType triggerType, Action<BaseEventData> onTrigger)
        {
            return mono.gameObject.CreateEventTrigger(triggerType, onTrigger);
        }

        /// <summary>
        /// Creates a set of pointer enter / exit event triggers.
        /// </summary>
        /// <param name="go"></param>
        /// <param name="onHover">Passes true when mouse enter and false when mouse exit</param>
        public static void CreateOnHoverTrigger(this GameObject go, Action<bool> onHover)
        {
            // Each call adds a fresh enter/exit pair, so repeated calls make the handler fire more
            // than once.
            go.CreateEventTrigger(EventTriggerType.PointerEnter, e => onHover.Invoke(true));
            go.CreateEventTrigger(EventTriggerType.PointerExit, e => onHover.Invoke(false));
        }

        /// <summary>
        /// Creates a set of pointer enter / exit event triggers.
        /// </summary>
        /// <param name="mono"></param>
        /// <param name="onHover">Passes true when mouse enter and false when mouse exit</param>
        public static void CreateOnHoverTrigger(this MonoBehaviour mono, Action<bool> onHover)
        {
            mono.gameObject.CreateOnHoverTrigger(onHover);
        }

        public static bool IsMouseOver(this GameObject go)
        {
            // Compares screen-space mouse coordinates with the world-space rect from
            // GetGUIPosition. The two only line up when canvas world units match pixels, for
            // example on a Screen Space Overlay canvas.
            return go.GetGUIPosition().Contains(Input.mousePosition);
        }

        public static void AddVisibleListener(this UnityEvent unityEvent, UnityAction action)
        {
            if (action == null)
            {
                // Fails early so that a null action is caught at registration instead of when the
                // event is invoked.
                throw new NullReferenceException("Cannot add null listener to event");
            }
            unityEvent.AddListener(action);
        }

        public static void AddVisibleListener<T>(this UnityEvent<T> unityEvent, UnityAction<T> action)
        {
            if (action == null)
            {
                throw new NullReferenceException("Cannot add null listener to event");
            }
            unityEvent.AddListener(action);
        }

        #endregion

        #region Resource Loading

        /// <summary>
        /// Uses a path to Resources folder in which the game object is found or instantiated, with provisions to avoid doing this prior to the Awake lifecyle.
        /// 
        /// Returns the instaniated game object.
        /// </summary>
        /// <param name="go"></param>
        /// <param name="resourcesPath">Path to the game object prefab within the Unity Resources folder</param>
        /// <returns>The instantiated game object</returns>
        public static GameObject InstantiatePrefab(this GameObject go, string resourcesPath)
        {
            // Resources paths are relative to a Resources folder and have no file extension. The
            // go argument is not used.
            var prefab = Resources.Load(resourcesPath);
            if (prefab == null)
            {
                Debug.LogWarningFormat("Unable to find Resource prefab with path \"{0}\"", resourcesPath);
            }
            // If the prefab was not found, Instantiate(null) throws after the warning. The as-cast
            // yields null if the asset is not a GameObject.
            return UnityEngine.Object.Instantiate(prefab) as GameObject;
        }
        
        /// <summary>
        /// Uses a path to Resources folder in which the game object is found or instantiated, with provisions to avoid doing this prior to the Awake lifecyle.
        /// 
        /// Returns the instaniated game object.
        /// </summary>
        /// <param name="mono"></param>
        /// <param name="resourcesPath">Path to the game object prefab within the Unity Resources folder</param>
        /// <returns>The instantiated game object</returns>
        public static GameObject InstantiatePrefab(this MonoBehaviour mono, string resourcesPath)
        {
            return mono.gameObject.InstantiatePrefab(resourcesPath);
        }

        /// <summary>
        /// Uses a path to Resources folder in which the prefab is foudn or instantiated, with provisions to avoid doing this prior to the Awake lifecyle.
        /// 
        /// Returns the instaniated prefab.
        /// </summary>
        /// <param name="go"></param>
        /// <param name="resourcesPath">Path to the game object prefab within the Unity Resources folder</param>
        /// <returns>The instantiated game object</returns>
        public static T InstantiatePrefab<T>(this GameObject go, string resourcesPath) where T : UnityEngine.Object
        {
            // Loads only assets of type T. An asset at that path with a different type counts as
            // missing.
            var prefab = Resources.Load<T>(resourcesPath);

            if (prefab == null)
            {
                Debug.LogWarningFormat("Unable to find Resource prefab with path \"{0}\"", resourcesPath);
            }
            
            return UnityEngine.Object.Instantiate(prefab);
        }
        
        /// <summary>
        /// Uses a path to Resources folder in which the prefab is foudn or instantiated, with provisions to avoid doing this prior to the Awake lifecyle.
        /// 
        /// Returns the instaniated prefab.
        /// </summary>
        /// <param name="mono"></param>
        /// <param name="resourcesPath">Path to the game object prefab within the Unity Resources folder</param>
        /// <returns>The instantiated game object</returns>
        public static T InstantiatePrefab<T>(this MonoBehaviour mono, string resourcesPath) where T : UnityEngine.Object
        {
            return mono.gameObject.InstantiatePrefab<T>(resourcesPath);
        }

        #endregion

        #region Async

        public static void StartCoroutine(this MonoBehaviour mono, Action a)
        {
            // The action runs synchronously inside StartCoroutine, before this method returns. The
            // yield after it only ends the coroutine on the next frame.
            mono.StartCoroutine(RunAction(a));
        }

        private static IEnumerator RunAction(Action a)
        {
            a.Invoke();

            yield return 0;
        }

        public static void StartCoroutines<T>(this MonoBehaviour mono, IEnumerable<T> data, Action<IEnumerable<T>> action, int batchSize)
        {
            int size = batchSize;
            // Take and Skip are lazy, so data is enumerated again by Count and by each later
            // batch. A source that is not re-enumerable, or that changes, gives inconsistent
            // batches.
            var now = data.Take(size);
            StartCoroutine(mono, () => action(now));
            // Once a batch is shorter than the full remainder, the rest is scheduled one
            // end-of-frame later. For example, 250 items with batchSize 100 run as 100, 100 and 50
            // over three frames.
            if (data.Count() > now.Count())
            {
                var rem = data.Skip(size);
                StartNextFrame(mono, () => StartCoroutines(mono, rem, action, size));
            }
        }

        /// <summary>
        /// Start a coroutine that will run immediately after the proceeding frame,
        /// which will still have dynamic data on it for the next frame (i.e. calling start within awake).
        /// </summary>
        /// <param name="mono"></param>
        /// <param name="action"></param>
        public static void StartNextFrame(this MonoBehaviour mono, Action action)
        {
            mono.StartCoroutine(NextFrame(action));
        }

        private static IEnumerator NextFrame(Action func)
        {
            // Runs after the current frame has rendered. Called during Awake or Start, it fires
            // once that first frame has finished.
            yield return new WaitForEndOfFrame();

            func();
        }

        /// <summary>
        /// Runs a specified action in a background thread.
        /// 
        /// Main thread access is only allowed prior to thread execution.
        /// 
        /// The provided and returned thread from this function can also be checked for completion status if necessary.
        /// 
        /// </summary>
        /// <param name="mono"></param>
        /// <param name="runInThread">The action to invoke in the background thread.  No access to the Unity main thread.</param>
        /// <param name="exceptionHandler">An optional handler for any exceptions which may occur while running the background thread process.  May alter the base exception and re-throw it for standard Unity exception logging.</param>
        /// <returns>A reference to the created background thread object for completion wait operations if desired</returns>
        public static Thread RunInThread(this MonoBehaviour mono, Action runInThread, Action<Exception> exceptionHandler = null)
        {
            return RunInThread(mono, runInThread, null, exceptionHandler);
        }

        /// <summary>
        /// Runs a specified action in a background thread.
        /// 
        /// Main thread access is only allowed prior to thread execution, and when the callback action "mainAfter" is invoked.
        /// 
        /// The provided and returned thread from this function can also be checked for completion status if necessary.
        /// 
        /// </summary>
        /// <param name="mono"></param>
        /// <param name="runInThread">The action to invoke in the background thread.  No access to the Unity main thread.</param>
        /// <param name="mainAfter">Internally constructed action after thread has completed.  Unity access is granted.</param>
        /// <param name="exceptionHandler">An optional handler for any exceptions which may occur while running the background thread process.  May alter the base exception and re-throw it for standard Unity exception logging.</param>
        /// <returns>A reference to the created background thread object for completion wait operations if desired</returns>
        public static Thread RunInThread(this MonoBehaviour mono, Action runInThread, Action mainAfter, Action<Exception> exceptionHandler = null)
        {
            // Adapts a void action to the generic version. The null result is discarded, and
            // mainAfter runs only if it was supplied.
            return mono.RunInThread<object>(() =>
            {
                runInThread();
                return null;
            }, o =>
            {
                if (mainAfter != null)
                {
                    mainAfter();
                }
            }, exceptionHandler);
        }

        /// <summary>
        /// Runs function in a background thread.
        /// 
        /// Main thread access is only allowed prior to thread execution, and when the callback action "mainCallback" is invoked.
        /// 
        /// The provided and returned thread from this function can also be checked for completion status if necessary.
        /// 
        /// </summary>
        /// <param name="mono"></param>
        /// <param name="runInThread">The function to invoke in the background thread.  No access to the Unity main thread; must return TResult object to carry out of thread.</param>
        /// <param name="mainCallback">Internally constructed callback executing on main thread after background method has completed.  The TResult returned from th thread operartion is provided as an argument to this action.</param>
        /// <param name="exceptionHandler">An optional handler for any exceptions which may occur while running the background thread process.  May alter the base exception and re-throw it for standard Unity exception logging.</param>
        /// <returns>A reference to the created background thread object for completion wait operations if desired</returns>
        public static Thread RunInThread<TResult>(this MonoBehaviour mono, Func<TResult> runInThread, Action<TResult> mainCallback, Action<Exception> exceptionHandler = null)
        {
            return mono.RunInThread<object, TResult>((o) => runInThread(), null, mainCallback, exceptionHandler);
        }

        /// <summary>
        /// Runs function in a background thread.
        /// 
        /// Main thread access is only allowed prior to thread execution, and when the callback action "mainCallback" is invoked.
        /// Argument provided to runInThread is passed to thread as separate memory, and may not be accessed until main callback is invoked.
        /// 
        /// The provided and returned thread from this function can also be checked for completion status if necessary.
        /// 
        /// </summary>
        /// <param name="mono"></param>
        /// <param name="runInThread">The function to invoke in the background thread.  No access to the Unity main thread; must return TResult object to carry out of thread.</param>
        /// <param name="argument">The argument object given to runInThread.  No access to Unity main thread</param>
        /// <param name="mainCallback">Internally constructed callback executing on main thread after background method has completed.  The TResult returned from th thread operartion is provided as an argument to this action.</param>
        /// <param name="exceptionHandler">An optional handler for any exceptions which may occur while running the background thread process.  May alter the base exception and re-throw it for standard Unity exception logging.</param>
        /// <returns>A reference to the created background thread object for completion wait operations if desired</returns>
        public static Thread RunInThread<TArgument, TResult>(this MonoBehaviour mono, Func<TArgument, TResult> runInThread, TArgument argument, Action<TResult> mainCallback, Action<Exception> exceptionHandler = null)
        {
            // First is the completion flag polled by the coroutine, and Second carries the result.
            // Both are written by the worker thread and read on the main thread.
            JsonTuple<bool, TResult> carry = new JsonTuple<bool, TResult>
            {
                First = false
            };
            // The polling coroutine is started before the thread so that it exists when completion
            // is signalled. It depends on mono staying active; if mono is disabled or destroyed,
            // the callback never runs.
            mono.StartCoroutine(WaitForAsyncThread(carry, mainCallback));

            Thread t = new Thread(a => InvokeInThread(carry, runInThread, a, exceptionHandler));
            // The argument is handed over through Thread.Start(object) and cast back inside the
            // thread.
            t.Start(argument);
            return t;
        }

        private static void InvokeInThread<TArgument, TResult>(JsonTuple<bool, TResult> carry, Func<TArgument, TResult> toRun, object arg, Action<Exception> exceptionHandler)
        {
            try
            {
                TResult progress = toRun((TArgument)arg);
                // The result is stored before the flag is set, so a reader that sees First true
                // expects Second to be filled.
                carry.Second = progress;
                carry.First = true;
            }
            catch (Exception e)
            {
                // Logged from the worker thread. The flag is never set on failure, so the waiting
                // coroutine keeps polling and mainCallback is never called.
                Debug.LogException(e);

                if (exceptionHandler != null) exceptionHandler(e);

                // The exception is not rethrown, because an unhandled exception on a background
                // thread can terminate the process under .NET rules.
                return;
            }
        }

        private static IEnumerator WaitForAsyncThread<TResult>(JsonTuple<bool, TResult> carry, Action<TResult> onResult)
        {
            //Loop until the background thread completes
            while (!carry.First)
            {
                // Polls once per frame, so the callback runs on the main thread at least one frame
                // after the work finishes.
                yield return 0;
            }

            if (onResult != null)
            {
                //TResult could be null value, when invoked will still return TResult type.
                onResult(carry.Second);
            }
        }

        #endregion

        #region Image

        /// <summary>
        /// hexColor must be an HTML color string, e.g. a pound sign followed by six hex digits and an optional 2 for alpha.
        /// </summary>
        /// <param name="img"></param>
        /// <param name="hexColor"></param>
        public static void SetColorHex(this UnityEngine.UI.Image img, string hexColor)
        {
            Color c;
            // TryParseHtmlString also accepts colour names and short #rgb forms. On failure the
            // image keeps its current colour and only a log line is written.
            var success = ColorUtility.TryParseHtmlString(hexColor, out c);

            if (success)
            {
                img.color = c;
            }
            else
            {
                Debug.LogFormat("Unable to parse string as Color (\"{0}\")", hexColor);
            }
        }

        /// <summary>
        /// Only alters the visiblity of the color by toggling to and from 0-alpha (i.e. no visible effect) and 1 full alpha (visible).
        /// </summary>
        /// <param name="img"></param>
        /// <param name="visible"></param>
        public static void SetAlpha(this UnityEngine.UI.Image img, bool visible)
        {
            img.SetAlpha(visible ? 1f : 0f);
        }

        public static void SetAlpha(this UnityEngine.UI.Image img, float alpha)
        {
            // Only alpha changes. The RGB tint of the image is kept.
            img.color = img.color.WithAlpha(alpha);
        }

        /// <summary>
        /// Set the image's sprite, clearing image color to transparent or white depending on sprite availability unless otherwise specified.
        /// 
        /// If no color has been applied and a transparent image is given as an argument, nothing may appear.
        /// If clearColor is false, any set color will be multiplied with the sprite.
        /// 
        /// If img is null, nothing is done.
        /// </summary>
        /// <param name="img"></param>
        /// <param name="sprite"></param>
        public static void SetSprite(this UnityEngine.UI.Image img, Sprite sprite, bool clearColor = true)
        {
            if (img == null) return;

            img.sprite = sprite;
            if (clearColor)
            {
                if (sprite != null)
                {
                    img.color = Color.white;
                }
                else
                {
                    // Clears to fully transparent white, so a missing sprite draws nothing instead
                    // of a white box.
                    img.color = new Color(1, 1, 1, 0);
                }
            }
        }

        /// <summary>
        /// Load a sprite from a Resources file at the provided location
        /// </summary>
        /// <param name="img"></param>
        /// <param name="resourcesPath"></param>
        /// <returns></returns>
        public static bool SetSprite(this UnityEngine.UI.Image img, string resourcesPath)
        {
            if (img == null) return false;

            var sprite = Resources.Load<Sprite>(resourcesPath);
            // A path ending in "/" is allowed to load nothing. In that case the sprite is cleared
            // and the method returns true.
            if (sprite == null && !resourcesPath.EndsWith("/"))
            {
                Debug.LogWarningFormat("Unable to load Resource from \"{0}\"", resourcesPath);
                return false;
            }

            img.sprite = sprite;
            return true;
        }
        
        #endregion

        #region Toggle

        public static void ForceToggle(this UnityEngine.UI.Toggle toggle, bool isOn)
        {
            //If we already have the value, assigning it won't notify the listener,
            //so invoke it directly.
            //The value will be assigned after.
            if (toggle.isOn == isOn)
            {
                // Assigning an unchanged isOn does not raise onValueChanged, so the event is
                // raised by hand. The following assignment then has no further effect.
                toggle.onValueChanged.Invoke(isOn);
            }

            // When the value differs, this assignment raises onValueChanged through Toggle itself,
            // so listeners fire exactly once either way.
            toggle.isOn = isOn;
        }

        #endregion

        #region Vector2

        /// <summary>
        /// Drops the Z value of this vector3 and returns it as a Vector 2.
        /// </summary>
        /// <param name="v3"></param>
        /// <returns></returns>
        public static Vector2 ToVector2(this Vector3 v3)
        {
            return new Vector2(v3.x, v3.y);
        }

        public static Vector2? Average(this IEnumerable<Vector2> coll)
        {
            // Count() may enumerate the source several times, and a lazy source is evaluated again
            // on each call.
            if (coll.Count() == 0)
            {
                return null;
            }
            else if (coll.Count() == 1)
            {
                // Single() is used only after confirming one item, so it cannot throw here.
                return coll.Single();
            }
            else
            {
                var first = coll.First();
                IEnumerable<Vector2> other = coll.Skip(1);
                return first.Average(other.ToArray());
            }
        }

        public static Vector2 Average(this Vector2 v1, params Vector2[] other)
        {
            return new Vector2(AverageFloat(v1.x, other.Select(v => v.x)), AverageFloat(v1.y, other.Select(v => v.y)));
        }

        public static Vector3 Average(this Vector3 v1, params Vector3[] other)
        {
            return new Vector3(AverageFloat(v1.x, other.Select(v => v.x)), AverageFloat(v1.y, other.Select(v => v.y)), AverageFloat(v1.z, other.Select(v => v.z)));
        }

        private static float AverageFloat(float f1, IEnumerable<float> values)
        {
            // Divides by the total count including f1, so 2 and [4, 6] average to 12 / 3 = 4.
            return (f1 + values.Sum()) / (1 + values.Count());
        }

        /// <summary>
        /// Gets the size of the largest available rectangle that would fit within the current box, preserving aspect ratio.
        /// </summary>
        /// <param name="bounding"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static Rect GetInnerBox(this Rect bounding, Vector2 size)
        {
            // A zero height, or a zero size.y, gives Infinity or NaN in the ratio, and the result
            // is then undefined.
            var rectRatio = bounding.width / bounding.height;
            var sizeratio = size.x / size.y;

            //size is thinner than rect, inner box's top and bottom will align
            if (sizeratio < rectRatio)
            {
                var newHeight = bounding.height;
                var newWidth = sizeratio * newHeight;
                return new Rect(bounding.xMin + (bounding.width - newWidth) / 2f, bounding.yMin, newWidth, newHeight);

            }
            else //size is taller than rect, inner box's left and right will align
            {
                var newWidth = bounding.width;
                // For example, bounding 100x200 (ratio 0.5) with size 200x100 (ratio 2) gives a
                // 100x50 box centred vertically at yMin + 75.
                var newHeight = (1f / sizeratio) * newWidth;
                return new Rect(bounding.xMin, bounding.yMin + (bounding.height - newHeight) / 2f, newWidth, newHeight);
            }
        }

        #endregion

        #region Rect

        /// <summary>
        /// Gets this RectTransform's rectangle as it is on screen, as a rect relative to the origin of the screen.
        /// 
        /// Does not change if the camera changes.
        /// 
        /// If the MonoBehaviour provided is an image and preserveAspect is true, provides the
        /// on-screen rect of the actual image sprite, not the underlying Rect Transform.
        /// </summary>
        /// <param name="mono"></param>
        /// <returns></returns>
        public static Rect GetGUIPosition(this MonoBehaviour mono)
        {
            // The cast checks for a UI Image, which has its own path because the drawn sprite can
            // be smaller than the RectTransform when preserveAspect is set.
            var img = mono as Image;
            if (img != null) return img.GetGUIPositionImage(); //Special case for dealing with drawn sprite rather than img box in the case of preserveAspect
            return mono.GetGUIPositionMono();
        }

        /// <summary>
        /// Gets this Rect Transform's width and height normalized using lossy scale as on-screen.  Calls Size(RectTransform) under the hood.
        /// </summary>
        /// <returns></returns>
        public static Vector2 Size(this GameObject go)
        {
            // Throws if the object has no RectTransform.
            return go.GetComponent<RectTransform>().Size();
        }

        /// <summary>
        /// Gets this Rect Transform's width and height normalized using lossy scale as on-screen
        /// </summary>
        /// <returns></returns>
        public static Vector2 Size(this RectTransform rt)
        {
            // Multiplies the local rect size by the accumulated world scale. For example, 200x100
            // under a lossyScale of 0.5 gives 100x50.
            return Vector2.Scale(rt.rect.size, rt.lossyScale);
        }

        /// <summary>
        /// Gets this RectTransform's rectangle as it is on screen, as a rect relative to the origin of the screen.
        /// 
        /// Does not change if the camera changes.
        /// </summary>
        /// <param name="rect"></param>
        /// <returns></returns>
        public static Rect GetGUIPosition(this RectTransform rect)
        {
            //Account for difference in > 0 and < 0 values by scaling both by item size.
            //Dyslexlib displays based off of coordinates of mouse position, not delta from zero position.
            Vector2 size = rect.Size();
            // Moves from the pivot's world position back to the lower-left corner. For example,
            // position (100, 50), pivot (0.5, 0.5) and size 40x20 give a minimum of (80, 40).
            // Rotation is ignored.
            Vector3 panelMin = new Vector2(rect.position.x - rect.pivot.x * size.x, rect.position.y - rect.pivot.y * size.y);

            Rect panelRect = new Rect(panelMin, size);

            return panelRect;
        }

        public static Rect GetGUIPosition(this GameObject go)
        {
            return go.GetComponent<RectTransform>().GetGUIPosition();
        }

        public static Rect Include(this Rect first, Rect second)
        {
            // Returns the smallest rect containing both. There is no special case for an empty
            // rect, so a zero rect at the origin still pulls the union out to (0, 0).
            float xMin = Mathf.Min(first.xMin, second.xMin);
            float yMin = Mathf.Min(first.yMin, second.yMin);
            float xMax = Mathf.Max(first.xMax, second.xMax);
            float yMax = Mathf.Max(first.yMax, second.yMax);

            var merge = new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
            return merge;
        }

        public static void SetAnchorPoint(this RectTransform rt, float anchorX, float anchorY)
        {
            rt.SetAnchorPoint(new Vector2(anchorX, anchorY));
        }

        /// <summary>
        /// Funkiness around here.  Will cause this RT object to TELEPORT to the appropriate normalized coordinates.
        /// 
        /// Undefined stuff happens to offsets and preserving size delta -- both of these need to be done in parallel after calling this function. 
        /// </summary>
        /// <param name="normalizedPoint"></param>
        public static void SetAnchorPoint(this RectTransform rt, Vector2 normalizedPoint)
        {
            //Preserve size and don't mess with our offsets
            var oldSize = rt.sizeDelta;
            
            // Equal anchor minimum and maximum make a point anchor, so sizeDelta becomes the
            // absolute size.
            rt.anchorMin = normalizedPoint;
            rt.anchorMax = normalizedPoint;

            //I'm not sure what assumptions this causes but we don't want them.
            rt.offsetMin = Vector2.zero;
            // Zeroing both offsets sets sizeDelta to zero and moves the rect onto the anchor
            // point. That is why the size saved earlier has to be restored afterwards.
            rt.offsetMax = Vector2.zero;

            //Restore the size we found
            rt.sizeDelta = oldSize;
        }

        public static void SetAnchorX(this RectTransform rt, float anchorX)
        {
            // Only the x of each anchor changes. Equal x values make the horizontal anchor a
            // point; the vertical stretch is kept.
            rt.anchorMin = new Vector2(anchorX, rt.anchorMin.y);
            rt.anchorMax = new Vector2(anchorX, rt.anchorMax.y);
        }

        public static void SetAnchorY(this RectTransform rt, float anchorY)
        {
            // Only the y of each anchor changes. Equal y values make the vertical anchor a point;
            // the horizontal stretch is kept.
            rt.anchorMin = new Vector2(rt.anchorMin.x, anchorY);
            rt.anchorMax = new Vector2(rt.anchorMax.x, anchorY);
        }
        #endregion

        #region Layout Group

        public static void ForceLayout(this UnityEngine.UI.LayoutGroup lg)
        {
            // Rebuilds the layout in the same frame, so sizes can be read straight after children
            // change instead of after the next canvas update.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(lg.GetComponent<RectTransform>());
        }

        #endregion
        
        #region Helpers

        private static string ColorToHex(Color32 color)
        {
            // Alpha is left out, so the string always has the six-digit #rrggbb form.
            string hex = "#" + color.r.ToString("X2") + color.g.ToString("X2") + color.b.ToString("X2");

            return hex;
        }

        /// <see cref="GetGUIPosition(GameObject)"/>
        private static Rect GetGUIPositionMono(this MonoBehaviour mono)
        {
            // Throws if no RectTransform is present.
            var rt = mono.GetComponent<RectTransform>();
            return rt.GetGUIPosition();
        }

        /// <see cref="GetGUIPosition(RectTransform)"/>
        ///
        /// Same as GetGUIPosition for images except that the set Sprite is immediately available,
        /// and we can derive the actual drawn rect of the image if the sprite does not comprise the entire image transform,
        /// and that the image is set to preserve aspect.  Otherwise, returns the same value as a mono.
        private static Rect GetGUIPositionImage(this UnityEngine.UI.Image img)
        {
            var boundingBox = img.GetGUIPositionMono();

            // Without preserveAspect, the sprite stretches to fill the box, so the box is the
            // drawn area.
            if (!img.preserveAspect || img.sprite == null) return boundingBox;

            // textureRect gives the sprite's size in texture pixels. Only its aspect ratio matters
            // here, because GetInnerBox scales it to fit the box.
            var spriteRect = img.sprite.textureRect;
            return boundingBox.GetInnerBox(spriteRect.size);
        }

        #endregion
    }
}
