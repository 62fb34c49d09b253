// Stand-in for Unity's audio: clips hold their samples and sources keep play state in real time; nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic }

    public sealed class AudioClip : Object
    {
        float[] data;

        public int samples { get; private set; }
        internal int channels { get; private set; }
        internal int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        AudioClip() { }

        /// <summary>
        /// The stream flag is ignored here, so the clip always holds its own sample buffer, whereas
        /// in Unity it marks a clip whose data is generated on the fly by a read callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[(long)lengthSamples * channels]
            };
        }

        /// <summary>Writes interleaved samples from offsetSamples (in sample frames), wrapping past the end as Unity does.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new NullReferenceException("data");
            if (offsetSamples < 0 || offsetSamples >= samples) { Debug.LogError("AudioClip.SetData failed; invalid offsetSamples"); return false; }
            int start = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length);
            for (int i = 0; i < n; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }
    }

    /// <summary>
    /// Plays in real (unscaled) time, as Unity's audio does: a paused game (timeScale 0) still plays.
    /// Positions are brought up to date from Time.unscaledTime whenever the source is read or changed.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        AudioClip current;
        bool playing;
        double position;                 // in sample frames of the clip
        double lastTime;
        float pitchValue = 1f;
        readonly List<(double left, int frequency)> oneShots = new List<(double, int)>();

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;

        public float pitch
        {
            get => pitchValue;
            set { Advance(); pitchValue = value; }
        }

        /// <summary>Changing the clip stops the voice playing the old one.</summary>
        public AudioClip clip
        {
            get => current;
            set
            {
                Advance();
                if (ReferenceEquals(current, value)) return;
                current = value;
                playing = false;
                position = 0;
            }
        }

        public bool isPlaying { get { Advance(); return playing || oneShots.Count > 0; } }

        public int timeSamples
        {
            get { Advance(); return (int)position; }
            set
            {
                Advance();
                if (!current) return;
                position = Math.Clamp(value, 0, current.samples - 1);
            }
        }

        public void Play()
        {
            Advance();
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (!current) return;
            if (playing) position = 0;
            playing = true;
        }

        public void Stop()
        {
            Advance();
            playing = false;
            position = 0;
            oneShots.Clear();
        }

        /// <summary>
        /// volumeScale is ignored here; in Unity it scales the loudness of this one-shot.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            Advance();
            if (!clip) { Debug.LogError("PlayOneShot was called with a null AudioClip."); return; }
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            oneShots.Add((clip.samples, clip.frequency));
        }

        void Advance()
        {
            double now = Time.unscaledTime;
            double dt = now - lastTime;
            lastTime = now;
            if (IsDestroyed || !gameObject || !isActiveAndEnabled)
            {
                // A disabled source stops, as in Unity.
                playing = false;
                position = 0;
                oneShots.Clear();
                return;
            }
            if (dt <= 0) return;
            // A negative pitch freezes playback here, whereas Unity plays the clip backwards.
            double rate = Math.Max(0f, pitchValue);
            if (playing && current)
            {
                position += dt * current.frequency * rate;
                if (position >= current.samples)
                {
                    if (loop) position %= current.samples;
                    else { playing = false; position = 0; }
                }
            }
            for (int i = oneShots.Count - 1; i >= 0; i--)
            {
                var (left, freq) = oneShots[i];
                left -= dt * freq * rate;
                if (left <= 0) oneShots.RemoveAt(i);
                else oneShots[i] = (left, freq);
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>The master volume (0..1).</summary>
        public static float volume { get; set; } = 1f;
    }
}
