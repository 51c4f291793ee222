namespace SytaRen.EyeTracking.Tobii
{
    /// <summary>
    /// Handler of an event of the Tobii Pro eye tracker.
    /// </summary>
    public delegate void TobiiEvent<T>(T eventArgs);
}
