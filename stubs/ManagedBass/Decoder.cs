// Stand-in for ManagedBass and the native BASS / BASS_FX libraries: decodes a whole file to 32-bit
// floats through served packages, NAudio for WAV and AIFF, NLayer for MP3, NVorbis for OGG.
using System.Text;
using NAudio.Wave;
using NLayer;
using NVorbis;

namespace ManagedBass;

internal class SampleData
{
    public float[] Data = Array.Empty<float>(); // Interleaved
    public int Channels, Frequency, Resolution;
}

internal static class Decoder
{
    /// <summary>The type is told by the data's first bytes; null when it is none of the four or can't be read.</summary>
    public static SampleData? Decode(Func<Stream> open)
    {
        try
        {
            using var stream = open();
            var head = new byte[4];
            stream.ReadExactly(head);
            stream.Position = 0;
            string tag = Encoding.ASCII.GetString(head);

            if (tag == "RIFF" || tag == "FORM")
            {
                using WaveStream wave = tag == "RIFF" ? new WaveFileReader(stream) : new AiffFileReader(stream);
                var provider = wave.ToSampleProvider();
                return Read(buffer => provider.Read(buffer), wave.WaveFormat.Channels, wave.WaveFormat.SampleRate, wave.WaveFormat.BitsPerSample);
            }
            if (tag == "OggS")
            {
                using var vorbis = new VorbisReader(stream, false);
                return Read(buffer => vorbis.ReadSamples(buffer), vorbis.Channels, vorbis.SampleRate, 0);
            }
            if (tag.StartsWith("ID3") || (head[0] == 0xFF && (head[1] & 0xE0) == 0xE0))
            {
                using var mpeg = new MpegFile(stream);
                return Read(buffer => mpeg.ReadSamples(buffer, 0, buffer.Length), mpeg.Channels, mpeg.SampleRate, 0);
            }
        }
        catch (Exception)
        {
            // Unreadable data gives no sample, as BASS gives no handle.
        }
        return null;
    }

    private static SampleData? Read(Func<float[], int> read, int channels, int frequency, int resolution)
    {
        var samples = new List<float>();
        var buffer = new float[16384];
        int count;
        while ((count = read(buffer)) > 0)
        {
            samples.AddRange(buffer.AsSpan(0, count));
        }

        if (samples.Count == 0 || channels < 1)
            return null;

        return new SampleData { Data = samples.ToArray(), Channels = channels, Frequency = frequency, Resolution = resolution };
    }
}
