// Stands in for AnimatedGifPlayer of the Animated GIF Player asset (its GifPath and GifPlayerState
// are vendored in 003_SytaRen/src/OldMoatGames). There is no GIF decoder here: nothing is loaded
// or played, so the player is never ready and has no size.
using UnityEngine;

namespace OldMoatGames
{
    public class AnimatedGifPlayer : MonoBehaviour
    {
        public delegate void OnReadyAction();

        public event OnReadyAction OnReady;

        public string FileName { get; set; }

        public Component TargetComponent { get; set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public void Init()
        {
        }

        public void Play()
        {
        }
    }
}
