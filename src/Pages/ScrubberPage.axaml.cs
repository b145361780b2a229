/*
 * Loads an audio file into a reversible BASS playback channel, which the user can play forward or
 * backward with pitch and gain applied and trim with in and out marks. The marked region can then
 * be decoded again from the file and saved as a WAV or sent to the Chopper page. A playbackHandle
 * of 0 means no file is loaded, and most handlers return early in that case. One end-of-play sync
 * (endSync) is removed and placed again whenever the marks, play mode, direction or start of play
 * change. The cboInOut index picks the mode: 0 plays the whole file, 1 stops at a mark, and 2 or
 * more loops between the marks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using JungleTools.Audio;
using JungleTools.Controls;
using JungleTools.Views;
using ManagedBass;
using ManagedBass.Fx;
using System;
using System.IO;
using static JungleTools.Views.MainView;

namespace JungleTools.Pages
{
    public partial class ScrubberPage : UserControl
    {
        private string fileSelected;
        public JCountdown Countdown;

        private JWaveform waveform;
        private int playbackHandle;
        private int fxHandle;

        public float LinearGainAdjustment = 1f;
        public double ShiftedSampleRate;
        public double MarkIn;
        public double MarkOut;
        public double MarkLength;
        bool resetPosition;
        public bool IsReverse;
        int endSync;

        public ScrubberPage()
        {
            InitializeComponent();
            // StartPlayback is handed to the countdown here; Play calls Countdown.Start instead of
            // StartPlayback when chkCountdown is checked.
            Countdown = new JCountdown(StartPlayback);
        }

        public void SetMarkIn(double markIn)
        {
            if (playbackHandle == 0) { return; }

            // The mark is kept within the file. If MarkIn moves past MarkOut, MarkOut is pushed to
            // the end of the file. For example, with MarkOut at 2 s, SetMarkIn(5) moves MarkOut to
            // TotalSeconds, so MarkIn <= MarkOut still holds and the call back into SetMarkOut
            // ends there.
            MarkIn = Math.Clamp(markIn, 0, waveform.TotalSeconds);
            lblTimeIn.Content = Utility.SecondsToTimeFormat(MarkIn);
            if (MarkOut < MarkIn) { SetMarkOut(waveform.TotalSeconds); }

            UpdateRecordingTime();
            UpdateSyncProcPosition();
        }

        public void SetMarkOut(double markOut)
        {
            if (playbackHandle == 0) { return; }

            MarkOut = Math.Clamp(markOut, 0, waveform.TotalSeconds);
            lblTimeOut.Content = Utility.SecondsToTimeFormat(MarkOut);
            // This mirrors SetMarkIn: an out mark before the in mark sends MarkIn back to 0.
            if (MarkIn > MarkOut) { SetMarkIn(0); }

            UpdateRecordingTime();
            UpdateSyncProcPosition();
        }

        public void UpdateRecordingTime()
        {
            // The ratio of the file rate to the shifted rate turns region length into playing
            // time. A 44100 Hz file shifted to 88200 gives 0.5, so a 4 s region lasts 2 s. A rate
            // of 0 means no pitch has been set yet, and the ratio stays 1.
            double pitchChange = ShiftedSampleRate == 0 ? 1 : (waveform.Frequency / ShiftedSampleRate);

            MarkLength = (MarkOut - MarkIn) * pitchChange;
            lblRecordingTime.Content = Utility.SecondsToTimeFormat(MarkLength);
        }

        public void StartPlayback()
        {
            // Mark modes set a flag. The next start in whole-file mode then sets the position once
            // to its own current value and clears the flag.
            if (cboInOut.SelectedIndex > 0) { resetPosition = true; }
            else if (resetPosition)
            {
                long pos = Bass.ChannelGetPosition(playbackHandle);
                Bass.ChannelSetPosition(playbackHandle, pos);
                resetPosition = false;
            }
            
            // The sync is placed again on every start, because Play removes it before pausing or
            // switching direction.
            UpdateSyncProcPosition();
            Bass.ChannelPlay(playbackHandle);
        }

        private void RemoveSync()
        {
            Bass.ChannelRemoveSync(playbackHandle, endSync);
        }

        private void UpdateSyncProcPosition()
        {
            RemoveSync();

            // In whole-file mode the sync sits one millisecond inside the end that playback is
            // heading toward, which is 0 when reversed.
            double endTime = IsReverse ? 0.001 : (waveform.TotalSeconds - 0.001);
            if (cboInOut.SelectedIndex > 0) { endTime = IsReverse ? MarkIn : MarkOut; }

            long seconds = Bass.ChannelSeconds2Bytes(playbackHandle, endTime);
            // Mixtime syncs run on the BASS mixing thread, so OnSyncProc must post UI changes to
            // the dispatcher.
            endSync = Bass.ChannelSetSync(playbackHandle, SyncFlags.Position | SyncFlags.Mixtime, seconds, OnSyncProc);
        }

        public void OnSyncProc(int handle, int channel, int data, IntPtr user)
        {
            // Modes 0 and 1 stop at the sync point and clear both play buttons. Any higher mode
            // jumps back to the starting mark for the current direction and keeps playing, which
            // makes the region loop.
            if (cboInOut.SelectedIndex < 2)
            {
                Bass.ChannelStop(channel);

                Dispatcher.UIThread.Post(() =>
                {
                    btnPlayReverse.IsChecked = false;
                    btnPlay.IsChecked = false;
                });

                return;
            }

            long seconds = Bass.ChannelSeconds2Bytes(playbackHandle, IsReverse ? MarkOut : MarkIn);
            Bass.ChannelSetPosition(playbackHandle, seconds);
        }

        JSample CreateSampleFromRegion()
        {
            if (playbackHandle == 0) { return null; }

            Bass.ChannelStop(playbackHandle);
            RemoveSync();

            // A separate forward, float decode stream reads the region straight from the file, so
            // the pitch, gain and direction of the playback channel are not part of the result.
            int handle = Bass.CreateStream(fileSelected, 0, 0, BassFlags.Decode | BassFlags.Prescan | BassFlags.Float);

            long markIn = Bass.ChannelSeconds2Bytes(handle, MarkIn);
            Bass.ChannelSetPosition(handle, markIn);

            // Example: a 44100 Hz stereo float stream uses 352800 bytes per second. A region from
            // 1 s to 3 s gives 705600 bytes, which is 176400 floats.
            long remainder = Bass.ChannelSeconds2Bytes(handle, MarkOut) - markIn;

            ChannelInfo info = Bass.ChannelGetInfo(handle);
            float[] buffer = new float[remainder / sizeof(float)];
            // The loop ends once the region is read in full, or once the stream stops being active
            // at the end of the file.
            while (remainder > 0 && Bass.ChannelIsActive(handle) == PlaybackState.Playing)
            {
                float[] chunk = new float[remainder / sizeof(float)];
                int read = (int)Bass.ChannelGetData(handle, chunk, (int)remainder);
                // Each read lands after what is already in the buffer.
                Array.Copy(chunk, 0, buffer, buffer.Length - chunk.Length, read / sizeof(float));
                remainder -= read;
            }

            Bass.StreamFree(handle);

            return new JSample(info, buffer);
        }

        public void btnBrowseRefClick(object sender, RoutedEventArgs e)
        {
            Utility.OpenFileDialog(txtSoundFile, () =>
            {
                btnPlay.IsChecked = false;
                // The previous channel is freed before a new file is opened.
                Bass.StreamFree(playbackHandle);

                fileSelected = txtSoundFile.Text;
                if (!File.Exists(fileSelected)) { return; }

                Utility.MoveCarotToEnd(txtSoundFile);

                waveform = new JWaveform(fileSelected);

                int decodeStream = Bass.CreateStream(fileSelected, 0, 0, BassFlags.Decode | BassFlags.Prescan);
                // The reverse stream wraps the decode stream, and FxFreeSource frees that decode
                // stream along with it. Direction starts as forward.
                playbackHandle = BassFx.ReverseCreate(decodeStream, 2f, BassFlags.FxFreeSource);
                Bass.ChannelSetAttribute(playbackHandle, ChannelAttribute.ReverseDirection, 1);

                // This volume effect is the target that numGain_ValueChanged updates.
                fxHandle = Bass.ChannelSetFX(playbackHandle, BassFixes.VolumeEffect, 0);

                vuMeter.Initialize(playbackHandle);
                timeDisplay.Initialize(playbackHandle);
                overview.Initialize(playbackHandle, waveform);
                scrubber.Initialize(playbackHandle, waveform, this);

                // A new file starts with the whole file marked.
                SetMarkIn(0);
                SetMarkOut(waveform.TotalSeconds);

                // The semitones and dB already set apply to the new file too.
                numPitch_ValueChanged(null, null!);
                numGain_ValueChanged(null, null!);
            });
        }

        private void btnPlayRev_Click(object sender, RoutedEventArgs e)
        {
            Play(true);
        }

        private void btnPlay_Click(object? sender, RoutedEventArgs e)
        {
            Play();
        }

        private void Play(bool reverse = false)
        {
            if (playbackHandle == 0)
            {
                btnPlay.IsChecked = false;
                btnPlayReverse.IsChecked = false;
                return;
            }

            // allowProceed is true when the pressed button matches the current direction. Pressing
            // forward while playing forward pauses. Pressing reverse while playing forward stops
            // the channel and switches direction.
            bool allowProceed = (IsReverse && reverse) || (!IsReverse && !reverse);
            bool wasDifferent = !allowProceed && Bass.ChannelIsActive(playbackHandle) == PlaybackState.Playing;

            // A second press in the same direction while a countdown runs only cancels the
            // countdown.
            if (Countdown.IsActive)
            {
                Countdown.Reset();
                if (allowProceed) { return; }
            }

            RemoveSync();

            if (Bass.ChannelIsActive(playbackHandle) == PlaybackState.Playing && allowProceed)
            {
                Bass.ChannelPause(playbackHandle);
                return;
            }

            if (wasDifferent) { Bass.ChannelStop(playbackHandle); }

            IsReverse = reverse;
            Bass.ChannelSetAttribute(playbackHandle, ChannelAttribute.ReverseDirection, (reverse ? -1 : 1));

            if (IsReverse) { btnPlay.IsChecked = false; }
            else { btnPlayReverse.IsChecked = false; }

            // In mark modes playback starts at the mark it plays away from: MarkIn forward,
            // MarkOut reversed.
            if (cboInOut.SelectedIndex > 0)
            {
                long seconds = Bass.ChannelSeconds2Bytes(playbackHandle, IsReverse ? MarkOut : MarkIn);
                Bass.ChannelSetPosition(playbackHandle, seconds);
            }

            if (chkCountdown.IsChecked.Value) { Countdown.Start(); }
            else { StartPlayback(); }
        }

        private void numGain_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            if (fxHandle == 0) { return; }
            if (numGain.Value == null) { return; }

            // The dB value is converted to a linear factor and set as the volume effect's target
            // level.
            LinearGainAdjustment = (float)SampleCalculator.LinearGainAdjustment((double)numGain.Value);

            VolumeParameters parameters = new VolumeParameters();
            parameters.fTarget = LinearGainAdjustment;

            Bass.FXSetParameters(fxHandle, parameters);
        }

        private void numPitch_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            if (playbackHandle == 0 || numPitch.Value == null) { return; }

            // The shifted rate becomes the channel's playback frequency, and the recording time is
            // recalculated from it.
            ShiftedSampleRate = SampleCalculator.PitchShiftedSampleRate((int)waveform.Frequency, (double)numPitch.Value);
            Bass.ChannelSetAttribute(playbackHandle, ChannelAttribute.Frequency, ShiftedSampleRate);
            UpdateRecordingTime();
        }

        private void btnSetIn_Click(object sender, RoutedEventArgs e)
        {
            // The in mark comes from the scrubber's current playback time. The out mark below does
            // the same.
            SetMarkIn(scrubber.PlaybackTime);
        }

        private void btnSetOut_Click(object sender, RoutedEventArgs e)
        {
            SetMarkOut(scrubber.PlaybackTime);
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (playbackHandle == 0) { return; }
            // Changing the mode moves the sync point to the whole-file end or to a mark.
            UpdateSyncProcPosition();
        }

        private void btnZoom_Click(object sender, RoutedEventArgs e)
        {
            scrubber.SetZoom(btnZoom.IsChecked.Value);
        }

        private void btnExportWAV_Click(object sender, RoutedEventArgs e)
        {
            // The region is decoded before the dialog opens. The callback then writes the WAV
            // bytes, and FileMode.Create replaces any existing file.
            JSample sample = CreateSampleFromRegion();
            if (sample == null) { return; }

            Utility.SaveFileDialog((path) =>
            {
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    byte[] data = Utility.CreateWAV(sample.Format, sample.Samples, false);
                    stream.Write(data);
                }
            });
        }

        private void btnCreateChop_Click(object sender, RoutedEventArgs e)
        {
            JSample sample = CreateSampleFromRegion();
            if (sample == null) { return; }

            // The sample goes to the Chopper page, the first tab is selected, and the current gain
            // and pitch values are copied across.
            Chopper.ProcessScrubberFile(sample);
            MainView.Tabs.SelectedIndex = 0;
            Chopper.numGain.Value = numGain.Value;
            Chopper.numPitch.Value = numPitch.Value;
        }
    }
}
