/*
 * Builds a REX2 loop file in memory and checks how the app reads it: the Chopper page must load it
 * with its format and exact samples, and JSample must refuse copies that lack the CAT, REX2 or
 * SDAT marker, giving a message for each. Rex2 writes the container and its chunks. It calls Dwvw
 * to encode the sample deltas into the bit stream stored in the SDAT chunk. Both tests share the
 * Tone field as their input.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using JungleTools.Audio;
using JungleTools.Pages;
using Xunit;

namespace JungleTools.Tests;

public class Rex2Tests
{
    /// <summary>Interleaved stereo: a left tone and a quieter right one.</summary>
    private static readonly short[] Tone = Enumerable.Range(0, 2 * 2000)
        .Select(i => (short)((i % 2 == 0 ? 8000 : -3000) * Math.Sin(2 * Math.PI * (i / 2) / 100.0)))
        .ToArray();

    [AvaloniaFact]
    public void ChopperOpensARex2Loop()
    {
        var file = Path.Combine(TestApp.TempFolder(), "loop.rx2");
        File.WriteAllBytes(file, Rex2(Tone));
        // The load fails if the page opens the file with write access, since the file is
        // read-only.
        File.SetAttributes(file, FileAttributes.ReadOnly);
        var window = TestApp.ShowMainWindow();
        var page = TestApp.Tab<ChopperPage>(window, 0);

        TestApp.Open(page, file, "Open Sample");

        Assert.True(page.IsSampleLoaded);
        Assert.Equal("2", page.FindControl<Label>("lblChannels")!.Content!.ToString());
        Assert.Equal("16", page.FindControl<Label>("lblBitDepth")!.Content!.ToString());
        Assert.Equal("44100", page.FindControl<Label>("lblSampleRate")!.Content!.ToString());
        // Tone holds 4000 interleaved values for 2 channels, so there are 2000 samples per
        // channel, shown with a thousands separator.
        Assert.Equal("2,000", page.FindControl<Label>("lblTotalSamples")!.Content!.ToString());
        // Each 16-bit value is divided by 32768, so 8000 becomes 0.244140625. Exact equality needs
        // a lossless DWVW decode.
        Assert.Equal(Tone.Select(value => value / 32768f), page.sample!.Samples);
        // With no effect applied, the processed copy must equal the raw samples.
        Assert.Equal(page.sample.Samples, page.sample.SamplesFX);
    }

    [Fact]
    public void AFileWithoutItsMarkersOrSoundDataIsRefused()
    {
        var folder = TestApp.TempFolder();
        var good = Rex2(Tone);
        // Each case breaks one part of a valid file: it replaces the first 4 bytes, replaces bytes
        // 8 to 11, or cuts the file just before the SDAT tag.
        var cases = new Dictionary<string, byte[]>
        {
            ["Missing CAT marker."] = [.. "RIFF"u8, .. good[4..]],
            ["Missing REX2 marker."] = [.. good[..8], .. "WAVE"u8, .. good[12..]],
            ["Missing SDAT marker."] = good[..good.AsSpan().IndexOf("SDAT"u8)],
        };

        foreach (var (message, bytes) in cases)
        {
            // The same path is rewritten on each pass, so every JSample sees only that case's
            // bytes.
            var file = Path.Combine(folder, "bad.rx2");
            File.WriteAllBytes(file, bytes);
            var sample = new JSample(file);
            Assert.False(sample.IsValid);
            Assert.Equal(message, sample.ErrorMessage);
        }
    }

    /// <summary>The chunks as Rex2Loader reads them, with the samples encoded in DWVW.</summary>
    private static byte[] Rex2(short[] samples)
    {
        var stream = new MemoryStream();
        void Tag(string tag) => stream.Write(Encoding.ASCII.GetBytes(tag));
        // Int writes the low size bytes of the big-endian form, so Int(2 << 8, 2) writes 0x02 then
        // 0x00.
        void Int(int value, int size)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);
            stream.Write(bytes, 4 - size, size);
        }
        void Chunk(string tag, byte[] data)
        {
            Tag(tag);
            Int(data.Length, 4);
            stream.Write(data);
            // A chunk of odd length gets a pad byte, so SLCE's 11 bytes take 12 in the stream.
            if (data.Length % 2 == 1) stream.WriteByte(0);
        }

        Tag("CAT ");
        // The container's length field is left at 0.
        Int(0, 4);
        Tag("REX2");
        Chunk("HEAD", new byte[40]); // the name's length, at offset 48, is 0
        Chunk("GLOB", new byte[6]);
        // SLCL is written as a bare tag, with the SLCE chunk directly after it.
        Tag("SLCL");
        Chunk("SLCE", new byte[11]);
        Tag("SINF");
        // The SINF length is written by hand: fields of 2, 4, 4, 4 and 4 bytes make 18.
        Int(18, 4);
        Int(2 << 8, 2);
        Int(44100, 4);
        // This is the count of interleaved values, 4000 for Tone.
        Int(samples.Length, 4);
        Int(0, 4);
        Int(0, 4);
        Chunk("SDAT", Dwvw(samples));
        return stream.ToArray();
    }

    /// <summary>
    /// Each sample as its delta from the one before: the change of the delta's width (that many
    /// zero bits, a one below 8, then a sign bit), the delta's bits under its top one, its sign.
    /// </summary>
    private static byte[] Dwvw(short[] samples)
    {
        var bits = new List<int>();
        void Put(int value, int count)
        {
            for (int b = count - 1; b >= 0; b--) bits.Add((value >> b) & 1);
        }

        // Both start at 0, so the first delta is the first sample itself.
        int last = 0, lastWidth = 0;
        foreach (short sample in samples)
        {
            int delta = sample - last;
            int magnitude = Math.Abs(delta);
            // Width is the bit length of the magnitude: 8000 needs 13 bits, and 0 needs none.
            int width = 32 - BitOperations.LeadingZeroCount((uint)magnitude);
            int modifier = width - lastWidth;
            // The width change is wrapped into -8..8. Going from 0 to 13 gives 13, which is stored
            // as -3.
            if (modifier > 8) modifier -= 16;
            if (modifier < -8) modifier += 16;

            // A modifier of -3 gives the bits 0 0 0, then 1, then the sign 1. A modifier of 0
            // gives a single 1. Tone's first sample, sin(0) = 0, is exactly this case.
            Put(0, Math.Abs(modifier));
            if (Math.Abs(modifier) < 8) Put(1, 1);
            if (modifier != 0) Put(modifier < 0 ? 1 : 0, 1);
            if (width > 0)
            {
                // The top bit is implied by the width, so only the width - 1 bits below it are
                // written, highest first.
                Put(magnitude, width - 1);
                Put(delta < 0 ? 1 : 0, 1);
            }

            last = sample;
            lastWidth = width;
        }

        // Bits are packed most significant first, and the last byte is zero-filled, so 10 bits
        // take 2 bytes.
        var bytes = new byte[(bits.Count + 7) / 8];
        for (int i = 0; i < bits.Count; i++)
            bytes[i / 8] |= (byte)(bits[i] << (7 - i % 8));
        return bytes;
    }
}
