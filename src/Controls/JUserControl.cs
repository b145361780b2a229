using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ManagedBass;

namespace JungleTools.Controls;

/// <summary>
/// This is the JUserControl that serves as a base class for controls it has the virtual 
/// functions Initialize, Update, and Draw.
/// </summary>
public class JUserControl : UserControl
{
    public int PlaybackHandle { get; internal set; }
    internal TimeSpan ElapsedTime;
    DateTime prevTime;
    internal int width;
    internal int height;
    
    /// <summary>
    /// The default constructor for this user control.
    /// </summary>
    public JUserControl()
    { }

    /// <summary>
    /// This overriden Arrange will store the bounds of the control.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        Size size = base.ArrangeOverride(finalSize);
        // The arranged size is cast to int, so fractional pixels are dropped. For example, a width
        // of 120.7 is stored as 120.
        width = (int)size.Width;
        height = (int)size.Height;

        return size;
    }
    internal double PlaybackTime
    {
        get
        {
            // A handle of zero means no channel has been set, so this returns zero instead of
            // asking BASS about a missing channel.
            if (PlaybackHandle == 0) { return 0; }
            long b = Bass.ChannelGetPosition(PlaybackHandle, PositionFlags.Bytes);
            // BASS reports the position in bytes, and this converts it to seconds using that
            // channel's own format.
            return Bass.ChannelBytes2Seconds(PlaybackHandle, b);
        }
    }
    internal double PlaybackPercent
    {
        get
        {
            if (PlaybackHandle == 0) { return 0; }
            long b = Bass.ChannelGetPosition(PlaybackHandle, PositionFlags.Bytes);
            return (double)b / Bass.ChannelGetLength(PlaybackHandle, PositionFlags.Bytes);
        }
    }

    /// <summary>
    /// Each frame: Update with the seconds since the last frame, then Draw, then ask for the next
    /// frame.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        DateTime now = DateTime.Now;
        ElapsedTime = prevTime == default ? TimeSpan.Zero : now - prevTime;
        prevTime = now;

        Update((float)ElapsedTime.TotalSeconds);
        Draw(context);

        TopLevel.GetTopLevel(this)?.RequestAnimationFrame(_ => InvalidateVisual());
    }

    /// <summary>
    /// This function will be called when its time to initialize and load anything that we need
    /// before we try to load and display anything in this control.
    /// </summary>
    public virtual void Initialize(int playbackHandle)
    {
        // Derived controls that override this should call the base version, or PlaybackHandle
        // stays zero and the playback properties return zero.
        PlaybackHandle = playbackHandle;
    }

    /// <summary>
    /// This function will be called to update the control.
    /// </summary>
    public virtual void Update(float elapsedTime)
    {

    }

    /// <summary>
    /// This function will be called when its time to draw to the screen.
    /// </summary>
    public virtual void Draw(DrawingContext context)
    {

    }
}
