/*
 * Times the intervals between successive calls, logs each lap and sums laps per message in static
 * state. Start must run first, because the totals dictionary is null until then; Stop records a
 * final lap and logs all totals.
 */
using SytaRen.Utilities.Extensions;
using System;
using System.Collections.Generic;
using UnityEngine;

// Super simple stopwatch utils class
public static class StopWatch
{
    private static DateTime startTime = DateTime.Now;
    private static Dictionary<string, float> addedUp = null;

    public static void Start(string startMsg = "")
    {
        addedUp = new();
        startTime = DateTime.Now;
        if (!string.IsNullOrEmpty(startMsg))
        {
            Tick(startMsg, false);
        }
    }

    public static void Tick(string msg, bool printNow = true)
    {
        var now = DateTime.Now;
        // Lap time since Start or the previous Tick; startTime is reset below so the next lap
        // begins now.
        var sec = (float)(now - startTime).TotalSeconds;
        addedUp.AddTo(msg, sec);
        if (printNow)
            Debug.LogFormat("StopWatch: {0:0.000} sec ({1})", sec, msg);
        startTime = now;
    }

    public static void Stop()
    {
        Tick("Stop", false);
        Debug.Log("StopWatch Stopped\n" + addedUp.BuildString(kv => $"{kv.Key}: {kv.Value:0.000} sec", "\n"));
    }
}
