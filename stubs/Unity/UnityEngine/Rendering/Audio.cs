// Stand-in for Unity's AudioSource, AudioClip and AudioListener, written from the scripts' calls and Unity's public docs: nothing is heard, a source counts as playing for its clip's length
// and each sound started is printed ([audio] clip name and the volume it is heard at).
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private float[] samples;
        private int channels, frequency;
        internal float length => frequency > 0 ? samples.Length / channels / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples * channels, Math.Min(data.Length, samples.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        private float until = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public bool isPlaying => isActiveAndEnabled && Time.time < until;

        private void Sound(AudioClip played, float delay)
        {
            if (!played || !isActiveAndEnabled) return;
            until = Math.Max(until, Time.time + delay + played.length / Math.Max(Math.Abs(pitch), 1e-3f));
            StandIn.Engine.Output.WriteLine(FormattableString.Invariant($"[audio] {played.name} {volume * AudioListener.volume:0.##}"));
        }
        public void PlayDelayed(float delay) { Stop(); Sound(clip, Math.Max(0f, delay)); }
        public void PlayOneShot(AudioClip clip) => Sound(clip, 0f);
        public void PlayOneShot(AudioClip clip, float volumeScale) => Sound(clip, 0f);
        public void Stop() => until = float.NegativeInfinity;
    }
}
