using UnityEngine;

namespace SytaRen.Audio
{
    /// <summary>
    /// Finds the sound clips that reading helps play.
    /// </summary>
    public interface IAudioClipLibrary
    {
        string GetLetterSoundPath(string letterSound);

        AudioClip GetSoundClip(string path);
    }
}
