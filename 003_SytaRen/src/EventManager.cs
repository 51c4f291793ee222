/*
 * Routes game events from the Event enum to subscribers held in three tables: plain callbacks,
 * callbacks taking a MonoBehaviour and payload, and coroutine callbacks. Each table maps an event
 * to a dictionary keyed by Target, the delegate's instance and method, so one method on one object
 * is stored once per event. TriggerEvent calls the plain table, then the argument table, then
 * starts the coroutines, each time over a copy filtered to live instances. UnSubscribeTo and
 * UnSubscribeToNextFrame remove one frame later, while UnSubscribeToNow, UnSubscribeToAll and
 * ClearAllSubscribers remove at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SytaRen;
using SytaRen.Extensions;
using UnityEngine;
using UnityEngine.SceneManagement;

public class EventManager:MonoBehaviour
{
    // what game events should be able to be triggered
    public enum Event
    {
        OnScreenChanged,
        OnBack,
        StartLoading,
        OnLoadingEnd,
        OnDataSaved,
        OnShowWizard,
        OnApplicationQuit,
        InvokeTransition,
        OnTrackerNotFound,
        OnTrackerConnectionLost,
        OnTrackerConnectionRestored,
        OnTrackerMeasured,
        OnTrackerInvalid,
        OnGazeData,
        OnAcceptCalibration,
        OnDeclineCalibration,
        OnCalibrated,
        OnCreateUser,
        OnEditTeacher,
        OnLogin,
        OnLoginError,
        OnTeacherLoggedIn,
        OnStudentLoggedIn,
        OnUserLoggedIn,
        OnLogout,
        OnActiveInstitutionChanged,
        OnShowUIHelp,
        OnEditInstitution,
        OnEditGroup,
        OnEditReading,
        OnPrePageChange,
        OnPageChanged,
        OnBeginBook,
        OnTrackingStarted,
        OnSessionEndOfBook,
        TerminateBook,
        OnSessionTerminated,
        OnSessionEnding,
        OnSelectHelp,
        OnHelpSelected,
        OnHelpCharacter,
        OnAudioPlayed,
        OnWordClicked,
        OnWordHover,
        OnWordAddClicked,
        OnSessionSaved,
        OnEndOfResult,
        OnAttentionPatternChange,
        OnAttentionHide,
        OnAttentionUndoHide,
        OnAttentionChanged,
        OnSessionEventClicked,
        OnHeadboxWarning,
        OnHeadboxRestored,
        OnHeadboxDismissed,
        OnReportDataChanged,
        OnCreateReport,
        OnEditReport,
        OnMoveReportComponent,
        OnAddReportComponent,
        OnDeleteReportComponent,
        OnServerConnOpened,
        OnServerConnClosed,
        OnPromptDeleteReading,
        OnUnhandledServerError,
        OnDataCollect
    }

    // delegate for event callbacks
    public delegate void OnEventCallback();
    public delegate IEnumerator OnEventCallbackAsync();
    public delegate void OnEventCallbackWithMonoBehaviour(MonoBehaviour obj, System.Object data);

    // dictionaries for keeping track of subscribers
    Dictionary<Event, Dictionary<Target, OnEventCallback>> subscribers = new Dictionary<Event, Dictionary<Target, OnEventCallback>>();
    Dictionary<Event, Dictionary<Target, OnEventCallbackAsync>> subscribersAsync = new Dictionary<Event, Dictionary<Target, OnEventCallbackAsync>>();
    Dictionary<Event, Dictionary<Target, OnEventCallbackWithMonoBehaviour>> subscribersWithArg = new Dictionary<Event, Dictionary<Target, OnEventCallbackWithMonoBehaviour>>();

    /// <summary>
    /// Key for a subscription: Instance is the delegate's target object, null for static methods,
    /// and Method its MethodInfo. Two separately written lambdas are distinct methods, so they
    /// never match each other even with identical bodies.
    /// </summary>
    public class Target
    {
        public object Instance { get; set; }
        public MethodInfo Method { get; set; }

        public override int GetHashCode()
        {
            int hash1 = Instance?.GetHashCode () ?? 0;
            int hash2 = Method?.GetHashCode () ?? 0;
            
            // Null members hash as 0, so a static method hashes as 0 + 31 * the method's hash.
            return hash1 + 31*hash2;
        }

        public override bool Equals(object obj)
        {
            if (obj is Target t)
            {
                // Instance is compared by reference through object ==, so distinct objects that
                // are equal by value remain separate subscribers.
                return Instance == t.Instance && Method == t.Method; 
            }

            return false;
        }
    }

    public void Awake()
    {
    }

    public void Start()
    {
        // The handler is removed again in OnDestroy.
        SceneManager.sceneLoaded += PrivateOnLevelWasLoaded;
    }

    public void OnDestroy()
    {
        // The scene-load handler is detached first so it cannot run against the tables emptied and
        // nulled below.
        SceneManager.sceneLoaded -= PrivateOnLevelWasLoaded;
        foreach (KeyValuePair<Event, Dictionary<Target, OnEventCallback>> kv in subscribers)
        {
            kv.Value.Clear();
        }
        subscribers.Clear();
        subscribers = null;

        foreach (KeyValuePair<Event, Dictionary<Target, OnEventCallbackWithMonoBehaviour>> kv in subscribersWithArg)
        {
            kv.Value.Clear();
        }
        subscribersWithArg.Clear();
        subscribersWithArg = null;

        foreach (KeyValuePair<Event, Dictionary<Target, OnEventCallbackAsync>> kv in subscribersAsync)
        {
            kv.Value.Clear();
        }
        subscribersAsync.Clear();
        subscribersAsync = null;
    }

    void PrivateOnLevelWasLoaded(Scene scene, LoadSceneMode mode)
    {
        // subscribers.Count counts every event that ever got a table, so empty tables still pass
        // this check; only non-empty ones are examined below.
        if (subscribers.Count <= 0)
        {
            return;
        }

        Debug.LogFormat ("OnLevelWasLoaded these survived a level change("+SceneManager.GetActiveScene().name+"):");
        foreach (KeyValuePair<Event, Dictionary<Target, OnEventCallback>> kv in subscribers)
        {
            if (kv.Value == null || kv.Value.Count <= 0)
            {
                continue;
            }
            string callbacks = "";
            foreach (OnEventCallback callback in kv.Value.Values)
            {
                string str = callback.Target == null ? "null" : callback.Target.GetType().ToString();
                string str2 = str+" method:"+callback.Method.Name+", ";
                // Entries are deduplicated by their text, so several instances of one type
                // subscribing the same method appear once.
                if (!callbacks.Contains (str2))
                {
                    callbacks = callbacks + str2;
                }
            }
        }
    }

    public void SubscribeTo(Event e, OnEventCallback callback)
    {
        if (!subscribers.ContainsKey(e))
        {
            subscribers.Add(e, new Dictionary<Target, OnEventCallback>());
        }

        // A second subscription with the same instance and method is ignored without warning, and
        // the first delegate is kept.
        if (!subscribers [e].ContainsKey (GetTarget (callback)))
        {
            subscribers[e].Add(GetTarget(callback), callback);
        }
        // Static methods have a null Target. They are still stored, but CallSubscribers skips
        // entries whose Instance is null, so they are not called.
        if (callback.Target == null)
        {
            Debug.LogWarningFormat (e.ToString () + " SubscribeTo callback target that was null! look under " + callback.Method.ReflectedType + "." + callback.Method.Name+"\nMaybe the method you are passing is static.");
        }
    }

    public void SubscribeTo<T>(Event e, Action<MonoBehaviour, T> action)
    {
        // Pass a proxy to the original action as an argument subscriber.
        // This is so that we can still have our target object returned to us.
        SubscribeTo(e, (MonoBehaviour m, System.Object o) =>
        {
            // A payload of type T is passed through, null becomes default(T), and any other type
            // is dropped. For T = int, payload 5 calls action(m, 5), null calls action(m, 0) and
            // "x" calls nothing.
            if (o is T t)
            {
                action(m, t);
            }
            else if (o == null)
            {
                action(m, default(T));
            }
        }, GetTarget(action));
    }

    public void SubscribeTo(Event e, OnEventCallbackWithMonoBehaviour callback, Target proxyTarget = null)
    {
        if (!subscribersWithArg.ContainsKey(e))
        {
            subscribersWithArg.Add(e, new Dictionary<Target, OnEventCallbackWithMonoBehaviour>());
        }

        // proxyTarget replaces the key taken from the delegate. The typed overload uses it to
        // store its wrapper under the wrapped action's Target, so UnSubscribeTo<T> can find the
        // wrapper and the liveness check tests the action's object.
        Target target = proxyTarget ?? GetTarget(callback);
        if (!subscribersWithArg[e].ContainsKey (target))
        {
            subscribersWithArg[e].Add (target, callback);
        }
    }

    public void SubscribeToAsync(Event e, OnEventCallbackAsync callback)
    {
        if (!subscribersAsync.ContainsKey(e))
        {
            subscribersAsync.Add(e, new Dictionary<Target, OnEventCallbackAsync>());
        }

        Target target = GetTarget(callback);
        if (!subscribersAsync [e].ContainsKey (target))
        {
            subscribersAsync[e].Add(target, callback);
        }
        else
        {
            // Unlike the plain table, a duplicate subscription here is reported with a warning.
            Debug.LogWarningFormat("Subscribers already contains callback "+callback.Target+"."+callback.GetMethodInfo().Name+"  ");
        }
        if (callback.Target == null)
        {
            Debug.LogWarningFormat (e.ToString () + " SubscribeTo callback target that was null! look under " + callback.Method.ReflectedType + "." + callback.Method.Name+"\nMaybe the method you are passing is static.");
        }
    }

    // Unsubscribe
    public void UnSubscribeToNextFrame(Event e, OnEventCallback callback)
    {
        // Does the same as UnSubscribeTo with a plain callback: removal from both plain and
        // argument tables one frame later.
        StartCoroutine(RemoveSubscriber(e, GetTarget(callback)));
    }

    public void UnSubscribeTo(Event e, OnEventCallbackWithMonoBehaviour callback)
    {
        // Removes only from the argument table, keyed by the callback's own Target, one frame
        // later.
        StartCoroutine(RemoveSubscriber(e, callback));
    }

    public void UnSubscribeTo(Event e, OnEventCallback callback)
    {
        StartCoroutine(RemoveSubscriber(e, GetTarget(callback)));
    }

    public void UnSubscribeTo<T>(Event e, Action<MonoBehaviour, T> callback)
    {
        // Uses the action's Target, the same key SubscribeTo<T> stored its wrapper under.
        StartCoroutine(RemoveSubscriber(e, GetTarget(callback)));
    }

    /// <summary>
    /// Immediately removes every plain and argument subscription whose Instance is obj by
    /// reference; coroutine subscriptions are not scanned. Keys are gathered first and removed
    /// afterwards because a Dictionary cannot be changed while it is being enumerated.
    /// </summary>
    public void UnSubscribeToAll(System.Object obj)
    {
        int amount = 0;
        string str = "";
        foreach (KeyValuePair<Event, Dictionary<Target, OnEventCallback>> kv in subscribers)
        {
            List<Target> targetsToRemove = new List<Target>();
            foreach (KeyValuePair<Target, OnEventCallback> subscriber in kv.Value)
            {
                if (subscriber.Key.Instance == obj)
                {
                    targetsToRemove.Add(subscriber.Key);
                }
            }

            foreach (Target target in targetsToRemove)
            {
                amount++;
                str += " " + kv.Key + " : " +kv.Value[target].Method.ReflectedType + "." + kv.Value[target].Method.Name + "\n";
                kv.Value.Remove(target);
            }
        }

        foreach (KeyValuePair<Event, Dictionary<Target, OnEventCallbackWithMonoBehaviour>> kv in subscribersWithArg)
        {
            List<Target> targetsToRemove = new List<Target>();
            foreach (KeyValuePair<Target, OnEventCallbackWithMonoBehaviour> subscriber in kv.Value)
            {
                if (subscriber.Key.Instance == obj)
                {
                    targetsToRemove.Add(subscriber.Key);
                }
            }

            foreach (Target target in targetsToRemove)
            {
                amount++;
                str += " " + kv.Key + " : " +kv.Value[target].Method.ReflectedType + "." + kv.Value[target].Method.Name + "\n";
                kv.Value.Remove(target);
            }
        }
    }

    IEnumerator RemoveSubscriber(Event e, Target target)
    {
        // last frame in unity.
        yield return 0;
        // Until this runs, the subscriber still receives any event triggered in the meantime.
        UnSubscribeToNow (e, target);
        // Typed subscriptions are kept among the argument subscribers under the action's Target.
        if (subscribersWithArg.ContainsKey(e))
        {
            subscribersWithArg[e].Remove(target);
        }
    }

    IEnumerator RemoveSubscriber(Event e, OnEventCallbackWithMonoBehaviour callback)
    {
        // last frame in unity.
        yield return 0;

        if (subscribersWithArg.ContainsKey(e))
        {
            subscribersWithArg[e].Remove(GetTarget(callback));
        }
    }

    public void UnSubscribeToNow(Event e, OnEventCallback callback)
    {
        UnSubscribeToNow(e, GetTarget(callback));
    }

    /// <summary>
    /// Keys are unique under Target.Equals, so at most one entry matches. The match is collected
    /// first and removed after the loop because the dictionary is being enumerated.
    /// </summary>
    public void UnSubscribeToNow(Event e, Target instance)
    {
        if (subscribers.TryGetValue (e, out Dictionary<Target, OnEventCallback> dict))
        {
            List<Target> targetsToRemove = new List<Target>();
            foreach (KeyValuePair<Target, OnEventCallback> subscriber in dict)
            {
                if (subscriber.Key.Equals(instance))
                {
                    targetsToRemove.Add(subscriber.Key);
                }
            }

            foreach (Target target in targetsToRemove)
            {
                dict.Remove(target);
            }
        }
    }

    // triggering an event
    public void TriggerEventNextFrame(Event e)
    {
        // TriggerEvent runs one frame later. The pending trigger is lost if this component is
        // destroyed or its GameObject deactivated before then.
        StartCoroutine(DelayedTriggerEvent(e));
    }

    public void TriggerEventNextFrame(Event e, MonoBehaviour obj, object data)
    {
        StartCoroutine(DelayedTriggerEvent(e, obj, data));
    }

    IEnumerator DelayedTriggerEvent(Event e, MonoBehaviour obj = null, object data = null)
    {
        // last frame in unity.
        yield return 0;
        TriggerEvent(e, obj, data);
    }

    public void TriggerEvent(Event e, MonoBehaviour obj, object payload)
    {
        // All three tables are called inside the marker's using scope, in order: plain callbacks,
        // then argument callbacks with obj and payload, then coroutines. An exception from any
        // callback propagates and skips the callbacks not yet reached for this trigger.
        using (DRASATORRaygun.ExtendedStackTraceMarker appMarker = DRASATORRaygun.SetStackTraceInfo ("TriggerEvent(Event,MonoBehaviour,object)", "TriggerEvent(Event." + e.ToString() + ","+DRASATORExtensions.CallstackPrint(obj)+",object)"))
        {
            CallSubscribers (e);
            CallSubscribersWithArg (e, obj, payload);
            CallSubscribersAsync (e);
        }
    }

    public void TriggerEvent(Event e)
    {
        using (DRASATORRaygun.ExtendedStackTraceMarker appMarker = DRASATORRaygun.SetStackTraceInfo ("TriggerEvent(Event)", "TriggerEvent(Event." + e.ToString() + ")"))
        {
            // Passes a null sender and payload, so argument subscribers get null data, which typed
            // subscribers turn into default(T).
            TriggerEvent(e, null, null);
        }
    }

    // Call subscribers
    void CallSubscribers(Event e)
    {
        if (!subscribers.ContainsKey(e))
        {
            return;
        }

        // Call a copy of subscribers.
        List<KeyValuePair<Target, OnEventCallback>> list =
            subscribers[e].Where((KeyValuePair<Target, OnEventCallback> kv) =>
            kv.Key.Instance != null && kv.Key.Instance.Equals(null) == false).ToList();

        // The Equals(null) test drops Unity objects that were destroyed but still have entries,
        // since UnityEngine.Object reports a destroyed object as equal to null. Looping over the
        // copy lets callbacks subscribe or unsubscribe without breaking the enumeration.
        foreach (KeyValuePair<Target, OnEventCallback> kv in list)
        {
            if (kv.Value == null)
            {
                Debug.LogError ("callback was null, should not be possible! check all callers under " + e.ToString ());
                continue;
            }
            if (kv.Key.Instance == null)
            {
                Debug.LogWarningFormat(e.ToString () + " had callback target that was null! look under " + kv.Value.Method.ReflectedType + "." + kv.Value.Method.Name);
                continue;
            }
            kv.Value ();
        }
    }

    void CallSubscribersWithArg(Event e, MonoBehaviour obj, object data)
    {
        if (!subscribersWithArg.ContainsKey(e))
        {
            return;
        }

        // Call a copy of subscribers.
        List<OnEventCallbackWithMonoBehaviour> list =
            subscribersWithArg[e].Where((KeyValuePair<Target, OnEventCallbackWithMonoBehaviour> kv) =>
                    kv.Key.Instance != null && kv.Key.Instance.Equals(null) == false).Select(kv => kv.Value).ToList();

        // Each live subscriber receives the same obj and data.
        foreach (OnEventCallbackWithMonoBehaviour callback in list)
        {
            callback(obj, data);
        }
    }

    void CallSubscribersAsync(Event e)
    {
        if (!subscribersAsync.ContainsKey(e))
        {
            return;
        }

        // Call a copy of subscribers.
        List<OnEventCallbackAsync> list =
            subscribersAsync[e].Where((KeyValuePair<Target, OnEventCallbackAsync> kv) =>
                kv.Key.Instance != null && kv.Key.Instance.Equals(null) == false).Select(kv => kv.Value).ToList ();

        foreach (OnEventCallbackAsync callback in list)
        {
            // Each coroutine runs on this manager up to its first yield before the loop continues,
            // and stops if this component is destroyed or its GameObject deactivated.
            StartCoroutine(callback());
        }
    }

    // clearing
    public void ClearAllSubscribers()
    {
        // Empties the outer tables at once, so one-frame removals still pending afterwards find
        // nothing to remove.
        subscribers.Clear();
        subscribersAsync.Clear();
        subscribersWithArg.Clear();
    }

    public bool HasSubscribers(Event e)
    {
        // Any is a linear scan over the keys and gives the same result as ContainsKey. An event
        // whose tables exist but are all empty reports false.
        return (subscribers.Any(kv => kv.Key == e) && subscribers [e].Count > 0) ||
            (subscribersWithArg.Any(kv => kv.Key == e) && subscribersWithArg [e].Count > 0) ||
            (subscribersAsync.Any(kv => kv.Key == e) && subscribersAsync [e].Count > 0);
    }

    private Target GetTarget(Delegate callback)
    {
        // For a lambda that captures locals, Target is the closure object and not the enclosing
        // instance. Liveness checks and UnSubscribeToAll then look at that closure object.
        return new Target { Instance = callback.Target, Method = callback.Method };
    }
}
