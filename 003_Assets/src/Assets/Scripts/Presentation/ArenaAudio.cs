/*
 * Builds each cue's sound on demand as a short synthesized sine tone. It plays the tone either
 * through one shared UI source that survives scene loads, or through a new source placed at a
 * world position.
 */
using UnityEngine;

namespace Actor.Presentation
{
    /// <summary>The arena's sound cues: short tones, one pitch per cue, at the listener (UI) or where a kill was witnessed.</summary>
    public static class ArenaAudio
    {
        public enum Cue { Click, Hover, Message, Kill, SelfKilled, VoteSubmitted, Completion, Persistent, Meeting, Emergency, GameOver }
        static AudioSource ui;

        static AudioClip Tone(Cue cue)
        {
            const int rate = 22050;
            // 22050 / 8 gives 2756 samples, about an eighth of a second of mono audio.
            var samples = new float[rate / 8];
            // The pitch rises a quarter of 220 Hz per cue index: Click (0) is 220 Hz, Kill (3) is
            // 385 Hz and GameOver (10) is 770 Hz.
            float pitch = 220f * (1 + (int)cue * 0.25f);
            // Amplitude starts at 0.2 and fades linearly to zero by the last sample, so the tone
            // ends without a click.
            for (int i = 0; i < samples.Length; i++) samples[i] = 0.2f * Mathf.Sin(2 * Mathf.PI * pitch * i / rate) * (1 - (float)i / samples.Length);
            var clip = AudioClip.Create(cue.ToString(), samples.Length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        public static void PlayUI(Cue cue)
        {
            // The UI source is made on the first call only. DontDestroyOnLoad keeps it for the
            // rest of the run.
            if (ui == null)
            {
                var holder = new GameObject("Arena UI audio");
                Object.DontDestroyOnLoad(holder);
                ui = holder.AddComponent<AudioSource>();
            }
            ui.PlayOneShot(Tone(cue));
        }

        public static AudioSource PlayWitness(Cue cue, Vector3 position)
        {
            // Each call makes its own GameObject at the witnessed spot and returns the source so
            // the caller can adjust or remove it.
            var holder = new GameObject("Arena witness audio");
            holder.transform.position = position;
            var source = holder.AddComponent<AudioSource>();
            source.clip = Tone(cue);
            source.PlayDelayed(0);
            return source;
        }
    }
}
