namespace SytaRen.AudioPlayer {
    /// <summary>
    /// Plays audio and reports changes of its play state; times are in seconds.
    /// </summary>
    public interface IPlayer {
        AudioPlayerEvent OnPlayChanged { get; }

        PlayState CurrentState { get; }

        void Update();

        float GetTime();

        void SetTime(float time);

        void Play();

        void Pause();

        bool HasData();
    }
}
