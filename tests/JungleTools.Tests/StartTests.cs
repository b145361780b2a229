/*
 * Checks the main window's size and its six tabs, and the computed labels of the Durator, BPM2LFO
 * and About pages. Pages that need no window are built standalone, and their labels are read
 * through the Text helper.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using JungleTools.Pages;
using Xunit;

namespace JungleTools.Tests;

public class StartTests
{
    private static string Text(UserControl page, string name) => page.FindControl<Label>(name)!.Content!.ToString()!;

    [AvaloniaFact]
    public void MainWindowOpensWithItsSixTabsAndTheirPages()
    {
        var window = TestApp.ShowMainWindow();

        // The window opens at 950 × 625.
        Assert.Equal(950, window.Width);
        Assert.Equal(625, window.Height);
        var tabs = TestApp.Find<TabControl>(window);
        Assert.Equal(["Chopper", "Scrubber", "Durator", "Kaiser", "BPM2LFO", "About"],
            tabs.Items.Cast<TabItem>().Select(tab => tab.Header!.ToString()));
        Assert.IsType<ChopperPage>(TestApp.Tab<ChopperPage>(window, 0));
        Assert.IsType<ScrubberPage>(TestApp.Tab<ScrubberPage>(window, 1));
        Assert.IsType<DurationPage>(TestApp.Tab<DurationPage>(window, 2));
        Assert.IsType<AkaiserPage>(TestApp.Tab<AkaiserPage>(window, 3));
        Assert.IsType<BPM2LFOPage>(TestApp.Tab<BPM2LFOPage>(window, 4));
        Assert.IsType<AboutPage>(TestApp.Tab<AboutPage>(window, 5));
    }

    [AvaloniaFact]
    public void DuratorSplitsTheSongIntoIntroOutroAndRemainder()
    {
        var page = new DurationPage();

        // Defaults: 120 BPM, 4/4, 120 bars, intro and outro at 15 %, patterns of 1 bar.
        Assert.Equal("04:00", Text(page, "lblSeconds"));
        // 120 bars of 4/4 at 120 BPM is 480 beats at 2 per second, which is 240 s, shown as 04:00.
        // The 16-bar intro lasts 32 s, and 120 - 16 - 16 = 88 bars take 176 s, shown as 02:56.
        Assert.Equal("16", Text(page, "lblIntroBars"));
        Assert.Equal("16", Text(page, "lblIntroPatterns"));
        Assert.Equal("00:32", Text(page, "lblIntroSeconds"));
        Assert.Equal("16", Text(page, "lblOutroBars"));
        Assert.Equal("88", Text(page, "lblRemainingBars"));
        Assert.Equal("02:56", Text(page, "lblRemainingSeconds"));

        page.FindControl<NumericUpDown>("numBarsPerPattern")!.Value = 8;
        // With 8 bars per pattern, the 16-bar intro is 2 patterns and the 88 remaining bars are
        // 11.
        Assert.Equal("2", Text(page, "lblIntroPatterns"));
        Assert.Equal("11", Text(page, "lblRemainingPatterns"));
    }

    [AvaloniaFact]
    public void Bpm2LfoGivesTheRatePerNoteLengthAndMarksItOutsideTheRange()
    {
        var page = new BPM2LFOPage();
        page.FindControl<NumericUpDown>("numBPM")!.Value = 165;

        // 165 BPM over 60 gives 2.75 Hz for a quarter note, inside the range, so the label stays
        // transparent.
        Assert.Equal("2.75", Text(page, "lblOneOverFour"));
        Assert.Equal(Brushes.Transparent, page.FindControl<Label>("lblOneOverFour")!.Background);
        // 165 BPM: 1/64 is 44.00 and 8/1 is 0.09, inside; at 60 BPM 8/1 falls under 0.08.
        Assert.Equal(Brushes.Red, page.FindControl<Label>("lblOneOverSixtyFour")!.Background);
        // At 60 BPM the longest length, 8/1, turns red.
        page.FindControl<NumericUpDown>("numBPM")!.Value = 60;
        Assert.Equal(Brushes.Red, page.FindControl<Label>("lblEightOverOne")!.Background);
    }

    [AvaloniaFact]
    public void AboutShowsTheVersions()
    {
        var window = TestApp.ShowMainWindow();
        var page = TestApp.Tab<AboutPage>(window, 5);

        Assert.StartsWith("0.72 ", Text(page, "lblVersion"));
        // The library labels use each assembly's version, cut to three parts by
        // VersionTo3TierString.
        Assert.Equal("Avalonia " + Utility.VersionTo3TierString(typeof(Avalonia.Application).Assembly.GetName().Version!), Text(page, "lblAvaVersion"));
        Assert.Equal("BASS Audio Library " + Utility.VersionTo3TierString(ManagedBass.Bass.Version), Text(page, "lblBassVersion"));
        // The plugins label must list bass_fx first.
        Assert.StartsWith("bass_fx (", Text(page, "lblPlugins"));
    }
}
