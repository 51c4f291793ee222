// Stands in for the Unity engine: AudioSource and Microphone. Nothing is heard: a playing source only
// keeps its play position, which runs with the frame loop's time until the clip ends. There is no
// microphone device.
using System;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        private float m_Offset;
        private float m_PlayStartedAt = -1f;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public bool isPlaying
        {
            // Playing continues here while the component is disabled or its GameObject is
            // inactive. In Unity, disabling an AudioSource stops it and isPlaying turns false.
            get { return m_PlayStartedAt >= 0f && (object)clip != null && Position() < clip.length; }
        }

        public float time
        {
            get { return (object)clip == null ? 0f : Math.Min(Position(), clip.length); }
            set
            {
                m_Offset = value;
                if (m_PlayStartedAt >= 0f)
                {
                    m_PlayStartedAt = Time.unscaledTime;
                }
            }
        }

        public void Play()
        {
            if ((object)clip != null && Position() >= clip.length)
            {
                m_Offset = 0f;
            }
            m_PlayStartedAt = Time.unscaledTime;
        }

        public void Pause()
        {
            m_Offset = Position();
            m_PlayStartedAt = -1f;
        }

        public void Stop()
        {
            m_Offset = 0f;
            m_PlayStartedAt = -1f;
        }

        private float Position()
        {
            return m_PlayStartedAt < 0f ? m_Offset : m_Offset + Time.unscaledTime - m_PlayStartedAt;
        }
    }

    public class AudioListener : Behaviour
    {
    }

    public static class Microphone
    {
        public static string[] devices { get { return new string[0]; } }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            Debug.LogError("Microphone: no recording device.");
            return null;
        }

        public static void End(string deviceName)
        {
        }

        public static bool IsRecording(string deviceName)
        {
            return false;
        }

        public static int GetPosition(string deviceName)
        {
            return 0;
        }

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = 0;
            maxFreq = 0;
        }
    }
}
