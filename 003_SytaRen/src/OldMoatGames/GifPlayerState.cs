namespace OldMoatGames
{
    /// <summary>
    /// Used to indicate the current state of a GifPlayer
    /// </summary>
	public enum GifPlayerState
    {
		/// <summary>
		/// The player is currently pre-processing a texture to prepare it for playback
		/// </summary>
		PreProcessing,
		/// <summary>
		/// The player is currently loading the GIF and preparing it for playback
		/// </summary>
		Loading,
		/// <summary>
		/// The player has stopped playback at the end of the GIF.
		/// This is only seen if the player is not set to loop or autoplay.
		/// </summary>
		Stopped,
		/// <summary>
		/// The player is currently actively playing the GIF
		/// </summary>
		Playing,
		/// <summary>
		/// The player encountered an error
		/// </summary>
		Error,
		/// <summary>
		/// The player has been disabled
		/// </summary>
		Disabled	
	}
}
