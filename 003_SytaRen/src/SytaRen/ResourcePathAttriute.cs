namespace SytaRen
{
    using System;

    /// <summary>
    /// Attribute used on sub-classes of MonoBehavior to indicate where the prefab for this MonoBehaviour lives
    /// Example:
    ///
    /// [ResourcePath("Prefabs/UI/PurchasePopup")]
    /// public class PurchasePopup: MonoBehavior
    /// 
    /// If this attribute is not set on a class, then an exception is thrown.  This is meant to make sure that the prefab
    /// is always defined in the class, and that asset bundling and resource factories never get out of sync.
    /// </summary>
    public class ResourcePathAttribute : Attribute
    {
        /// <summary>
        /// The path is stored as given, with no checks. ResourceFactory returns it exactly as
        /// written here.
        /// </summary>
        public ResourcePathAttribute(string path)
        {
            this.Path = path;
        }

        public string Path { get; set; }
    }
}
