/*
 * Jog-and-shuttle control for a loaded channel. Left-dragging pauses playback and moves a pending
 * time with the drag; releasing seeks the channel there and resumes if either play button is
 * checked. Right-dragging shuttles by scaling the channel's sample rate up to four times and
 * reversing it on the left half, and releasing restores the rate and the page's direction. Keys 1
 * and 2 set the page's mark in and out at the pending or current time, and Z toggles zoom.
 * Initialize supplies the channel, waveform and page these handlers rely on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JungleTools.Audio;
using JungleTools.Pages;
using JungleTools.Views;
using ManagedBass;
using System;

namespace JungleTools.Controls;

public partial class Scrubber : JUserControl
{
    private JWaveform? waveform;
    private RenderTargetBitmap? rtb;

    Pen p = new Pen(Brushes.White, 1);

    private ScrubberPage? page;

    /// <summary>
    /// While true, Draw and the mark keys use adjustedPlaybackTime instead of the channel position.
    /// </summary>
    private bool isAdjustingTime = false;
    private double adjustedPlaybackTime = 0;
    private double adjustStartTime;
    private Point adjustStartPoint;


    private bool doFfd = false;
    private bool doRwd = false;
    private double ffdMultiplier = 1;
    /// <summary>
    /// Sample rate captured when a shuttle starts; every shuttle speed is scaled from it, and it is
    /// restored on release.
    /// </summary>
    private double bassFForiginalRate;
    private double bassFFRate;

    public double Zoom;

    public void SetZoom(bool zoomed)
    {
        // Zoom factor passed to the waveform both for drawing and for turning drag distance into
        // time.
        Zoom = zoomed ? 1f : 0.25f;
    }

    public Scrubber()
    {
        InitializeComponent();
        // Keys are only hooked up when the main window already exists at construction.
        if (MainWindow.Instance != null)
        {
            MainWindow.Instance.KeyDown += TopLevel_KeyDown;
        }

        ffdMultiplier = 1;
        SetZoom(false);
    }

    private void TopLevel_KeyDown(object? sender, KeyEventArgs e)
    {
        if (PlaybackHandle == 0)
        {
            return;
        }

        // Keys are ignored unless tab 1 is selected.
        if (MainWindow.Instance.SelectedTab != 1)
        {
            return;
        }
        switch (e.Key)
        {
            case Key.D1:
                page!.SetMarkIn(isAdjustingTime ? adjustedPlaybackTime : PlaybackTime);
                break;
            case Key.D2:
                page!.SetMarkOut(isAdjustingTime ? adjustedPlaybackTime : PlaybackTime);
                break;
            case Key.Z:
                page!.btnZoom.IsChecked = !page.btnZoom.IsChecked;
                SetZoom(page.btnZoom.IsChecked.Value);
                break;
        }
    }

    public void Initialize(int playbackHandle, JWaveform wave, ScrubberPage page)
    {
        base.Initialize(playbackHandle);

        rtb = new RenderTargetBitmap(new PixelSize(width, height));

        this.page = page;
        waveform = wave;
    }


    public override void Update(float elapsedTime)
    {
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (PlaybackHandle == 0)
        {
            return;
        }

        page!.Focus();

        var point = e.GetCurrentPoint(this);

        if (point.Properties.IsLeftButtonPressed)
        {
            // Playback pauses while jogging so the channel doesn't move away from the time being
            // chosen.
            if (page!.btnPlay.IsChecked!.Value || page.btnPlayReverse.IsChecked!.Value)
            {
                Bass.ChannelPause(PlaybackHandle);
            }
            adjustStartPoint = e.GetPosition(this);
            // The jog starts from the channel's current time, and every move is measured from
            // adjustStartTime and adjustStartPoint.
            adjustedPlaybackTime = PlaybackTime;
            adjustStartTime = adjustedPlaybackTime;
            isAdjustingTime = true;
            return;
        }

        if (point.Properties.IsRightButtonPressed)
        {
            DoFfd(point.Position, true);
        }
    }

    private void DoFfd(Point pos, bool initial = false)
    {
        if (initial)
        {
            // Only the first call of a shuttle reads the rate, so later moves scale the original
            // rate instead of compounding on the last one.
            bassFForiginalRate = Bass.ChannelGetAttribute(PlaybackHandle, ChannelAttribute.Frequency);
        }

        var middle = width / 2;

        doRwd = pos.X < middle;
        doFfd = pos.X >= middle;

        var maxMultiplier = 3;

        // Speed grows with distance from the centre in either direction. With width 800 (middle
        // 400): x 700 gives dX 300, 0.75, so 3.25x forward; x 100 gives 1 - 100/400 = 0.75, so
        // 3.25x in reverse; the edges reach 4x.
        var dX = pos.X - middle;

        if (dX >= 0)
        {
            var percent = dX / middle;

            ffdMultiplier = 1 + (percent * maxMultiplier);
        }
        else
        {
            var percent = 1 - ((middle + dX) / middle);

            ffdMultiplier = 1 + (percent * maxMultiplier);
        }

        bassFFRate = bassFForiginalRate * ffdMultiplier;

        Bass.ChannelSetAttribute(PlaybackHandle, ChannelAttribute.Frequency, bassFFRate);
        Bass.ChannelSetAttribute(PlaybackHandle, ChannelAttribute.ReverseDirection, doRwd ? -1 : 1);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (PlaybackHandle == 0)
        {
            return;
        }

        var point = e.GetCurrentPoint(this);

        if (isAdjustingTime)
        {
            // Only a release of the left button ends the jog; the return keeps the shuttle reset
            // below from running on the same event.
            if (!point.Properties.IsLeftButtonPressed)
            {
                isAdjustingTime = false;

                var pos = Bass.ChannelSeconds2Bytes(PlaybackHandle, adjustedPlaybackTime);

                Bass.ChannelSetPosition(PlaybackHandle, pos);

                // Resumes only if a play button is checked; otherwise the channel stays paused at
                // the new position.
                if (page!.btnPlay.IsChecked!.Value || page!.btnPlayReverse.IsChecked!.Value)
                {
                    Bass.ChannelPlay(PlaybackHandle, false);
                }
                return;
            }
        }

        if (doFfd || doRwd)
        {
            if (!point.Properties.IsRightButtonPressed)
            {
                doFfd = false;
                doRwd = false;

                ffdMultiplier = 1;

                Bass.ChannelSetAttribute(PlaybackHandle, ChannelAttribute.Frequency, bassFForiginalRate);
                // Direction goes back to what the page's reverse setting gives, not simply
                // forward.
                Bass.ChannelSetAttribute(PlaybackHandle, ChannelAttribute.ReverseDirection, page!.IsReverse ? -1 : 1);

                if (Bass.ChannelIsActive(PlaybackHandle) != PlaybackState.Playing)
                {
                    Bass.ChannelPlay(PlaybackHandle, false);
                }
            }
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (PlaybackHandle == 0)
        {
            return;
        }

        var p = e.GetPosition(this);

        if (isAdjustingTime)
        {
            // Dragging left gives a positive difference and moves time forward; GetTimeForBoxes at
            // the current zoom gives the seconds, and the sum is clamped to 0 through the
            // waveform's length.
            var diffX = (int)(adjustStartPoint.X - p.X);

            var seconds = (diffX == 0 ? 0 : waveform?.GetTimeForBoxes(diffX, Zoom)) ?? 0;

            adjustedPlaybackTime = Math.Clamp(adjustStartTime + seconds, 0, waveform!.TotalSeconds);
            return;
        }

        if (doFfd || doRwd)
        {
            DoFfd(p);
        }
    }

    public override void Draw(DrawingContext context)
    {
        if (rtb == null || waveform == null)
        {
            context.DrawRectangle(Brushes.Black, null, new Rect(0, 0, Width, Height));
            return;
        }

        waveform!.RenderToContext(context, width, height, isAdjustingTime ? adjustedPlaybackTime : PlaybackTime, page!.LinearGainAdjustment, Zoom, page!.MarkIn, page!.MarkOut);

        var centerX = width / 2;
        // Fixed yellow line at the horizontal centre, drawn over the waveform rendered for the
        // pending jog time or the playback time.
        context.DrawRectangle(Brushes.Yellow, null, new Rect(centerX, 0, 1, Height));

        if (doFfd || doRwd)
        {
            // Shuttle speed label at the top right, e.g. "-2.5x" when rewinding at 2.5 times.
            var text = new FormattedText((doRwd ? "-" : string.Empty) + ffdMultiplier.ToString("N1") + "x", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 25, Brushes.White);
            context.DrawText(text, new Point(width - 10 - text.Width, 3));
        }
    }
}
