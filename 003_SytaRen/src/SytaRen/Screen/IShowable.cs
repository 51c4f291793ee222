using System.Collections.Generic;

namespace SytaRen.Screen
{
    /// <summary>
    /// Something the screen controller can show and hide; both return the duration of their
    /// transition in seconds.
    /// </summary>
    public interface IShowable
    {
        float Show(bool reset, bool refresh = true, IEnumerable<IGuiScreen> subscreens = null);

        float Hide(bool immediately);
    }
}
