/*
 * Provides ambient audio helpers: linear-interpolation resampling that slows and lowers a 16-bit
 * clip, a synthesized four-second looping hum, and a state tracker that lets each ring event id
 * start its sound once, only while open and on time.
 */
using System;
using ElbeTec.Audio;
namespace ElbeTec.Creatures;

internal static class RunicBearAmbient
{
    internal const int SampleRate = 24000;
    internal const float DeerPlaybackRate = 0.75F;
    internal static float[] LowerDeer(Pcm16AudioData pcm)
    {
        // Stepping 0.75 source frames per output frame stretches the clip by 4/3: a 4-frame clip
        // gives ceil(5.33) = 6 frames, and on the last one source 3.75 gives left 3, right wrapped
        // to 0 and blend 0.75.
        int input = pcm.Samples.Length / pcm.Channels, output = (int)Math.Ceiling(input / (double)DeerPlaybackRate);
        var result = new float[output * pcm.Channels];
        for (int frame = 0; frame < output; frame++)
        {
            double source = frame * (double)DeerPlaybackRate;
            int left = Math.Min(input - 1, (int)source), right = (left + 1) % input; float blend = (float)(source - left);
            for (int channel = 0; channel < pcm.Channels; channel++) result[frame * pcm.Channels + channel] = pcm.Samples[left * pcm.Channels + channel] * (1 - blend) + pcm.Samples[right * pcm.Channels + channel] * blend;
        }
        return result;
    }
    internal static float[] CreateSamples()
    {
        var samples = new float[SampleRate * 4]; const double Tau = Math.PI * 2;
        for (int index = 0; index < samples.Length; index++)
        {
            // The three partials and the 0.5 Hz swell all finish whole cycles in 4 seconds, so the
            // buffer loops without a seam.
            double time = index / (double)SampleRate, swell = .78 + .22 * Math.Cos(Tau * .5 * time);
            samples[index] = (float)(swell * (.3 * Math.Sin(Tau * 55 * time) + .12 * Math.Sin(Tau * 82.5 * time) + .06 * Math.Sin(Tau * 110 * time)));
        }
        return samples;
    }
}

internal sealed class RunicBearRingSoundState
{
    long latest; bool closed, launched;
    internal bool Observe(long id, int phase, double launch, double now)
    {
        // Older ids, or a closed current id, are ignored; a newer id seen in phase 2 more than 0.5
        // s past its launch time counts as already launched.
        if (id < latest || (id == latest && closed)) return false;
        if (id > latest)
        {
            latest = id; closed = false; launched = phase == 2 && now > launch + .5;
        }
        if (phase == 0)
        {
            Close(); return false;
        }
        return true;
    }
    internal bool Launch(int phase, double at, double now)
    {
        if (closed || launched || phase != 2 || now < at) return false;
        // A first launch that comes late is still consumed but returns false.
        launched = true; return now <= at+.5;
    }
    internal void Close() => closed = true;
}
