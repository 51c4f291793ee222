namespace SytaRen.Plot.Filter
{
    /// <summary>
    /// Something whose settings can be read and applied again later.
    /// </summary>
    public interface IHaveSettings
    {
        object GetSettings();

        void SetSettings(object settings);
    }
}
