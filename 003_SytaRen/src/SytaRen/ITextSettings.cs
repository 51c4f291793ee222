namespace SytaRen {

    /// <summary>
    /// Text style of a text area.
    /// </summary>
    public interface ITextSettings {

        string Font { get; set; }

        int FontSize { get; set; }
    }
}
