using UnityEngine;
using UnityEngine.UI;

namespace SytaRen
{
    /// <summary>
    /// The login area of one login method, shown inside the login screen.
    /// </summary>
    public interface ILoginMode
    {
        GameObject gameObject { get; }

        Selectable GetFirstSelectable();
    }
}
