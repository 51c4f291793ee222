namespace SytaRen
{
    /// <summary>
    /// An element whose selectables take part in keyboard navigation.
    /// </summary>
    public interface INavigationElement
    {
    }
}
