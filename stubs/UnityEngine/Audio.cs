// Stand-in for Unity's audio: AudioSource, AudioListener and AudioSettings, written from the game's call sites
// (ForestSound). There is no sound card here; the player loop feeds OnAudioFilterRead at the output rate.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        internal bool playing;

        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        public void Play() => playing = true;
    }

    public class AudioListener : Behaviour { }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }
}

namespace UnityEngine.Audio
{
    // The game names this namespace (using UnityEngine.Audio) but calls nothing in it; this keeps the namespace there.
    internal static class Mixing { }
}
