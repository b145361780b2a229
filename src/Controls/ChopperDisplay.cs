/*
 * Shows a sample's waveform split into equal measure columns, lets a click toggle each column in
 * the page's MeasureSelection, and draws a playhead that moves through the selected columns only.
 * Initialize must run first: it stores the page, allocates the bitmap at the control's width and
 * height, and renders the waveform into it, and until then Draw fills black. Update works out the
 * playhead pixel from the channel position and keeps the page's play button in step with the
 * channel state. Draw layers the bitmap, measure lines, dimmed unselected columns and the
 * playhead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JungleTools.Audio;
using JungleTools.Pages;
using JungleTools.Views;
using ManagedBass;

namespace JungleTools.Controls;

public partial class ChopperDisplay : JUserControl
{
    private JWaveform? waveform;
    private RenderTargetBitmap? rtb;

    Pen p = new Pen(Brushes.White, 1);

    private ChopperPage? looperPage;
    private int playbackPosition = 0;

    /// <summary>
    /// Mostly opaque black (alpha 200), laid over unselected measures so they read as dimmed.
    /// </summary>
    SolidColorBrush darkenMeasureBrush = new SolidColorBrush(new Color(200, 0, 0, 0));

    public ChopperDisplay()
    {
        InitializeComponent();
    }

    public void Initialize(JWaveform waveform, ChopperPage page)
    {
        this.looperPage = page;

        rtb = new RenderTargetBitmap(new PixelSize(width, height));

        this.waveform = waveform;
        RenderWaveform();
    }

    public void SetPlaybackHandle(int playbackHandle)
    {
        base.Initialize(playbackHandle);
    }

    /// <summary>
    /// Redraws the waveform into the existing bitmap with the given linear gain, so Initialize must
    /// have created the bitmap and set the waveform first.
    /// </summary>
    public void RenderWaveform(float linearGainAdjustment = 1)
    {
        waveform!.RenderToTarget(rtb!, linearGainAdjustment);
    }

    public override void Update(float elapsedTime)
    {
        // Reset on every tick, so a stopped or unbound channel leaves 0, which Draw treats as no
        // playhead.
        playbackPosition = 0;

        if (PlaybackHandle == 0)
        {
            return;
        }

        if (Bass.ChannelIsActive(PlaybackHandle) == PlaybackState.Playing)
        {
            var measureInSeconds = looperPage!.SamplesPerMeasure / (double)waveform!.Frequency;
            var position = PlaybackTime;

            // Whole measures played so far, counted only across selected measures, since playback
            // runs through them back to back.
            var measure = (int)(position / measureInSeconds);

            var subdivisionProgress = (position - (measureInSeconds * measure)) / measureInSeconds;

            var subdivisionPixels = width / looperPage!.MeasureSelection.Length;

            var currentSubdivision = 0;
            // Walks the columns, adding one column width for each column passed, and counts only
            // selected ones until the count equals measure. E.g. width 400, selection [on, off,
            // on, on], measure 1, progress 0.5: columns 0 and 1 add 200, column 2 breaks, and 50
            // more gives pixel 250, halfway through the second selected column.
            for (int i = 0; i < looperPage!.MeasureSelection.Length; i++)
            {
                if (looperPage!.MeasureSelection[i])
                {
                    if (currentSubdivision == measure)
                    {
                        break;
                    }
                    currentSubdivision++;
                }
                playbackPosition += subdivisionPixels;
            }

            playbackPosition += (int)(subdivisionProgress * subdivisionPixels);

            // Checks the button through the UI dispatcher when the channel is playing but the
            // button is not.
            if (!looperPage.btnPlaySample.IsChecked!.Value)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    looperPage!.btnPlaySample.IsChecked = true;
                });
            }
        }
        else
        {
            // The button is left checked while the page's countdown is active, even though the
            // channel is not playing.
            if (looperPage!.btnPlaySample.IsChecked!.Value && !looperPage.Countdown!.IsActive)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    looperPage.btnPlaySample.IsChecked = false;
                });
            }
        }
    }


    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (looperPage == null || !looperPage.IsSampleLoaded)
        {
            return;
        }

        var p = e.GetPosition(this);

        // Column width here uses the page's measure count when it has a value, else the selection
        // length; the index is range-checked before the toggle.
        var measureWidth = (int)(width / (double)(looperPage.numMeasures.Value ?? looperPage.MeasureSelection!.Length));

        var measure = (int)(p.X / measureWidth);

        if (measure < 0 || measure >= looperPage.MeasureSelection.Length)
        {
            return;
        }

        looperPage!.MeasureSelection[measure] = !looperPage!.MeasureSelection[measure];
        // Lets the page recompute from the changed selection.
        looperPage!.UpdateCalculations();
    }

    public override void Draw(DrawingContext context)
    {
        if (rtb == null)
        {
            context.DrawRectangle(Brushes.Black, null, new Rect(0, 0, Width, Height));
            return;
        }

        context.DrawImage(rtb, new Rect(0, 0, width, height));

        var measureWidth = width / looperPage!.MeasureSelection.Length;
        for (int i = 0; i < looperPage!.MeasureSelection.Length; i++)
        {
            context.DrawRectangle(Brushes.White, null, new Rect(measureWidth * i, 0, 1, height));
        }

        context.DrawRectangle(Brushes.White, null, new Rect(width - 1, 0, 1, height));

        // Dimming is drawn before the borders of selected columns, so those borders stay white
        // even beside a dimmed neighbour.
        for (int i = 0; i < looperPage!.MeasureSelection.Length; i++)
        {
            if (!looperPage!.MeasureSelection[i])
            {
                context.DrawRectangle(darkenMeasureBrush, null, new Rect(i * measureWidth, 0, measureWidth, height));
            }
        }
        for (int i = 0; i < looperPage!.MeasureSelection.Length; i++)
        {
            if (looperPage!.MeasureSelection[i])
            {
                context.DrawRectangle(Brushes.White, null, new Rect(measureWidth * i, 0, 1, height));
                context.DrawRectangle(Brushes.White, null, new Rect((measureWidth * i) + measureWidth, 0, 1, height));
            }
        }

        // Zero means no playhead this frame.
        if (playbackPosition > 0)
        {
            context.DrawRectangle(Brushes.Yellow, null, new Rect(playbackPosition, 0, 1, height));
        }
    }
}
