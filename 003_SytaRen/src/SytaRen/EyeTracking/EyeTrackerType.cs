namespace SytaRen.EyeTracking
{
    /// <summary>
    /// The eye tracker to use, read by name from the configuration; an unknown name falls back to
    /// the first value.
    /// </summary>
    public enum EyeTrackerType
    {
        Tobii,
        TobiiStreamEngine,
        NoEyeTracker
    }
}
