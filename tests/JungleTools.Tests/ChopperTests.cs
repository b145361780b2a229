/*
 * Headless Avalonia tests for the sample-chopping page and its calculator. Each test runs on a new
 * class instance, so it opens its own main window, takes the page from the first tab and closes
 * the window in Dispose. Tones written to temporary folders go in through the page's Open Sample
 * path. The tests then change controls and click buttons, the display and menu entries, and check
 * label text, the source and rendered sample buffers, rendered pixels and an exported WAV. The
 * last class checks the calculator's figures without a window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JungleTools.Audio;
using JungleTools.Controls;
using JungleTools.Pages;
using JungleTools.Views;
using NAudio.Wave;
using Xunit;

namespace JungleTools.Tests;

public class ChopperTests : IDisposable
{
    /// <summary>
    /// The field initializer runs before the constructor body, so the window already exists when
    /// the page is taken from tab 0.
    /// </summary>
    private readonly MainWindow window = TestApp.ShowMainWindow();
    private readonly ChopperPage page;

    public ChopperTests()
    {
        page = TestApp.Tab<ChopperPage>(window, 0);
    }

    public void Dispose() => window.Close();

    private string Text(string name) => page.FindControl<Label>(name)!.Content!.ToString()!;
    private T Find<T>(string name) where T : Control => page.FindControl<T>(name)!;

    private void Open(string file)
    {
        TestApp.Open(page, file, "Open Sample");
        TestApp.Frame(window);
    }

    [AvaloniaFact]
    public void OpenSampleShowsItsInfoAndFigures()
    {
        Open(TestApp.WriteTone(Path.Combine(TestApp.TempFolder(), "loop.wav"), 2));

        Assert.True(page.IsSampleLoaded);
        Assert.Equal("2", Text("lblChannels"));
        Assert.Equal("16", Text("lblBitDepth"));
        Assert.Equal("44100", Text("lblSampleRate"));
        // A 2-second stereo tone at 44100 Hz has 88,200 frames, and one 4/4 bar over 2 s is 4
        // beats in 2 s, which is 120 BPM.
        Assert.Equal("88,200", Text("lblTotalSamples"));
        Assert.Equal("2.000s", Text("lblLengthSeconds"));
        Assert.Equal("120", Text("lblCalculatedBPM"));
        // Both figures fit a 165 BPM target: 12·log2(165/120) ≈ +5.51 semitones and 120/165 ≈
        // 72.727%.
        Assert.Equal("+5.51 semitones", Text("lblPitchShiftResult"));
        Assert.Equal("72.727%", Text("lblTimeStretchResult"));
        Assert.Equal("2.00 seconds", Text("lblLengthSelectedSeconds"));
        Assert.Equal("88,200", Text("lblPlaybackSamples"));
        // With no pitch, gain or bar changes, the rendered buffer equals the source.
        Assert.Equal(page.sample!.Samples, page.sample.SamplesFX);
    }

    [AvaloniaFact]
    public void AnUnreadableFileLeavesThePageWithoutASample()
    {
        var file = Path.Combine(TestApp.TempFolder(), "text.wav");
        File.WriteAllText(file, "not a sound at all");

        Open(file);

        Assert.False(page.IsSampleLoaded);
        Assert.Equal("---", Text("lblChannels"));
    }

    [AvaloniaFact]
    public void EveryChannelOfTheWaveformIsDrawn()
    {
        var sample = new JSample(TestApp.WriteTone(Path.Combine(TestApp.TempFolder(), "loop.wav"), 0.5));
        using var bitmap = new RenderTargetBitmap(new PixelSize(200, 100));

        new JWaveform(sample, 200).RenderToTarget(bitmap);

        // Each band is 50 px high; the tone reaches a quarter of the left band and half of the right.
        Assert.True(IsDrawn(bitmap, 100, 25 - 6));
        Assert.False(IsDrawn(bitmap, 100, 25 - 12));
        Assert.True(IsDrawn(bitmap, 100, 75 - 12));
    }

    private static byte[] Pixels(Bitmap bitmap, PixelRect rect)
    {
        // Each pixel takes four bytes. CopyPixels writes through a raw pointer, so the array stays
        // pinned by fixed while it writes, with a stride of one row of the rectangle.
        var pixels = new byte[rect.Width * rect.Height * 4];
        unsafe
        {
            fixed (byte* p = pixels)
                bitmap.CopyPixels(rect, (IntPtr)p, pixels.Length, rect.Width * 4);
        }
        return pixels;
    }

    /// <summary>
    /// Bytes 0 and 2 hold red in either RGBA or BGRA order, so the larger of the two finds red
    /// whatever the layout; a value above 100 counts as drawn.
    /// </summary>
    private static bool IsDrawn(Bitmap bitmap, int x, int y) => Pixels(bitmap, new PixelRect(x, y, 1, 1)) is var px && Math.Max(px[0], px[2]) > 100; // red over black

    /// <summary>A yellow line across the display's row at half its height.</summary>
    private bool HasPlayhead()
    {
        var display = Find<ChopperDisplay>("looperDisplay");
        var origin = display.TranslatePoint(new Point(1, 164), window)!.Value;
        var row = Pixels(window.CaptureRenderedFrame()!, new PixelRect((int)origin.X, (int)origin.Y, 598, 1));
        // Yellow in RGBA or BGRA: green and red full, blue none.
        return row.Chunk(4).Any(px => px[1] > 200 && Math.Min(px[0], px[2]) < 80 && Math.Max(px[0], px[2]) > 200);
    }

    [AvaloniaFact]
    public void PrevAndNextStepThroughTheFolderAndWrap()
    {
        var folder = TestApp.TempFolder();
        foreach (var name in new[] { "a.wav", "b.wav", "c.wav" })
            TestApp.WriteTone(Path.Combine(folder, name), 0.2);
        // notes.txt has no supported extension, so the folder list holds only the three tones,
        // sorted a, b, c, and b is 2 of 3.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "");

        Open(Path.Combine(folder, "b.wav"));
        Assert.Equal("2 / 3", Text("lblFileIndex"));

        TestApp.Click(window, Find<Button>("btnFileNext"));
        Assert.Equal("3 / 3", Text("lblFileIndex"));
        Assert.Equal(Path.Combine(folder, "c.wav"), Find<TextBox>("txtLoopFile").Text);

        // From the last file Next wraps to the first, and further down Prev wraps from the first
        // back to the last.
        TestApp.Click(window, Find<Button>("btnFileNext"));
        Assert.Equal("1 / 3", Text("lblFileIndex"));

        TestApp.Click(window, Find<Button>("btnFilePrev"));
        Assert.Equal("3 / 3", Text("lblFileIndex"));
        Assert.True(page.IsSampleLoaded);
    }

    [AvaloniaFact]
    public void TheSettingsRecalculateAndRenderAgain()
    {
        Open(TestApp.WriteTone(Path.Combine(TestApp.TempFolder(), "loop.wav"), 2));

        Find<NumericUpDown>("numPitch").Value = 12;
        // Twelve semitones double the rate, so 88,200 frames play as 44,100. The bar then lasts 1
        // s and its 4 beats give 240 BPM. SamplesFX holds 44,100 stereo frames, which is 88,200
        // values, and the range allows a little resampling loss.
        Assert.Equal("44,100", Text("lblPlaybackSamples"));
        Assert.Equal("240", Text("lblCalculatedBPM"));
        Assert.Equal("1.00 seconds", Text("lblLengthSelectedSeconds"));
        Assert.InRange(page.sample!.SamplesFX.Length, 88100, 88200);

        Find<NumericUpDown>("numPitch").Value = 0;
        Find<NumericUpDown>("numGain").Value = 6;
        // +6 dB is a gain of about 1.995, so the peak roughly doubles within the 0.01 tolerance.
        Assert.Equal(2 * page.sample.Samples.Max(), page.sample.SamplesFX.Max(), 0.01);

        Find<NumericUpDown>("numMeasures").Value = 2;
        Assert.Equal("240", Text("lblCalculatedBPM"));
        // Two bars over the 2 s tone last 1 s each, still 4 beats a second and so 240 BPM; pitch 0
        // gives back all 88,200 frames.
        Assert.Equal("88,200", Text("lblPlaybackSamples"));
        Assert.Equal(2, page.MeasureSelection!.Length);

        Find<ComboBox>("comboBeat").SelectedIndex = 1; // 3/4: each bar is three quarters of a 4/4 bar
        Assert.Equal("180", Text("lblCalculatedBPM"));

        Find<NumericUpDown>("numOverrideBPM").Value = 120;
        Find<NumericUpDown>("numTargetBPM").Value = 240;
        // Going from the 120 override to a 240 target doubles the tempo: 12·log2(2) = +12
        // semitones, and 120/240 = 50% stretch.
        Assert.Equal("+12 semitones", Text("lblPitchShiftResult"));
        Assert.Equal("50%", Text("lblTimeStretchResult"));

        // Emptied boxes: no override, and the bars in use stay and can still be clicked.
        Find<NumericUpDown>("numOverrideBPM").Value = null;
        // Without the override, the 180 BPM of the two 3/4 bars is used: 12·log2(240/180) ≈ +4.98.
        Assert.Equal("+4.98 semitones", Text("lblPitchShiftResult"));
        Find<NumericUpDown>("numTargetBPM").Value = null;
        Find<NumericUpDown>("numMeasures").Value = null;
        Assert.Equal("180", Text("lblCalculatedBPM"));
        // x 100 lies in the first of the two bars, so the click drops that bar.
        TestApp.Click(window, Find<ChopperDisplay>("looperDisplay"), new Point(100, 100));
        Assert.Equal(new[] { false, true }, page.MeasureSelection);
    }

    [AvaloniaFact]
    public void ClickingAMeasureDropsItAndTakesItBack()
    {
        Open(TestApp.WriteTone(Path.Combine(TestApp.TempFolder(), "loop.wav"), 2));
        Find<NumericUpDown>("numMeasures").Value = 2;
        var display = Find<ChopperDisplay>("looperDisplay");

        TestApp.Click(window, display, new Point(100, 100));

        Assert.Equal(new[] { false, true }, page.MeasureSelection);
        // One 1-second bar is left, 44,100 frames. Its first value sits at index 88,200 of the
        // interleaved source, which is 44,100 frames × 2 channels.
        Assert.Equal("44,100", Text("lblPlaybackSamples"));
        Assert.Equal("1.00 seconds", Text("lblLengthSelectedSeconds"));
        // Only the second bar is kept.
        Assert.Equal(page.sample!.Samples[88200..], page.sample.SamplesFX);

        TestApp.Click(window, display, new Point(100, 100));
        Assert.Equal(new[] { true, true }, page.MeasureSelection);
        Assert.Equal("88,200", Text("lblPlaybackSamples"));
    }

    [AvaloniaFact]
    public void PlayRunsThePlayheadAndMeterAndUnchecksAtTheEnd()
    {
        Open(TestApp.WriteTone(Path.Combine(TestApp.TempFolder(), "loop.wav"), 2));
        var play = Find<ToggleButton>("btnPlaySample");
        var meter = Find<VUMeter>("vuMeter");

        TestApp.Click(window, play);

        Assert.True(page.sample!.IsPlaying);
        Assert.True(HasPlayhead());
        // The meter and the toggle change only as playback runs, so they are polled; the toggle
        // unchecks when the 2 s tone ends.
        Assert.True(TestApp.WaitFor(window, () => meter.dBLeft > -20));
        Assert.True(TestApp.WaitFor(window, () => play.IsChecked == false));
        Assert.False(page.sample.IsPlaying);

        // With Loop it goes on past the end.
        TestApp.Click(window, Find<CheckBox>("chkLooped"));
        TestApp.Click(window, play);
        // With Loop on, the sample should still be playing when the wait gives up, so a false
        // result passes the test.
        Assert.False(TestApp.WaitFor(window, () => !page.sample.IsPlaying, 1));
        TestApp.Click(window, play);
        Assert.False(page.sample.IsPlaying);
    }

    [AvaloniaFact]
    public void CountdownComesBeforePlaybackAndPlayCancelsIt()
    {
        Open(TestApp.WriteTone(Path.Combine(TestApp.TempFolder(), "loop.wav"), 0.5));
        var play = Find<ToggleButton>("btnPlaySample");
        TestApp.Click(window, Find<CheckBox>("chkCountdown"));

        TestApp.Click(window, play);
        // With the countdown on, a click on play starts the countdown instead of playback, and a
        // second click while it runs cancels it.
        Assert.True(page.Countdown.IsActive);
        TestApp.Click(window, play);
        Assert.False(page.Countdown.IsActive);

        var started = DateTime.Now;
        TestApp.Click(window, play);
        Assert.True(TestApp.WaitFor(window, () => page.sample!.IsPlaying));
        Assert.InRange((DateTime.Now - started).TotalSeconds, 3.3, 5);
    }

    [AvaloniaFact]
    public void ReverseAndHqInterpolationRenderAgain()
    {
        Open(TestApp.WriteTone(Path.Combine(TestApp.TempFolder(), "loop.wav"), 1));
        var forward = page.sample!.Samples;

        TestApp.Menu(page, "Reverse");
        // Reversing flips the frame order but keeps each frame's channel order, so the source's
        // last frame (two interleaved values) becomes the first.
        Assert.Equal(forward[^2..], page.sample.Samples[..2]);
        Assert.Equal(page.sample.Samples, page.sample.SamplesFX);

        // The HQ entry is the flyout's last menu item. Its icon's visibility shows whether the
        // option is on, so the first toggle here turns it off.
        var hq = ((MenuFlyout)page.Resources["MenuFlyout"]!).Items.OfType<MenuItem>().Last();
        TestApp.Menu(page, "HQ Interpolation");
        Assert.False(((Avalonia.Controls.Shapes.Path)hq.Icon!).IsVisible);
        Find<NumericUpDown>("numPitch").Value = 12;
        // With HQ off, +12 semitones halve the 1 s tone to 22,050 stereo frames, or 44,100 values,
        // and the range allows slight loss.
        Assert.InRange(page.sample.SamplesFX.Length, 44000, 44100);
        TestApp.Menu(page, "HQ Interpolation");
        Assert.True(((Avalonia.Controls.Shapes.Path)hq.Icon!).IsVisible);
    }

    [AvaloniaFact]
    public void ExportWritesTheRenderedChopAsWav()
    {
        var folder = TestApp.TempFolder();
        Open(TestApp.WriteTone(Path.Combine(folder, "loop.wav"), 1));
        Find<NumericUpDown>("numMeasures").Value = 2;
        // The click changes the bar selection before export, so the file holds the rendered chop
        // rather than the whole tone.
        TestApp.Click(window, Find<ChopperDisplay>("looperDisplay"), new Point(500, 100));
        var exported = Path.Combine(folder, "chop.wav");

        TestApp.Open(page, exported, "Export WAV");

        using var reader = new WaveFileReader(exported);
        Assert.Equal(2, reader.WaveFormat.Channels);
        Assert.Equal(44100, reader.WaveFormat.SampleRate);
        Assert.Equal(16, reader.WaveFormat.BitsPerSample);
        // 16-bit stereo at 44,100 Hz comes to 44,100 × 2 channels × 2 bytes a second.
        Assert.Equal(44100 * 4, reader.WaveFormat.AverageBytesPerSecond);
        // NAudio's SampleCount counts frames, so it is half of the interleaved SamplesFX length.
        Assert.Equal(page.sample!.SamplesFX.Length / 2, reader.SampleCount);
        var samples = new float[page.sample.SamplesFX.Length];
        reader.ToSampleProvider().Read(samples);
        for (int i = 0; i < samples.Length; i += 997)
            Assert.Equal(page.sample.SamplesFX[i], samples[i], 0.0001);
    }
}

public class SampleCalculatorTests
{
    [Fact]
    public void TheCalculatorsFiguresForBpmPitchAndStretch()
    {
        Assert.Equal(120, SampleCalculator.BPMFromSampleCount(44100, 88200, 1, 1.0));
        Assert.Equal(12, SampleCalculator.TargetBPMBySemitones(120, 240));
        Assert.Equal(-12, SampleCalculator.TargetBPMBySemitones(120, 60));
        // The 60 is a percentage: 120 BPM played in 60% of its length gives 120/0.6 = 200 BPM.
        Assert.Equal(200, SampleCalculator.TargetBPMByTimeStretch(120, 60));
        Assert.Equal(88200, SampleCalculator.PitchShiftedSampleRate(44100, 12));
        // The result fits 88,200 × 44,100 / 88,200 = 44,100.
        Assert.Equal(44100, SampleCalculator.PitchShiftedSampleCount(88200, 44100, 88200));
    }
}
