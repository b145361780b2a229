// Stand-in for ManagedBass.Fx and the native BASS_FX library, which no registry serves: the tempo
// and reverse streams that JungleTools builds.
using NAudio.Dsp;

namespace ManagedBass.Fx;

public static class BassFx
{
    public static Version Version => typeof(BassFx).Assembly.GetName().Version!;

    /// <summary>A decode stream over the source that reads it at ChannelAttribute.TempoFrequency.</summary>
    public static int TempoCreate(int Channel, BassFlags Flags)
    {
        if (Bass.Get<Channel>(Channel) is not { } source) return 0;
        return Bass.Add(new Channel
        {
            Channels = source.Channels, Frequency = source.Frequency, Rate = source.Frequency, Flags = Flags,
            Source = Flags.HasFlag(BassFlags.FxFreeSource) ? Channel : 0,
            TempoSource = source, TempoFrequency = source.Frequency,
        });
    }

    /// <summary>A playback channel over the whole source; ChannelAttribute.ReverseDirection -1 plays it backwards.</summary>
    public static int ReverseCreate(int Channel, float DecodingBlockLength, BassFlags Flags)
    {
        if (Bass.Get<Channel>(Channel) is not { } source) return 0;
        return Bass.Add(new Channel
        {
            Data = source.Data, Channels = source.Channels, Frequency = source.Frequency, Rate = source.Frequency,
            BytesPerSample = source.BytesPerSample, Flags = Flags,
            Source = Flags.HasFlag(BassFlags.FxFreeSource) ? Channel : 0,
        });
    }

    /// <summary>
    /// What remains of the source, read at readRate and given at the source's own rate, so pitch
    /// and length change together; the better interpolation is a sinc filter.
    /// </summary>
    internal static float[] Resample(Channel source, double readRate, bool sinc)
    {
        float[] input = source.Data[(int)((long)source.Position * source.Channels)..];
        source.Position = source.Frames;
        if (readRate == source.Frequency || input.Length == 0)
            return input;

        int inFrames = input.Length / source.Channels;
        int outFrames = (int)(inFrames * (double)source.Frequency / readRate);

        var resampler = new WdlResampler();
        resampler.SetMode(true, 0, sinc);
        resampler.SetFeedMode(true);
        resampler.SetRates(readRate, source.Frequency);

        // Silence after the input lets the sinc filter give out its last frames.
        int fedFrames = inFrames + 64;
        resampler.ResamplePrepare(fedFrames, source.Channels, out Span<float> inBuffer);
        inBuffer.Clear();
        input.CopyTo(inBuffer);
        var output = new float[outFrames * source.Channels];
        resampler.ResampleOut(output, fedFrames, outFrames, source.Channels);
        return output;
    }
}
