namespace SytaRen.AudioPlayer {
    /// <summary>
    /// State of a player; Ended means it played to the end of its audio.
    /// </summary>
    public enum PlayState {
        Stopped,
        Playing,
        Paused,
        Ended
    }
}
