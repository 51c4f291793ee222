using UnityEngine;

namespace SytaRen.Books {

    /// <summary>
    /// Called with an image once it is loaded; the sprite is null if it could not be loaded.
    /// </summary>
    public delegate void SpriteDelegate(string id, Sprite sprite);
}
