/*
 * Drives the Scrubber tab of a shown main window with mouse, keys and menu clicks. It checks the
 * BASS channel's position, frequency and direction, and the page's marks, labels and gain. Each
 * test opens a generated tone WAV through the menu, with the picker answering the dialog, then
 * reads the live channel through the Handle, Position and Playing helpers. Playback runs in real
 * time, so the checks poll with WaitFor, which keeps rendering frames between tries. Dispose
 * closes the window opened for the test.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using JungleTools.Controls;
using JungleTools.Pages;
using JungleTools.Views;
using ManagedBass;
using WaveFileReader = NAudio.Wave.WaveFileReader;
using Xunit;

namespace JungleTools.Tests;

public class ScrubberTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own window.
    /// </summary>
    private readonly MainWindow window = TestApp.ShowMainWindow();
    private readonly ScrubberPage page;
    private readonly string folder = TestApp.TempFolder();

    public ScrubberTests()
    {
        // Selecting tab 1 first lays out the Scrubber page so that it can be found.
        page = TestApp.Tab<ScrubberPage>(window, 1);
    }

    public void Dispose() => window.Close();

    private T Find<T>(string name) where T : Control => page.FindControl<T>(name)!;
    private string Text(string name) => Find<Label>(name).Content!.ToString()!;
    /// <summary>
    /// The handle is read on each use, so it always refers to the currently loaded channel.
    /// </summary>
    private int Handle => Find<Scrubber>("scrubber").PlaybackHandle;
    /// <summary>
    /// The byte position is converted with the channel's own format, giving seconds.
    /// </summary>
    private double Position => Bass.ChannelBytes2Seconds(Handle, Bass.ChannelGetPosition(Handle));
    private bool Playing => Bass.ChannelIsActive(Handle) == PlaybackState.Playing;

    private void Open(double seconds)
    {
        TestApp.Open(page, TestApp.WriteTone(Path.Combine(folder, "take.wav"), seconds), "Open");
        // An extra frame lets the page's labels update after the load.
        TestApp.Frame(window);
    }

    private void Seek(double seconds) => Bass.ChannelSetPosition(Handle, Bass.ChannelSeconds2Bytes(Handle, seconds));

    private void Key(Key key, PhysicalKey physical, string symbol)
    {
        // Both the press and the release are sent, then a frame runs the handlers.
        window.KeyPress(key, RawInputModifiers.None, physical, symbol);
        window.KeyRelease(key, RawInputModifiers.None, physical, symbol);
        TestApp.Frame(window);
    }

    [AvaloniaFact]
    public void OpenShowsTheFileAndMarksItWhole()
    {
        Open(3);

        Assert.NotEqual(0, Handle);
        Assert.Equal("00:00", Text("lblTimeIn"));
        Assert.Equal("00:03", Text("lblTimeOut"));
        Assert.Equal("00:03", Text("lblRecordingTime"));
        // Out starts at the file's length, 3 s, within 0.01.
        Assert.Equal(3, page.MarkOut, 0.01);
    }

    [AvaloniaFact]
    public void PlayForwardAndBackPauseAndStopAtTheEnd()
    {
        Open(4);
        var play = Find<ToggleButton>("btnPlay");
        var reverse = Find<ToggleButton>("btnPlayReverse");

        TestApp.Click(window, play);
        Assert.True(TestApp.WaitFor(window, () => Position > 0.2));
        // The left channel has amplitude 1/4, about -12 dB, so it clears -20 dB while playing.
        Assert.True(Find<VUMeter>("vuMeter").dBLeft > -20);

        TestApp.Click(window, play);
        // A second click pauses, keeping the position for the reverse run.
        Assert.Equal(PlaybackState.Paused, Bass.ChannelIsActive(Handle));
        var paused = Position;

        TestApp.Click(window, reverse);
        Assert.True(page.IsReverse);
        Assert.False(play.IsChecked);
        // Reverse runs back from the paused point, then unchecks itself at the start, leaving the
        // position under 0.05 s.
        Assert.True(TestApp.WaitFor(window, () => Position < paused - 0.1));
        Assert.True(TestApp.WaitFor(window, () => reverse.IsChecked == false));
        Assert.False(Playing);
        Assert.True(Position < 0.05);

        // Starting from 3.5 s, forward play reaches the 4 s end and releases the button.
        Seek(3.5);
        TestApp.Click(window, play);
        Assert.True(TestApp.WaitFor(window, () => play.IsChecked == false));
        Assert.False(Playing);
        Assert.True(Position > 3.95);
    }

    [AvaloniaFact]
    public void SemitonesChangeTheRateAndRecordingTimeAndDbTheGain()
    {
        Open(4);

        Find<NumericUpDown>("numPitch").Value = 12;
        // Twelve semitones double the rate: 44100 × 2^(12/12) = 88200. This halves the 4 s take to
        // 2 s.
        Assert.Equal(88200, Bass.ChannelGetAttribute(Handle, ChannelAttribute.Frequency));
        Assert.Equal("00:02", Text("lblRecordingTime"));

        Find<NumericUpDown>("numGain").Value = 6;
        // 6 dB gives a factor of 10^(6/20) ≈ 1.995, which is 2 within 0.01.
        Assert.Equal(2, page.LinearGainAdjustment, 0.01);
        TestApp.Click(window, Find<ToggleButton>("btnPlay"));
        // The left channel peaks at a quarter, -12 dB, and 6 dB more with the gain.
        Assert.True(TestApp.WaitFor(window, () => Find<VUMeter>("vuMeter").dBLeft > -7));

        // A second file plays with the semitones and dB shown.
        Open(4);
        // Pitch and gain carry over to the new file's channel without touching the controls.
        Assert.Equal(88200, Bass.ChannelGetAttribute(Handle, ChannelAttribute.Frequency));
        Assert.Equal("00:02", Text("lblRecordingTime"));
        TestApp.Click(window, Find<ToggleButton>("btnPlay"));
        Assert.True(TestApp.WaitFor(window, () => Find<VUMeter>("vuMeter").dBLeft > -7));
    }

    [AvaloniaFact]
    public void MarksAreSetByButtonsAndKeysAndKeptInOrder()
    {
        Open(4);

        Seek(1);
        // The Set In button is found by its text, since it is looked up without a name.
        TestApp.Click(window, page.GetVisualDescendants().OfType<Button>().First(button => button.Content as string == "Set In"));
        Assert.Equal(1, page.MarkIn, 0.01);
        Seek(3);
        Key(Avalonia.Input.Key.D2, PhysicalKey.Digit2, "2");
        Assert.Equal(3, page.MarkOut, 0.01);
        // The marks at 1 s and 3 s leave 2 s between them.
        Assert.Equal("00:02", Text("lblRecordingTime"));
        Seek(2);
        Key(Avalonia.Input.Key.D1, PhysicalKey.Digit1, "1");
        Assert.Equal(2, page.MarkIn, 0.01);

        // In past Out moves Out to the end; Out before In moves In to the start.
        page.SetMarkIn(9);
        // In at 9 s is clamped to the 4 s length, and Out moves with it.
        Assert.Equal((4.0, 4.0), (page.MarkIn, page.MarkOut));
        page.SetMarkOut(1);
        // Out at 1 s falls before In at 4 s, so In drops to 0.
        Assert.Equal((0.0, 1.0), (page.MarkIn, page.MarkOut));
        page.SetMarkOut(-1);
        // A negative Out is clamped to 0.
        Assert.Equal((0.0, 0.0), (page.MarkIn, page.MarkOut));

        // Keys act only while the Scrubber tab is selected.
        TestApp.Tab<ChopperPage>(window, 0);
        Seek(2);
        Key(Avalonia.Input.Key.D2, PhysicalKey.Digit2, "2");
        // Out keeps the 0 set above, because the key press is ignored on another tab.
        Assert.Equal(0, page.MarkOut);
    }

    [AvaloniaFact]
    public void OncePlaysInToOutAndLoopReturnsToIn()
    {
        Open(2);
        page.SetMarkIn(0.5);
        page.SetMarkOut(0.8);
        // Index 1 is the mode that stops at Out, and index 2 the mode that loops.
        Find<ComboBox>("cboInOut").SelectedIndex = 1;

        TestApp.Click(window, Find<ToggleButton>("btnPlay"));
        Assert.True(TestApp.WaitFor(window, () => Find<ToggleButton>("btnPlay").IsChecked == false));
        // The range allows for a small overshoot past Out at 0.8 s.
        Assert.InRange(Position, 0.79, 0.85);

        // Backwards it runs from Out to In.
        TestApp.Click(window, Find<ToggleButton>("btnPlayReverse"));
        Assert.True(TestApp.WaitFor(window, () => !Playing));
        // Reverse stops near In at 0.5 s.
        Assert.InRange(Position, 0.45, 0.51);

        Find<ComboBox>("cboInOut").SelectedIndex = 2;
        TestApp.Click(window, Find<ToggleButton>("btnPlay"));
        // The wait must time out after 1 s: still playing and never past 0.9 s means playback has
        // looped.
        Assert.False(TestApp.WaitFor(window, () => !Playing || Position > 0.9, 1));
        Assert.InRange(Position, 0.5, 0.85);
    }

    [AvaloniaFact]
    public void ZoomScrubFastForwardAndTheOverviewSeek()
    {
        Open(4);
        var scrubber = Find<Scrubber>("scrubber");

        TestApp.Click(window, Find<ToggleButton>("btnZoom"));
        // The Zoom button gives a zoom of 1. The Z key then sets 0.25 and unchecks the button.
        Assert.Equal(1, scrubber.Zoom);
        Key(Avalonia.Input.Key.Z, PhysicalKey.Z, "z");
        Assert.Equal(0.25, scrubber.Zoom);
        Assert.False(Find<ToggleButton>("btnZoom").IsChecked);

        // A left-drag of 100 px to the left scrubs 100 boxes of 1 ms, 4 to a pixel, forwards.
        var centre = scrubber.TranslatePoint(new Point(350, 150), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseMove(centre - new Point(100, 0), RawInputModifiers.LeftMouseButton);
        // A left-drag moves nothing until release. Then 100 px × 4 ms gives 0.4 s.
        Assert.Equal(0, Position);
        window.MouseUp(centre - new Point(100, 0), MouseButton.Left);
        Assert.Equal(0.4, Position, 0.01);

        // A right-drag plays faster: at three quarters of the width 2.5x, forwards.
        var right = scrubber.TranslatePoint(new Point(525, 150), window)!.Value;
        window.MouseDown(right, MouseButton.Right);
        // A right press at 525 sets 2.5 × 44100 = 110250 Hz, playing forward (1).
        Assert.Equal(44100 * 2.5, Bass.ChannelGetAttribute(Handle, ChannelAttribute.Frequency));
        Assert.Equal(1, Bass.ChannelGetAttribute(Handle, ChannelAttribute.ReverseDirection));
        window.MouseMove(scrubber.TranslatePoint(new Point(175, 150), window)!.Value, RawInputModifiers.RightMouseButton);
        // Dragging to x = 175 reverses the direction (-1).
        Assert.Equal(-1, Bass.ChannelGetAttribute(Handle, ChannelAttribute.ReverseDirection));
        window.MouseUp(right, MouseButton.Right);
        // Release restores 44100 Hz and forward play, and the channel keeps playing.
        Assert.Equal(44100, Bass.ChannelGetAttribute(Handle, ChannelAttribute.Frequency));
        Assert.Equal(1, Bass.ChannelGetAttribute(Handle, ChannelAttribute.ReverseDirection));
        Assert.True(Playing);

        Bass.ChannelPause(Handle);
        // Clicking the overview at x = 175 seeks to about 1 s, with some tolerance.
        TestApp.Click(window, Find<ScrubberOverview>("overview"), new Point(175, 25));
        Assert.InRange(Position, 0.99, 1.1);
    }

    [AvaloniaFact]
    public void CountdownComesBeforePlayback()
    {
        Open(4);
        TestApp.Click(window, Find<CheckBox>("chkCountdown"));

        TestApp.Click(window, Find<ToggleButton>("btnPlay"));

        // Right after the click the countdown is active and the channel is still silent. Playback
        // must start within WaitFor's 5 s.
        Assert.True(page.Countdown.IsActive);
        Assert.False(Playing);
        Assert.True(TestApp.WaitFor(window, () => Playing));
    }

    [AvaloniaFact]
    public void ExportRegionWritesItAsWavOrHandsItToTheChopper()
    {
        Open(3);
        page.SetMarkIn(1);
        page.SetMarkOut(2);
        var exported = Path.Combine(folder, "region.wav");

        TestApp.Open(page, exported, "Export Region", "WAV");

        using (var reader = new WaveFileReader(exported))
        {
            Assert.Equal(2, reader.WaveFormat.Channels);
            // A 1 s region at 44100 Hz holds 44100 sample frames, one per channel pair.
            Assert.Equal(44100, reader.SampleCount);
        }

        Find<NumericUpDown>("numPitch").Value = 3;
        Find<NumericUpDown>("numGain").Value = -2;
        // Handing the region to the Chopper selects tab 0 and carries the pitch and gain values
        // over.
        TestApp.Menu(page, "Export Region", "Chopper");
        TestApp.Frame(window);

        var chopper = TestApp.Find<ChopperPage>(window);
        Assert.Equal(0, TestApp.Find<TabControl>(window).SelectedIndex);
        Assert.Equal(44100, chopper.sample!.Format.SampleCountPerChannel);
        Assert.Equal(3, chopper.FindControl<NumericUpDown>("numPitch")!.Value);
        Assert.Equal(-2, chopper.FindControl<NumericUpDown>("numGain")!.Value);
    }
}
