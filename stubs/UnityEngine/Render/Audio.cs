// Stand-in for Unity's engine (UnityEngine): sound sources, clips and the listener as plain holders; nothing is heard.
using System.Runtime.CompilerServices;

namespace UnityEngine {
    public sealed class AudioClip : Object {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };
    }

    // The Play family and PlayOneShot(clip, volume) are Harmony targets: real, not inlined.
    public class AudioSource : Behaviour {
        public AudioClip clip { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play() { isPlaying = clip != null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayDelayed(float delay) { isPlaying = clip != null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayScheduled(double time) { isPlaying = clip != null; }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop() { isPlaying = false; }
    }

    public sealed class AudioListener : Behaviour {
        public static float volume { get; set; } = 1f;
    }
}
