using System.Linq;
using SytaRen.Audio;
using SytaRen.Utilities.Text;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.Reading
{
    public class LetterSoundTests
    {
        [Fact]
        public void EachLetterSoundOfAWordPlaysTheClipItsMappingNames()
        {
            using var program = new TestProgram();
            var library = ReadingParts.Component<AudioClipLibrary>(program.Container);
            // A header line, Windows line ends, a repeated sound (the first counts) and a line
            // without a file.
            ReadingParts.Set(library, "soundFileMapping", new TextAsset("SJ\theader.wav\r\nSJ\tsj.wav\r\nO\tvokaler/o_kort.wav\r\nSJ\tandet.wav\r\nV\n"));
            IAudioClipLibrary clips = library;
            var sounds = new WordLetterSounds("[(s -> SJ, j -> _SIL_), o -> O, v -> V]");

            var paths = sounds.GetSoundSequence().Select(s => clips.GetLetterSoundPath(s.Key));

            Assert.Equal(new[] { "Audio/LetterSounds/sj", "Audio/LetterSounds/", "Audio/LetterSounds/o_kort", "Audio/LetterSounds/" }, paths);
            // A click on the "o" (letter 2) plays from the sound that letter has.
            Assert.Equal("Audio/LetterSounds/o_kort", clips.GetLetterSoundPath(sounds.GetSoundSequence()[sounds.GetSoundIndex(2)].Key));
        }
    }
}
