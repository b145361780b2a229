/*
 * Describes a clip's layout, read from a BASS sample handle or given directly, with byte rates
 * derived from channels, bit depth and rate.
 */
using ManagedBass;
using ManagedBass.Fx;

namespace JungleTools.Audio;

public class JSampleFormat
{
    public int Channels { get; }
    public int SampleRate { get; }
    public int BitsPerSample { get; }
    public int SampleCount { get; }
    public int SampleCountPerChannel { get; }
    public int BytesPerSample => BitsPerSample / 8;
    public int BytesPerSecond => SampleRate * BlockAlign;
    public int BlockAlign => Channels * BytesPerSample;

    public JSampleFormat(int bassSampleHandle)
    {
        SampleInfo bassSample = Bass.SampleGetInfo(bassSampleHandle);
        if (bassSample == null)
            return;

        Channels = bassSample.Channels;
        SampleRate = bassSample.Frequency;
        // Falls back to 16 bits when BASS reports no original resolution.
        BitsPerSample = bassSample.OriginalResolution == 0 ? 16 : bassSample.OriginalResolution;

        // The byte length divided by 4 float bytes counts values across all channels: 352800 bytes
        // of stereo is 88200 values, or 44100 per channel.
        SampleCount = bassSample.Length / 4;
        SampleCountPerChannel = SampleCount / Channels;
    }

    public JSampleFormat(int channels, int bitDepth, int sampleRate, int sampleCount)
    {
        Channels = channels;
        SampleRate = sampleRate;
        BitsPerSample = bitDepth;
        SampleCount = sampleCount;
        SampleCountPerChannel = SampleCount / Channels;
    }
}
