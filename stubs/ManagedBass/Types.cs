// Stand-in for ManagedBass and the native BASS / BASS_FX libraries, which no registry serves:
// the types that JungleTools passes to and gets from Bass and BassFx, and only those.
namespace ManagedBass;

[Flags]
public enum BassFlags
{
    Default = 0,
    Loop = 1,
    Float = 2,
    Decode = 4,
    Prescan = 8,
    FxFreeSource = 16,
    FxTempoAlgorithmShannon = 32,
}

public enum ChannelAttribute { Frequency, ReverseDirection, TempoFrequency }

public enum PlaybackState { Stopped, Playing, Paused }

[Flags]
public enum SyncFlags { Position = 1, Mixtime = 2 }

public enum PositionFlags { Bytes }

public enum LevelRetrievalFlags { All }

/// <summary>ORed into StreamPutData's length: the data pushed is the last.</summary>
public enum DataFlags { End = int.MinValue }

public enum StreamProcedureType { Push }

/// <summary>Names no effect: the caller gives the volume effect's number itself.</summary>
public enum EffectType { }

public delegate void SyncProcedure(int Handle, int Channel, int Data, IntPtr User);

public struct ChannelInfo
{
    public int Channels { get; set; }
    public int Frequency { get; set; }
}

public class SampleInfo
{
    public int Channels { get; set; }
    public int Frequency { get; set; }
    /// <summary>The file's bits per sample, 0 where it has none.</summary>
    public int OriginalResolution { get; set; }
    /// <summary>In bytes of 32-bit floats.</summary>
    public int Length { get; set; }
}

public class PluginInfo
{
    public Version? Version { get; set; }
}

public class VolumeParameters
{
    /// <summary>The linear gain.</summary>
    public float fTarget;
}
