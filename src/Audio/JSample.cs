/*
 * Holds one audio clip twice: as a BASS sample for playback and as an interleaved float array for
 * editing and drawing. Constructors load from a file path, raw file bytes or float data. Formats
 * BASS can read go through a BASS sample whose data is copied into Samples, and RX2 goes to
 * Rex2Loader. Failures set IsValid to false and fill ErrorMessage instead of throwing. Play reuses
 * one channel, and RenderSampleFX rebuilds the BASS sample from a pitched, gain-adjusted,
 * measure-filtered copy of Samples.
 */
using System.Linq;
using ManagedBass;
using ManagedBass.Fx;

namespace JungleTools.Audio;

public class JSample
{
    public bool IsValid = false;
    public string FilePath;
    public string Filename;
    public string FileExt;
    public JSampleFormat Format;

    private int sampleHandle;
    private int playbackHandle;
    
    /// <summary>
    /// Frames of all channels sit side by side; stereo stores L0, R0, L1, R1.
    /// </summary>
    public float[] Samples; // Interleaved
    public float[] SamplesFX;
    private float[] measureBuffer;

    public bool IsPlaying => Bass.ChannelIsActive(playbackHandle) == PlaybackState.Playing;

    /// <summary>
    /// Seconds into the current playback channel, or 0 whenever it is not playing, including while
    /// paused.
    /// </summary>
    public double PlaybackPosition
    {
        get
        {
            if (!IsPlaying)
                return 0.0;

            long pos = Bass.ChannelGetPosition(playbackHandle);
            return Bass.ChannelBytes2Seconds(playbackHandle, pos);
        }
    }
    

    public string ErrorMessage = string.Empty;

    public JSample(string file)
    {
        FilePath = file;
        Filename = Path.GetFileName(file);
        IsValid = true;
        FileExt = Path.GetExtension(file)[1..].ToUpper();

        if (Utility.BassFileTypes.Contains(FileExt))
        {

            try
            {
                // The Float flag makes BASS hold 32-bit floats, which JSampleFormat relies on when
                // it divides the byte length by 4.
                sampleHandle = Bass.SampleLoad(FilePath, 0, 0, 1, BassFlags.Float);
                if (sampleHandle == 0)
                    throw new Exception("Unable to load sample. No sample handle returned.");

                Load(sampleHandle);
            }
            catch (Exception e)
            {
                ThrowError(e.ToString());
            }
        }
        else
        {
            LoadCustom();
        }
    }

    public JSample(ChannelInfo info, float[] stream)
    {
        IsValid = true;
        // Length is in bytes, four per float value.
        sampleHandle = Bass.CreateSample(stream.Length * 4, info.Frequency, info.Channels, 1, BassFlags.Float);

        if (sampleHandle == 0)
        {
            ThrowError("Unable to load sample. No sample handle returned");
            return;
        }

        if (!Bass.SampleSetData(sampleHandle, stream))
        {
            ThrowError("Error setting BASS sample data.");
            return;
        }

        try
        {
            Load(sampleHandle);
        }
        catch (Exception e)
        {
            ThrowError(e.ToString());
        }
        
    }

    public JSample(string fileExtension, byte[] data)
    {
        IsValid = true;
        FileExt = fileExtension.ToUpper().Trim();
        if (FileExt.StartsWith('.'))
        {
            FileExt = FileExt.Substring(1);
        }

        if (Utility.BassFileTypes.Contains(FileExt))
        {
            try
            {
                sampleHandle = Bass.SampleLoad(data, 0, data.Length, 1, BassFlags.Float);
                if (sampleHandle == 0)
                    throw new Exception("Unable to load sample. No sample handle returned");

                Load(sampleHandle);
            }
            catch (Exception e)
            {
                ThrowError(e.ToString());
            }
        }
        else
        {
            LoadCustom();
        }
    }

    /// <summary>
    /// Records the failure on this object without throwing, so callers must check IsValid.
    /// </summary>
    public void ThrowError(string message)
    {
        IsValid = false;
        ErrorMessage = message;
    }

    /// <summary>
    /// Copies every interleaved float of the BASS sample into Samples, sized from the format read
    /// off the same handle.
    /// </summary>
    private void Load(int sampleHandle)
    {
        Format = new JSampleFormat(sampleHandle);
        Samples = new float[Format.SampleCount];
        Bass.SampleGetData(sampleHandle, Samples);
    }

    private void LoadCustom()
    {
        try
        {
            if (FileExt == "RX2")
            {
                Rex2Loader.Load(this);
            }
            else
            {
                ThrowError("Unsupported format.");
            }
        }
        catch (Exception e)
        {
            ThrowError(e.ToString());
        }

    }

    /// <summary>
    /// Creates the channel once and reuses it, so a second Play restarts the same channel rather
    /// than overlapping it. The loop flag changes only when it differs from the request.
    /// </summary>
    public int Play(bool loop = false)
    {
        if (playbackHandle == 0)
        {
            playbackHandle = Bass.SampleGetChannel(sampleHandle, BassFlags.Default);
        }

        var isLooping = Bass.ChannelHasFlag(playbackHandle, BassFlags.Loop);
        
        if (loop && !isLooping)
        {
            Bass.ChannelAddFlag(playbackHandle, BassFlags.Loop);
        }
        else if (!loop && isLooping)
        {
            Bass.ChannelRemoveFlag(playbackHandle, BassFlags.Loop);
        }
        
        // Restart set to true starts playback from the beginning each time.
        Bass.ChannelPlay(playbackHandle, true);

        return playbackHandle;
    }

