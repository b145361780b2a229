/*
 * Loads an audio sample from a chosen file, or takes one handed over from the scrubber, and shows
 * its format. It then derives the pitch-shifted rate and length, the samples per measure, the BPM
 * and the target shifts from the numeric controls. Nearly every control handler goes through
 * UpdateCalculations, which stops playback, re-renders the processed sample and resumes only if it
 * was playing. The isLoading flag makes those handlers return early while ProcessFile resets the
 * controls. Playback starts either directly or through the countdown, whose callback is
 * StartPlayback. Previous and next walk the directory's file list, wrapping at both ends.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using JungleTools.Audio;
using JungleTools.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using ManagedBass;

namespace JungleTools.Pages;

public partial class ChopperPage : UserControl
{
    /// <summary>
    /// Constructed with StartPlayback as its callback; Reset cancels a pending start.
    /// </summary>
    public JCountdown Countdown;

    /// <summary>
    /// True while ProcessFile resets controls, so the change handlers those resets fire do not
    /// recalculate against half-set values.
    /// </summary>
    private bool isLoading = false;
    /// <summary>
    /// Null for a scrubber chop, so File.Exists fails and ProcessFile relies on useScrubberCopy.
    /// </summary>
    private string? fileSelected;
    private string rootDirectory;
    /// <summary>
    /// Together with currentIndex, drives prev/next stepping and the "n / count" label.
    /// </summary>
    private List<string> filesInDirectory = new();
    private int currentIndex = 0;

    public JSample? sample = null;

    /// <summary>
    /// One flag per measure; a true entry includes that measure in the rendered playback.
    /// </summary>
    public bool[]? MeasureSelection;

    /// <summary>
    /// Integer division of the pitched sample count, so any remainder samples are dropped.
    /// </summary>
    public int SamplesPerMeasure;

    private int measuresToPlayback = 0;
    private double calculatedBPM = 0.0;

    private int pitchedSampleRate = 0;
    private int pitchedSampleCount = 0;

    private bool UseHQInterpolation = true;
    private bool IsReverse = false;

    public bool IsSampleLoaded
    {
        get
        {
            if (sample == null || !sample.IsValid) return false;
            return true;
        }
    }

    public ChopperPage()
    {
        InitializeComponent();

        Countdown = new(StartPlayback);
    }

    /// <summary>
    /// Unchecks the play toggle too, so the button matches the stopped state whatever triggered the
    /// stop.
    /// </summary>
    private void StopPlayback()
    {
        btnPlaySample.IsChecked = false;

        if (sample is not null)
        {
            sample.Stop();
        }
    }

    /// <summary>
    /// A zero handle is treated as no playback, and the display and meter are left untouched.
    /// </summary>
    private void StartPlayback()
    {
        int hSample = sample.Play(chkLooped.IsChecked.Value);
        if (hSample != 0)
        {
            looperDisplay.SetPlaybackHandle(hSample);

            vuMeter.Initialize(hSample);
        }
    }

    /// <summary>
    /// The page takes over scrubberSample and disposes any previous sample first. Clearing the file
    /// list makes prev/next return early and sets the label to "1 / 0".
    /// </summary>
    public void ProcessScrubberFile(JSample scrubberSample)
    {
        if (sample is not null)
        {
            sample.Dispose();
        }

        sample = scrubberSample;
        txtLoopFile.Text = "*scrubber chop*";
        fileSelected = null;
        filesInDirectory.Clear();
        currentIndex = 0;

        ProcessFile(true);
    }

    public void ProcessFile(bool useScrubberCopy = false)
    {
        // Every load starts with the whole sample as one selected measure.
        const int MEASURE_COUNT = 1;

        if (!File.Exists(fileSelected) && !useScrubberCopy) return;

        isLoading = true;
        // Index 2 maps to a beat value of 1.0 in BeatValue.
        comboBeat.SelectedIndex = 2;
        numOverrideBPM.Value = 0;
        numMeasures.Value = MEASURE_COUNT;
        numPitch.Value = 0;
        numGain.Value = 0;

        MeasureSelection = new bool[MEASURE_COUNT];
        MeasureSelection[0] = true;

        // For example, the first of five files shows "1 / 5".
        lblFileIndex.Content = (currentIndex + 1).ToString() + " / " + filesInDirectory.Count.ToString();

        if (!useScrubberCopy)
        {
            if (sample is not null)
            {
                sample.Dispose();
            }

            sample = new JSample(fileSelected);
        }
            
        if (sample.IsValid) // valid waveform
        {
            JWaveform waveform = null;

            // initialize waveform...
            if (useScrubberCopy || !Utility.BassFileTypes.Contains(sample.FileExt))
            {
                // A scrubber chop has no file path, and BASS can't read a custom type, so the
                // waveform is built from the sample itself.
                waveform = new(sample, looperDisplay.width);
            }
            else
            {
                waveform = new(fileSelected, looperDisplay.width);
            }

            // update sample meta...
            lblChannels.Content = sample.Format.Channels;
            lblBitDepth.Content = sample.Format.BitsPerSample;
            lblSampleRate.Content = sample.Format.SampleRate;
            lblTotalSamples.Content = sample.Format.SampleCountPerChannel.ToString("N0");
            // For example, 88200 samples per channel at 44100 Hz shows "2.000s".
            lblLengthSeconds.Content = ((double)sample.Format.SampleCountPerChannel / (double)sample.Format.SampleRate).ToString("N3") + "s";

            // Must be cleared before UpdateCalculations, which otherwise returns without
            // rendering.
            isLoading = false;

            UpdateCalculations();

            looperDisplay.Initialize(waveform, this);
        }
        else
        {
            isLoading = false;
            sample.Dispose();
        }
    }

    public void UpdateCalculations()
    {
        // Guards the handlers that fire before a sample exists or during a load.
        if (!IsSampleLoaded || isLoading) return;

        double PITCH_SHIFT = (double)(numPitch.Value ?? 0);

        pitchedSampleRate = SampleCalculator.PitchShiftedSampleRate(sample.Format.SampleRate, PITCH_SHIFT);
        pitchedSampleCount = SampleCalculator.PitchShiftedSampleCount(pitchedSampleRate, sample.Format.SampleRate, sample.Format.SampleCountPerChannel);

        // An empty measures box falls back to the current selection length.
        int measureCount = (int)(numMeasures.Value ?? MeasureSelection.Length);

        // resize bool array based on measure count
        if (MeasureSelection.Length != measureCount)
        {
            // A changed measure count discards earlier choices and selects every measure.
            MeasureSelection = new bool[measureCount];
            for (int i = 0; i < measureCount; i++) MeasureSelection[i] = true;
        }

        // get number of samples per measure...
        SamplesPerMeasure = pitchedSampleCount / measureCount;
        // For example, 176400 pitched samples over 4 measures gives 44100 per measure; with 3
        // measures selected, 132300 samples play.
        measuresToPlayback = 0;
        
        // calculate how many measures will be played based on boolean array selection
        for (int i = 0; i < MeasureSelection.Length; i++)
        {
            if (MeasureSelection[i])
                measuresToPlayback++;
        }

        lblPlaybackSamples.Content = (SamplesPerMeasure * measuresToPlayback).ToString("N0");
        
        // Divides by the original sample rate, not the pitched one. For example, 2 measures of
        // 44100 samples at 44100 Hz gives 2.00 seconds.
        var lengthInSeconds = Math.Round((double)(measuresToPlayback * SamplesPerMeasure) / sample.Format.SampleRate, 2);
        lblLengthSelectedSeconds.Content = lengthInSeconds.ToString("N2") + " seconds";

        // beat selection & number of measures
        calculatedBPM = SampleCalculator.BPMFromSampleCount(sample.Format.SampleRate, pitchedSampleCount, measureCount, BeatValue);

        lblCalculatedBPM.Content = calculatedBPM;

        // calc pitch shift & time stretch
        double BPM = numOverrideBPM.Value is null or 0 ? calculatedBPM : (double)numOverrideBPM.Value;
        // An override of 0 or empty means the calculated BPM is used as the source tempo.
        double targetBPMshift = SampleCalculator.TargetBPMBySemitones(BPM, (double)(numTargetBPM.Value ?? 0));
        lblPitchShiftResult.Content = (targetBPMshift >= 0 ? "+" : "") + targetBPMshift.ToString() + " semitones";

        BPM = numOverrideBPM.Value is null or 0 ? calculatedBPM : (double)numOverrideBPM.Value;
        double targetBPMstretch = SampleCalculator.TargetBPMByTimeStretch(BPM, (double)(numTargetBPM.Value ?? 0));
        lblTimeStretchResult.Content = targetBPMstretch + "%";

        // push processed sample...
        bool isPlaying = sample.IsPlaying;
        double GAIN_ADJUSTMENT = (double)(numGain.Value ?? 0);

        // Cancels a running countdown so it cannot start playback during the re-render.
        Countdown.Reset();
        StopPlayback();
        sample.RenderSampleFX(measuresToPlayback, MeasureSelection, SamplesPerMeasure, pitchedSampleRate, GAIN_ADJUSTMENT, UseHQInterpolation);

        if (isPlaying) StartPlayback();
    }

    public void btnBrowseRefClick(object sender, RoutedEventArgs e)
    {
        // The callback runs once the dialog has written the chosen path into txtLoopFile.
        Utility.OpenFileDialog(txtLoopFile, () =>
        {
            StopPlayback();

            fileSelected = txtLoopFile.Text;

            Utility.MoveCarotToEnd(txtLoopFile);

            // Kept with a trailing separator before the directory's files are listed.
            rootDirectory = Path.GetDirectoryName(fileSelected) + Path.DirectorySeparatorChar;
            filesInDirectory = Utility.GetFilesInDirectory(rootDirectory);
            currentIndex = 0;

            // find the index
            for (int i = 0; i < filesInDirectory.Count; i++)
            {
                // Uses an exact string match. If the path is not found, the index stays 0 and the
                // label counts from the first file.
                if (filesInDirectory[i] == fileSelected)
                {
                    currentIndex = i;
                }
            }

            ProcessFile();
        });
    }

    public void btnFilePrevClick(object? sender, RoutedEventArgs e)
    {
        // With one file or none there is nowhere to step.
        if (filesInDirectory.Count <= 1) return;

        StopPlayback();

        // Stepping back from the first file wraps to the last.
        if (currentIndex == 0)
            currentIndex = filesInDirectory.Count - 1;
        else
            currentIndex--;

        fileSelected = filesInDirectory[currentIndex];

        txtLoopFile.Text = fileSelected;
        txtLoopFile.CaretIndex = txtLoopFile.Text.Length;

        ProcessFile();
    }

    public void btnFileNextClick(object? sender, RoutedEventArgs e)
    {
        if (filesInDirectory.Count <= 1) return;

        StopPlayback();

        // Stepping past the last file wraps to the first.
        if (currentIndex == filesInDirectory.Count - 1)
            currentIndex = 0;
        else
            currentIndex++;

        fileSelected = filesInDirectory[currentIndex];

        txtLoopFile.Text = fileSelected;
        txtLoopFile.CaretIndex = txtLoopFile.Text.Length;

        ProcessFile();
    }

    public void btnExportClick(object? sender, RoutedEventArgs e)
    {
        if (!IsSampleLoaded) return;

        // Writes SamplesFX, the rendered measures with pitch and gain applied, not the original
        // data. FileMode.Create overwrites an existing file.
        Utility.SaveFileDialog((string path) =>
        {
            using FileStream fs = new(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
            var fileBytes = Utility.CreateWAV(sample.Format, sample.SamplesFX, false);
            fs.Write(fileBytes);
        });
    }

    public void chkUseHQResample(object? sender, RoutedEventArgs e)
    {
        // The flag flips before the sender check, so the setting changes even when no menu icon is
        // updated.
        UseHQInterpolation = !UseHQInterpolation;

        // show check mark...
        if (sender is not MenuItem menuItem) return;
        
        if (menuItem.Icon is Avalonia.Controls.Shapes.Path path)
        {
            // The icon's visibility mirrors the flag, acting as the check mark.
            path.IsVisible = UseHQInterpolation;
        }

        UpdateCalculations();
    }

    /// <summary>
    /// Reverses the sample data in place and rebuilds the waveform from that data, since the file
    /// on disk is unchanged.
    /// </summary>
    public void btnReverse(Object? sender, RoutedEventArgs e)
    {
        if (!IsSampleLoaded) return;

        StopPlayback();

        IsReverse = !IsReverse;
        sample.Reverse();

        JWaveform nwaveform = new(sample, looperDisplay.width);
        looperDisplay.Initialize(nwaveform, this);

        UpdateCalculations();
    }

    /// <summary>
    /// A press during a countdown cancels it instead of toggling playback.
    /// </summary>
    public void btnPlaySampleClick(object? sender, RoutedEventArgs e)
    {
        if (!IsSampleLoaded)
        {
            btnPlaySample.IsChecked = false;

            return;
        }

        if (Countdown.IsActive)
        {
            Countdown.Reset();
            return;
        }

        if (sample.IsPlaying)
        {
            StopPlayback();
        }
        else
        {
            // When the countdown box is checked, playback starts only when the countdown's
            // callback calls StartPlayback.
            if (chkCountdown.IsChecked.Value)
            {
                Countdown.Start();
            }
            else
            {
                StartPlayback();
            }
        }
    }

    private void ChkLoopedClick(object? sender, RoutedEventArgs e)
    {
        if (sample is null) return;

        // Applies the looping setting to the current sample without re-rendering it.
        sample.ToggleLoop(chkLooped.IsChecked.Value);
    }

    private void ComboBeat_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateCalculations();
    }

    private void NumPitch_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        UpdateCalculations();
    }

    private void NumGain_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        UpdateCalculations();

        // Redraws the waveform with the gain value converted by LinearGainAdjustment, after the
        // audio itself has been re-rendered.
        float GAIN_ADJUSTMENT_FLOAT = (float)SampleCalculator.LinearGainAdjustment((double)(numGain.Value ?? 0));

        looperDisplay.RenderWaveform(GAIN_ADJUSTMENT_FLOAT);
    }

    private void NumMeasures_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        UpdateCalculations();
    }

    private void NumOverrideBPM_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        UpdateCalculations();
    }

    private void NumTargetBPM_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        UpdateCalculations();
    }

    /// <summary>
    /// Maps the beat combo index to the multiplier passed to the BPM calculation. Any index not
    /// listed, including -1 when nothing is selected, falls back to 1.0.
    /// </summary>
    private double BeatValue
    {
        get
        {
            switch (comboBeat.SelectedIndex)
            {
                default: return (double)1.0;
                case 0: return (double)0.5;
                case 1: return (double)0.75;
                case 2: return (double)1.0;
                case 3: return (double)1.25;
                case 4: return (double)1.5;
                case 5: return (double)1.75;
                case 6: return (double)2.25;
                case 7: return (double)0.875;
                case 8: return (double)1.125;
                case 9: return (double)1.375;
            }
        }
    }
}
