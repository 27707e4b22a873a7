// Stand-in for Unity's audio types, which can't run here: a clip keeps its samples, and a source
// plays the clip it holds for the clip's length; no sound reaches a device.
using System;

namespace UnityEngine;

public enum AudioRolloffMode { Logarithmic, Linear }

public sealed class AudioClip : Object
{
    private float[] data;
    public int channels { get; private init; }
    public int frequency { get; private init; }
    public int samples => data.Length / channels;
    public float length => samples / (float)frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

    public bool SetData(float[] newData, int offsetSamples)
    {
        Array.Copy(newData, 0, data, offsetSamples * channels, Math.Min(newData.Length, data.Length - offsetSamples * channels));
        return true;
    }
}

public sealed class AudioSource : Behaviour
{
    private AudioClip playing;
    private float playedAt;
    public bool playOnAwake;
    public float spatialBlend, dopplerLevel, minDistance, maxDistance, volume;
    public AudioRolloffMode rolloffMode;
    public AudioClip clip;

    public bool isPlaying => playing && Time.time < playedAt + playing.length;

    public void Play()
    {
        playing = clip;
        playedAt = Time.time;
    }
}
