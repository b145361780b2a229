// Stand-in for ManagedBass and the native BASS library, which no registry serves: only the members
// JungleTools calls. Samples and streams hold decoded floats in memory. There is no sound device,
// so playback channels play silently: a clock thread moves their positions and fires their syncs.
using System.Diagnostics;

namespace ManagedBass;

internal class Channel
{
    public float[] Data = Array.Empty<float>(); // Interleaved
    public int Channels, Frequency, BytesPerSample = 4;
    public double Position; // In frames
    public double Rate;     // Frames a second while playing
    public int Direction = 1;
    public BassFlags Flags;
    public PlaybackState State;
    public float Gain = 1;
    public int Source;      // Freed with this channel
    public SampleData? Sample;
    public Channel? TempoSource;
    public double TempoFrequency;
    public readonly Dictionary<int, (long Bytes, SyncProcedure Proc)> Syncs = new();

    public long Frames => Data.Length / Channels;
    public int BytesPerFrame => Channels * BytesPerSample;

    /// <summary>Moves the position on by some seconds of playback and lists the syncs passed.</summary>
    public void Advance(double seconds, int handle, List<(SyncProcedure, int, int)> due)
    {
        double from = Position;
        double to = from + Direction * Rate * seconds;

        foreach (var (sync, (bytes, proc)) in Syncs)
        {
            double at = bytes / (double)BytesPerFrame;
            if (Direction > 0 ? from < at && at <= to : from > at && at >= to)
                due.Add((proc, sync, handle));
        }

        if (to < 0 || to > Frames)
        {
            if (Flags.HasFlag(BassFlags.Loop) && Frames > 0)
            {
                to -= Math.Floor(to / Frames) * Frames;
            }
            else
            {
                to = Math.Clamp(to, 0, Frames);
                State = PlaybackState.Stopped;
            }
        }
        Position = to;
    }
}

public static class Bass
{
    internal static readonly object Gate = new();
    private static readonly Dictionary<int, object> Handles = new();
    private static int lastHandle;
    private static Thread? clock;

    private record Effect(Channel Channel);

    public static Version Version => typeof(Bass).Assembly.GetName().Version!;

    /// <summary>
    /// All three arguments are ignored and this returns true on every call, where BASS opens the
    /// given output device and fails when it is already initialized.
    /// </summary>
    public static bool Init(int Device = -1, int Frequency = 44100, int Flags = 0)
    {
        lock (Gate)
        {
            if (clock == null)
            {
                clock = new Thread(Clock) { IsBackground = true, Name = "BASS stand-in clock" };
                clock.Start();
            }
        }
        return true;
    }

    public static bool Free()
    {
        lock (Gate) Handles.Clear();
        return true;
    }

    /// <summary>No native plugin loads here.</summary>
    public static int PluginLoad(string FileName) => 0;

    /// <summary>
    /// Gives an empty info whose Version is null, where BASS reports the loaded plugin's version
    /// and formats.
    /// </summary>
    public static PluginInfo PluginGetInfo(int Handle) => new();

    internal static int Add(object item)
    {
        lock (Gate)
        {
            Handles[++lastHandle] = item;
            return lastHandle;
        }
    }

    internal static T? Get<T>(int handle) where T : class
    {
        lock (Gate) return Handles.GetValueOrDefault(handle) as T;
    }

