/*
 * Full-length mono overview of a waveform that seeks the channel when pressed or dragged across.
 * Initialize converts the waveform to mono and renders it once into a bitmap, which Draw stretches
 * over the control with a yellow playhead at the playback fraction. A press starts seeking and
 * remembers whether the channel was playing; moves keep seeking, and release restarts playback if
 * it had been playing and no longer is.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JungleTools.Audio;
using ManagedBass;
using System;

namespace JungleTools.Controls;

public partial class ScrubberOverview : JUserControl
{
    private JWaveform? waveform;
    private RenderTargetBitmap? rtb;

    Pen p = new Pen(Brushes.White, 1);

    private bool isAdjusting = false;

    private bool wasPlaying;

    public ScrubberOverview()
    {
        InitializeComponent();
    }

    public void Initialize(int playbackHandle, JWaveform wave)
    {
        base.Initialize(playbackHandle);

        rtb = new RenderTargetBitmap(new PixelSize(width, height));

        waveform = JWaveform.MonoFromNormal(wave);

        waveform.RenderToTarget(rtb);
    }

    public override void Update(float elapsedTime)
    {
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        isAdjusting = true;

        // Taken before the first seek, so release can tell whether to restart the channel.
        wasPlaying = Bass.ChannelIsActive(PlaybackHandle) == PlaybackState.Playing ? true : false;

        var p = e.GetPosition(this);
        SetPosition(p);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        isAdjusting = false;

        if (wasPlaying && Bass.ChannelIsActive(PlaybackHandle) != PlaybackState.Playing)
        {
            Bass.ChannelPlay(PlaybackHandle);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        var p = e.GetPosition(this);


        SetPosition(p);
    }

    private void SetPosition(Point p)
    {
        // Moves without a held press do nothing.
        if (!isAdjusting || PlaybackHandle == 0) return;

        // Maps x linearly onto the length, clamped to the control: width 500, x 125 and 200
        // seconds give 50 seconds.
        var seconds = Math.Clamp(p.X, 0, Width) / Width * waveform!.TotalSeconds;

        var pos = Bass.ChannelSeconds2Bytes(PlaybackHandle, seconds);

        Bass.ChannelSetPosition(PlaybackHandle, pos);
    }

    public override void Draw(DrawingContext context)
    {
        if (rtb == null)
        {
            context.DrawRectangle(Brushes.Black, null, new Rect(0, 0, Width, Height));
            return;
        }

        context.DrawImage(rtb, new Rect(0, 0, width, height));


        // Scaling by Width - 1 puts the playhead for the very end on the last visible pixel.
        var x = (int)(waveform!.GetPlaybackPercent(PlaybackTime) * (Width - 1));

        context.DrawRectangle(Brushes.Yellow, null, new Rect(x, 0, 1, Height));
    }
}
