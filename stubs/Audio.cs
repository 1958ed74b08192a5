// Stand-in for the engine's audio (AudioClip, AudioSource): nothing is heard; each Play, PlayOneShot and Stop prints one line instead.
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public AudioClip() { }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            // isPlaying stays true until Stop, unlike Unity, where it turns false once a
            // non-looping clip ends.
            isPlaying = clip != null;
            Console.WriteLine($"[Audio] {name}: Play {ClipName(clip)}{(loop ? " (loop)" : "")}");
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            Console.WriteLine($"[Audio] {name}: PlayOneShot {ClipName(clip)}");
        }

        public void Stop()
        {
            isPlaying = false;
            Console.WriteLine($"[Audio] {name}: Stop {ClipName(clip)}");
        }

        private static string ClipName(AudioClip c) => c != null ? c.name : "(no clip)";
    }
}
