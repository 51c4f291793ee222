namespace SytaRen.EyeTracking
{
    /// <summary>
    /// How a tracker is calibrated: by the user when offered, always before use, or outside the
    /// program.
    /// </summary>
    public enum CalibrationType
    {
        Optional,
        Forced,
        External
    }
}