    /// <summary>
    /// Pauses instead of stopping; the next Play still restarts from the start.
    /// </summary>
    public void Stop()
    {
        if (IsPlaying)
        {
            Bass.ChannelPause(playbackHandle);
        }
    }

    public void ToggleLoop(bool loop)
    {
        if (!IsPlaying)
            return;

        if (loop)
        {
            Bass.ChannelAddFlag(playbackHandle, BassFlags.Loop);
        }
        else
        {
            Bass.ChannelRemoveFlag(playbackHandle, BassFlags.Loop);
        }
    }

    /// <summary>
    /// Reverses the order of frames while keeping the channel order inside each frame, so stereo
    /// L0,R0,L1,R1 becomes L1,R1,L0,R0. Only Samples changes; what Play sounds like changes only
    /// after RenderSampleFX rebuilds the BASS sample from it.
    /// </summary>
    public void Reverse()
    {
        float[] reversed = new float[Samples.Length];
        int p = 0;
        for (int i = reversed.Length - Format.Channels; i > -1; i -= Format.Channels)
        {
            for (int x = 0; x < Format.Channels; x++)
            {
                reversed[p + x] =  Samples[i + x];
            }

            p += Format.Channels;
        }

        Samples = reversed;
    }

    /// <summary>
    /// Render the samples pitched and gain adjusted, chopped up into measure slices and selecting which measures to keep.
    /// </summary>
    /// <param name="measureSelection">Which measures to retain</param>
    /// <param name="SamplesPerMeasure">How many samples per measure.</param>
    public void RenderSampleFX(int measuresToPlayback, bool[] measureSelection, int SamplesPerMeasure, int pitchedSampleRate, double gain, bool hqInterpolation)
    {
        // The old sample and its channel are released and the handle is reset, so the next Play
        // creates a channel on the rebuilt sample.
        if (sampleHandle != 0)
        {
            Bass.SampleFree(sampleHandle);
            Bass.ChannelStop(playbackHandle);
            playbackHandle = 0;
        }
            

        int streamHandle = Bass.CreateStream(Format.SampleRate, Format.Channels, BassFlags.Float | BassFlags.Decode, StreamProcedureType.Push);
        // The whole of Samples is pushed at once. The byte count is combined with the End flag, so
        // the stream ends when it runs out.
        Bass.StreamPutData(streamHandle, Samples, Samples.Length * 4 | (int)DataFlags.End);

        BassFlags flags = BassFlags.FxFreeSource | BassFlags.Decode;
        if (hqInterpolation)
            flags |= BassFlags.FxTempoAlgorithmShannon;
            
        // FxFreeSource ties the push stream's lifetime to the tempo stream, so freeing the tempo
        // stream below frees both.
        streamHandle = BassFx.TempoCreate(streamHandle, flags);
        // Changing the playback rate shifts both the pitch and the length of the rendered audio.
        Bass.ChannelSetAttribute(streamHandle, ChannelAttribute.TempoFrequency, pitchedSampleRate);

        int fxHandle = Bass.ChannelSetFX(streamHandle, BassFixes.VolumeEffect, 0);
        VolumeParameters volPars = new VolumeParameters()
        {
            fTarget = (float)SampleCalculator.LinearGainAdjustment(gain)
        };
        Bass.FXSetParameters(fxHandle, volPars);

        // Counts are in floats across all channels: 88200 frames per measure in stereo is 176400
        // floats, and with 4 measures SamplesFX holds 705600.
        int sampleCountPerMeasure = SamplesPerMeasure * Format.Channels;
        long maxSamples = sampleCountPerMeasure * measuresToPlayback;
        if (SamplesFX is null || SamplesFX.Length != maxSamples)
            SamplesFX = new float[maxSamples];
        else
            Array.Clear(SamplesFX);
        if (measureBuffer is null || measureBuffer.Length != sampleCountPerMeasure)
            measureBuffer = new float[sampleCountPerMeasure];

        int totalProcessed = 0, fxProcessed = 0;
        // Every measure is read so the stream advances, but only selected measures are packed one
        // after another. A selection of true,false,true,true yields measures 0, 2 and 3, followed
        // by zeros.
        for (int i = 0; i < measureSelection.Length; i++)
        {
            int processed = Bass.ChannelGetData(streamHandle, measureBuffer, sampleCountPerMeasure * sizeof(float));
            if (measureSelection[i])
            {
                Array.Copy(measureBuffer, 0, SamplesFX, fxProcessed, processed / sizeof(float));
                fxProcessed += processed / sizeof(float);
            }
            totalProcessed += processed / sizeof(float);
        }

        Bass.StreamFree(streamHandle);

        // The rebuilt sample uses the original rate, since the rate change is already baked into
        // SamplesFX.
        sampleHandle = Bass.CreateSample(SamplesFX.Length * 4, Format.SampleRate, Format.Channels, 1, BassFlags.Float);
        Bass.SampleSetData(sampleHandle, SamplesFX);
    }

    /// <summary>
    /// Releases the BASS sample and channel and drops the arrays so they can be collected.
    /// </summary>
    public void Dispose()
    {
        Bass.SampleFree(sampleHandle);
        Bass.ChannelStop(playbackHandle);

        Samples = null;
        SamplesFX = null;
        measureBuffer = null;
    }
}
