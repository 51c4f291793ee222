namespace OldMoatGames
{
    /// <summary>
    /// Specifies which directory GIFs can be loaded from
    /// </summary>
	public enum GifPath
    {
		/// <summary>
		/// Load GIFs from the StreamingAssets folder.
		/// </summary>
		StreamingAssetsPath,
		/// <summary>
		/// Load GIFs from the PersistentDataPath folder.
		/// </summary>
		PersistentDataPath,
		/// <summary>
		/// Load GIFs from the TemporaryCachePath folder.
		/// </summary>
		TemporaryCachePath
	}
}
