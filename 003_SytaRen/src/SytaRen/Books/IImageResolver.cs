namespace SytaRen.Books {

    /// <summary>
    /// Loads the images of a book by their id.
    /// </summary>
    public interface IImageResolver {

        void GetImageAsync(string id, SpriteDelegate onResponse);
    }
}
