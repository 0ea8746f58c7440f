// Stand-in for UnityEngine's audio: clips that hold their samples, and sources that play them for the clip's length (no sound is made).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private float[] _data = new float[0];
        private int _samples;
        private int _channels = 1;
        private int _frequency = 44100;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("Length of created clip must be larger than 0, with at least one channel and a frequency above 0");
            }
            return new AudioClip
            {
                name = name,
                _samples = lengthSamples,
                _channels = channels,
                _frequency = frequency,
                _data = new float[lengthSamples * channels]
            };
        }

        // Interleaved samples from offsetSamples (in sample frames) on; what passes the end is left out.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= _samples)
            {
                return false;
            }
            int start = offsetSamples * _channels;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public bool mute;
        public float spatialBlend;

        // When the clip started, on the unscaled clock, and the end times of one-shots still sounding.
        [NonSerialized] private bool _playing;
        [NonSerialized] private float _startedAt;
        [NonSerialized] private float _startTime;
        [NonSerialized] private List<float> _oneShotsEnd = new List<float>();

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled)
            {
                return;
            }
            _playing = true;
            _startTime = 0f;
            _startedAt = Time.unscaledTime;
        }

        public void Stop()
        {
            _playing = false;
            _oneShotsEnd.Clear();
        }

        private void OnEnable()
        {
            if (playOnAwake)
            {
                Play();
            }
        }

        private void OnDisable()
        {
            Stop();
        }
    }
}