    private static void Clock()
    {
        var watch = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            Thread.Sleep(5);
            double now = watch.Elapsed.TotalSeconds;
            var due = new List<(SyncProcedure Proc, int Sync, int Handle)>();
            lock (Gate)
            {
                foreach (var (handle, item) in Handles)
                {
                    if (item is Channel { State: PlaybackState.Playing } channel)
                        channel.Advance(now - last, handle, due);
                }
            }
            last = now;

            // Called outside the lock, so that a proc may stop or move its channel.
            foreach (var (proc, sync, handle) in due)
                proc(sync, handle, 0, IntPtr.Zero);
        }
    }

    // Samples

    public static int SampleLoad(string File, long Offset, int Length, int Max, BassFlags Flags)
        => Decoder.Decode(() => System.IO.File.OpenRead(File)) is { } sample ? Add(sample) : 0;

    public static int SampleLoad(byte[] Memory, long Offset, int Length, int Max, BassFlags Flags)
        => Decoder.Decode(() => new MemoryStream(Memory, (int)Offset, Length)) is { } sample ? Add(sample) : 0;

    public static int CreateSample(int Length, int Frequency, int Channels, int Max, BassFlags Flags)
        => Add(new SampleData { Data = new float[Length / 4], Channels = Channels, Frequency = Frequency });

    public static SampleInfo? SampleGetInfo(int Handle) => Get<SampleData>(Handle) is { } sample
        ? new SampleInfo { Channels = sample.Channels, Frequency = sample.Frequency, OriginalResolution = sample.Resolution, Length = sample.Data.Length * 4 }
        : null;

    public static bool SampleGetData(int Handle, float[] Buffer)
    {
        if (Get<SampleData>(Handle) is not { } sample) return false;
        Array.Copy(sample.Data, Buffer, Math.Min(sample.Data.Length, Buffer.Length));
        return true;
    }

    public static bool SampleSetData(int Handle, float[] Buffer)
    {
        if (Get<SampleData>(Handle) is not { } sample) return false;
        Array.Copy(Buffer, sample.Data, Math.Min(sample.Data.Length, Buffer.Length));
        return true;
    }

    public static int SampleGetChannel(int Sample, BassFlags Flags) => Get<SampleData>(Sample) is { } sample
        ? Add(new Channel { Data = sample.Data, Channels = sample.Channels, Frequency = sample.Frequency, Rate = sample.Frequency, Flags = Flags, Sample = sample })
        : 0;

    /// <summary>Frees the sample and the channels playing it.</summary>
    public static bool SampleFree(int Handle)
    {
        lock (Gate)
        {
            if (Get<SampleData>(Handle) is not { } sample) return false;
            foreach (var (handle, _) in Handles.Where(item => item.Value is Channel channel && channel.Sample == sample).ToList())
                Handles.Remove(handle);
            return Handles.Remove(Handle);
        }
    }

    // Streams

    public static int CreateStream(string File, long Offset, long Length, BassFlags Flags)
        => Decoder.Decode(() => System.IO.File.OpenRead(File)) is { } sample
            ? Add(new Channel
            {
                Data = sample.Data, Channels = sample.Channels, Frequency = sample.Frequency, Rate = sample.Frequency, Flags = Flags,
                BytesPerSample = Flags.HasFlag(BassFlags.Float) ? 4 : 2,
            })
            : 0;

    public static int CreateStream(int Frequency, int Channels, BassFlags Flags, StreamProcedureType Procedure)
        => Add(new Channel { Channels = Channels, Frequency = Frequency, Rate = Frequency, Flags = Flags });

    /// <summary>Queues Length bytes of Buffer (less DataFlags.End) and returns the bytes queued.</summary>
    public static int StreamPutData(int Handle, float[] Buffer, int Length)
    {
        if (Get<Channel>(Handle) is not { } channel) return -1;
        lock (Gate)
        {
            channel.Data = [.. channel.Data, .. Buffer.AsSpan(0, (Length & ~(int)DataFlags.End) / 4)];
            return (int)((channel.Frames - (long)channel.Position) * channel.BytesPerFrame);
        }
    }

    public static bool StreamFree(int Handle)
    {
        lock (Gate)
        {
            if (Get<Channel>(Handle) is not { } channel) return false;
            Handles.Remove(channel.Source);
            return Handles.Remove(Handle);
        }
    }

    /// <summary>Reads on from the position; returns the bytes read, 0 at the end.</summary>
    public static int ChannelGetData(int Handle, float[] Buffer, int Length)
    {
        if (Get<Channel>(Handle) is not { } channel) return -1;
        lock (Gate)
        {
            // TempoFrequency counts only up to this first read, because the whole rest of the
            // source is resampled once here; BASS_FX applies a tempo-frequency change from then
            // on.
            if (channel.TempoSource is { } source)
            {
                channel.Data = Fx.BassFx.Resample(source, channel.TempoFrequency, channel.Flags.HasFlag(BassFlags.FxTempoAlgorithmShannon));
                channel.TempoSource = null;
            }

            long first = (long)channel.Position * channel.Channels;
            long count = Math.Min(Math.Min(Length / channel.BytesPerSample, Buffer.Length), channel.Data.Length - first);
            count -= count % channel.Channels;
            // At the end this stub returns 0, where BASS returns -1 with its ended error.
            if (count <= 0) return 0;

            for (int i = 0; i < count; i++)
                Buffer[i] = channel.Data[first + i] * channel.Gain;

            channel.Position += count / channel.Channels;
            return (int)count * channel.BytesPerSample;
        }
    }

    // Channels

    public static ChannelInfo ChannelGetInfo(int Handle) => Get<Channel>(Handle) is { } channel
        ? new ChannelInfo { Channels = channel.Channels, Frequency = channel.Frequency }
        : default;

    /// <summary>A decode stream is Playing while data remains.</summary>
    public static PlaybackState ChannelIsActive(int Handle)
    {
        if (Get<Channel>(Handle) is not { } channel) return PlaybackState.Stopped;
        lock (Gate)
        {
            if (channel.Flags.HasFlag(BassFlags.Decode))
                return channel.TempoSource != null || channel.Position < channel.Frames ? PlaybackState.Playing : PlaybackState.Stopped;
            return channel.State;
        }
    }

    public static bool ChannelPlay(int Handle, bool Restart = false)
    {
        if (Get<Channel>(Handle) is not { } channel || channel.Flags.HasFlag(BassFlags.Decode)) return false;
        lock (Gate)
        {
            if (Restart) channel.Position = 0;
            channel.State = PlaybackState.Playing;
        }
        return true;
    }

    /// <summary>
    /// Pausing a channel that is not playing still succeeds and marks it Paused, where BASS fails
    /// with its not-playing error.
    /// </summary>
    public static bool ChannelPause(int Handle) => SetState(Handle, PlaybackState.Paused);

    public static bool ChannelStop(int Handle) => SetState(Handle, PlaybackState.Stopped);

    private static bool SetState(int handle, PlaybackState state)
    {
        if (Get<Channel>(handle) is not { } channel) return false;
        lock (Gate) channel.State = state;
        return true;
    }

    public static long ChannelGetLength(int Handle, PositionFlags Mode = PositionFlags.Bytes)
        => Get<Channel>(Handle) is { } channel ? channel.Frames * channel.BytesPerFrame : -1;

    public static long ChannelGetPosition(int Handle, PositionFlags Mode = PositionFlags.Bytes)
        => Get<Channel>(Handle) is { } channel ? (long)channel.Position * channel.BytesPerFrame : -1;

    public static bool ChannelSetPosition(int Handle, long Position, PositionFlags Mode = PositionFlags.Bytes)
    {
        if (Get<Channel>(Handle) is not { } channel) return false;
        // A position past either end is clamped and still gives true, where BASS rejects it with
        // an invalid-position error; the position is also cut down to a whole frame.
        lock (Gate) channel.Position = Math.Clamp(Position / channel.BytesPerFrame, 0, channel.Frames);
        return true;
    }

    public static double ChannelBytes2Seconds(int Handle, long Position)
        => Get<Channel>(Handle) is { } channel ? Position / (double)channel.BytesPerFrame / channel.Frequency : -1;

    public static long ChannelSeconds2Bytes(int Handle, double Position)
        => Get<Channel>(Handle) is { } channel ? (long)(Position * channel.Frequency) * channel.BytesPerFrame : -1;

    public static double ChannelGetAttribute(int Handle, ChannelAttribute Attribute)
    {
        if (Get<Channel>(Handle) is not { } channel) return 0;
        return Attribute switch
        {
            ChannelAttribute.Frequency => channel.Rate,
            ChannelAttribute.ReverseDirection => channel.Direction,
            _ => channel.TempoFrequency,
        };
    }

    public static bool ChannelSetAttribute(int Handle, ChannelAttribute Attribute, double Value)
    {
        if (Get<Channel>(Handle) is not { } channel) return false;
        lock (Gate)
        {
            switch (Attribute)
            {
                case ChannelAttribute.Frequency: channel.Rate = Value; break;
                case ChannelAttribute.ReverseDirection: channel.Direction = Value < 0 ? -1 : 1; break;
                case ChannelAttribute.TempoFrequency: channel.TempoFrequency = Value; break;
            }
        }
        return true;
    }

    public static bool ChannelHasFlag(int Handle, BassFlags Flag) => Get<Channel>(Handle) is { } channel && channel.Flags.HasFlag(Flag);

    public static bool ChannelAddFlag(int Handle, BassFlags Flag)
    {
        if (Get<Channel>(Handle) is not { } channel) return false;
        lock (Gate) channel.Flags |= Flag;
        return true;
    }

    public static bool ChannelRemoveFlag(int Handle, BassFlags Flag)
    {
        if (Get<Channel>(Handle) is not { } channel) return false;
        lock (Gate) channel.Flags &= ~Flag;
        return true;
    }

    /// <summary>Calls Procedure on the clock thread each time playback reaches or passes Parameter bytes.</summary>
    public static int ChannelSetSync(int Handle, SyncFlags Type, long Parameter, SyncProcedure Procedure)
    {
        if (Get<Channel>(Handle) is not { } channel) return 0;
        lock (Gate)
        {
            // Type is ignored, so each sync here fires whenever the clock passes Parameter bytes
            // in the channel's direction; BASS also has end, slide and other sync types and a
            // one-time flag.
            channel.Syncs[++lastHandle] = (Parameter, Procedure);
            return lastHandle;
        }
    }

    public static bool ChannelRemoveSync(int Handle, int Sync)
    {
        if (Get<Channel>(Handle) is not { } channel) return false;
        lock (Gate) return channel.Syncs.Remove(Sync);
    }

    /// <summary>Per channel, the peak of what the channel gives over Length seconds from its position.</summary>
    public static bool ChannelGetLevel(int Handle, float[] Levels, float Length, LevelRetrievalFlags Flags)
    {
        if (Get<Channel>(Handle) is not { } channel) return false;
        lock (Gate)
        {
            Array.Clear(Levels);
            long frame = (long)channel.Position;
            for (int i = 0; i < (int)(Length * channel.Rate) && frame >= 0 && frame < channel.Frames; i++, frame += channel.Direction)
            {
                for (int c = 0; c < Math.Min(channel.Channels, Levels.Length); c++)
                    Levels[c] = Math.Max(Levels[c], Math.Abs(channel.Data[frame * channel.Channels + c] * channel.Gain));
            }
        }
        return true;
    }

    // Effects

    /// <summary>Only BASS's volume effect, number 9, is there.</summary>
    public static int ChannelSetFX(int Handle, EffectType Type, int Priority)
        => (int)Type == 9 && Get<Channel>(Handle) is { } channel ? Add(new Effect(channel)) : 0;

    public static bool FXSetParameters(int Handle, VolumeParameters Parameters)
    {
        if (Get<Effect>(Handle) is not { } effect) return false;
        // The gain jumps to fTarget at once, where BASS's volume effect fades to it over a time
        // and curve given with the target.
        lock (Gate) effect.Channel.Gain = Parameters.fTarget;
        return true;
    }
}
