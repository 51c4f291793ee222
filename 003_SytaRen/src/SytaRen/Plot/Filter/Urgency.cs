namespace SytaRen.Plot.Filter
{
    /// <summary>
    /// Execution time priority of a filter: filters run in ascending order of this value.
    /// </summary>
    public enum Urgency
    {
        Highest,
        Normal
    }
}
