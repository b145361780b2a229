using System.Buffers.Binary;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using JungleTools.Audio;
using JungleTools.Views;

namespace JungleTools;

public static class Utility
{
    /// <summary>
    /// Upper-case extensions, without the dot, that BASS reads by itself.
    /// </summary>
    public static readonly string[] BassFileTypes = { "WAV", "AIF", "AIFF", "MP3", "OGG" };

    /// <summary>
    /// Every extension the program opens; MainWindow fills it.
    /// </summary>
    public static string[] AllSupportedFileTypes { get; set; } = Array.Empty<string>();

    public static int ReadInt32BigEndian(BinaryReader reader)
    {
        return BinaryPrimitives.ReadInt32BigEndian(reader.ReadBytes(4));
    }

    public static short ReadInt16BigEndian(BinaryReader reader)
    {
        return BinaryPrimitives.ReadInt16BigEndian(reader.ReadBytes(2));
    }

    /// <summary>
    /// Reads a chunk of the given size, and the pad byte that follows a chunk of odd size.
    /// </summary>
    public static byte[] ReadBytesToEven(BinaryReader reader, int size)
    {
        byte[] bytes = reader.ReadBytes(size);
        if ((size & 1) != 0)
        {
            reader.ReadByte();
        }

        return bytes;
    }

    /// <summary>
    /// Minutes and seconds, e.g. "04:00"; "1:04:00" with addHour, "04:00.25" with addHundredths.
    /// </summary>
    public static string SecondsToTimeFormat(this double seconds, bool addHour = false, bool addHundredths = false)
    {
        long hundredths = (long)Math.Round(Math.Abs(seconds) * 100);
        long minutes = hundredths / 6000;

        string time = addHour ? $"{minutes / 60}:{minutes % 60:00}" : $"{minutes:00}";
        time += $":{hundredths / 100 % 60:00}";
        if (addHundredths)
        {
            time += $".{hundredths % 100:00}";
        }

        return (seconds < 0 ? "-" : "") + time;
    }

    /// <summary>
    /// Opens the picker on the TextBox's window; a pick puts its path into the TextBox and calls
    /// picked.
    /// </summary>
    public static async void OpenFileDialog(TextBox textBox, Action picked)
    {
        var files = await TopLevel.GetTopLevel(textBox)!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new[] { MainWindow.PickerTypeAudioAll, MainWindow.PickerTypeAudioWav },
        });

        if (files.Count == 0)
            return;

        textBox.Text = files[0].TryGetLocalPath();
        picked();
    }

    public static async void SaveFileDialog(Action<string> picked)
    {
        var file = await MainWindow.Instance!.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            DefaultExtension = "wav",
            FileTypeChoices = new[] { MainWindow.PickerTypeAudioWav },
        });

        if (file?.TryGetLocalPath() is { } path)
        {
            picked(path);
        }
    }

    public static void MoveCarotToEnd(TextBox textBox)
    {
        textBox.CaretIndex = textBox.Text?.Length ?? 0;
    }

    /// <summary>
    /// The folder's files of a supported type, as full paths sorted by name.
    /// </summary>
    public static List<string> GetFilesInDirectory(string directory)
    {
        return Directory.GetFiles(directory)
            .Where(file => AllSupportedFileTypes.Contains(Path.GetExtension(file).TrimStart('.').ToUpper()))
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// A RIFF/WAVE file of interleaved samples: integer PCM at the format's bit depth, or 32-bit
    /// floats with asFloat.
    /// </summary>
    public static byte[] CreateWAV(JSampleFormat format, float[] samples, bool asFloat)
    {
        int bitsPerSample = asFloat ? 32 : format.BitsPerSample;
        int blockAlign = format.Channels * bitsPerSample / 8;
        int dataLength = samples.Length * bitsPerSample / 8;

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(36 + dataLength);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)(asFloat ? 3 : 1));
        writer.Write((short)format.Channels);
        writer.Write(format.SampleRate);
        writer.Write(format.SampleRate * blockAlign);
        writer.Write((short)blockAlign);
        writer.Write((short)bitsPerSample);
        writer.Write("data"u8);
        writer.Write(dataLength);

        foreach (float sample in samples)
        {
            if (asFloat)
            {
                writer.Write(sample);
                continue;
            }

            int value = SampleCalculator.FloatSampleToDenormalized(Math.Clamp(sample, -1f, 1f), bitsPerSample);
            for (int b = 0; b < bitsPerSample; b += 8)
            {
                writer.Write((byte)(value >> b));
            }
        }

        writer.Flush();
        return stream.ToArray();
    }

    public static string VersionTo3TierString(Version version)
    {
        return $"{version.Major}.{version.Minor}.{version.Build}";
    }
}
