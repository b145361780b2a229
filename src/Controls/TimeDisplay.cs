/*
 * Shows the channel's playback time as white text, rebuilding the formatted text only when the
 * time rounded to hundredths changes.
 */
using Avalonia;
using Avalonia.Media;
using System;

namespace JungleTools.Controls;

public partial class TimeDisplay : JUserControl
{
    private FormattedText? text;
    /// <summary>
    /// Starts at -1 so the first Update builds text for any time at or above zero.
    /// </summary>
    private double lastTime = -1;

    public TimeDisplay()
    {
        InitializeComponent();
    }

    public override void Initialize(int playabackHandle)
    {
        base.Initialize(playabackHandle);
    }

    public override void Update(float elapsedTime)
    {
        var roundedTime = Math.Round(PlaybackTime, 2);

        if (roundedTime != lastTime)
        {
            lastTime = roundedTime;

            // Text is made once per change here and reused by every Draw until the rounded time
            // moves.
            var time = Utility.SecondsToTimeFormat(roundedTime, true, true);

            text = new FormattedText(time, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 15, Brushes.White);
        }

    }

    public override void Draw(DrawingContext context)
    {
        context.DrawText(text, new Point(3, 0));
    }
}
