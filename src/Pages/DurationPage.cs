/*
 * Computes a song's total length and its intro, outro and middle sections from tempo, measure
 * count, a beat choice and two percentage sliders, and writes the results into labels. Every
 * input-change handler calls the same recalculation method, which reads the controls directly, so
 * no state is kept between runs. Intro and outro lengths are taken as percentages of the measures
 * and rounded down to multiples of four. The middle section gets the remaining measures, and each
 * section is also shown as a count of whole patterns.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives; // Required for RangeBaseValueChangedEventArgs
using JungleTools.Audio;

namespace JungleTools.Pages
{
    public partial class DurationPage : UserControl
    {
        private double BeatValue
        {
            // Maps the combo index to a beat value; any index without a case, including -1 when
            // nothing is selected, falls back to 4.
            get => comboBeat.SelectedIndex switch
            {
                0 => 2, 1 => 3, 2 => 4, 3 => 5, 4 => 6, 5 => 7, 6 => 9,
                7 => 3.5, 8 => 4.5, 9 => 5.5, _ => 4,
            };
        }

        public DurationPage()
        {
            InitializeComponent();
            // Runs once after the controls exist so the labels start filled instead of waiting for
            // the first input change.
            UpdateCalculations();
        }

        #region Calculation Logic

        private void UpdateCalculations()
        {
            // Returns early while any of these controls is still unassigned, so a handler firing
            // before setup finishes does nothing.
            if (numBPM == null || numMeasures == null || comboBeat == null) return;

            if (numBPM.Value == null || numMeasures.Value == null) return;

            // 1. Calculate Absolute Total Duration
            double totalSecs = SampleCalculator.SongDuration((double)numBPM.Value.Value, (int)numMeasures.Value.Value, BeatValue);
            // The hour part is only added at 3600 seconds or more.
            lblSeconds.Content = totalSecs.SecondsToTimeFormat(addHour: totalSecs >= 3600);

            // 2. Intro Calculation (Snap to 4)
            double introPercent = sliderIntro.Value / 100.0;
            // Truncates, then snaps down to a multiple of four: 32 measures at 30% gives 9.6, then
            // 9, then 8.
            int introMeasures = ((int)((double)numMeasures.Value.Value * introPercent) / 4) * 4;
            lblIntroBars.Content = introMeasures;

            double introSecs = SampleCalculator.SongDuration((double)numBPM.Value.Value, introMeasures, BeatValue);
            lblIntroSeconds.Content = introSecs.SecondsToTimeFormat(addHour: introSecs >= 3600);

            // 3. Outro Calculation (Snap to 4)
            double outroPercent = sliderOutro.Value / 100.0;
            int outroMeasures = ((int)((double)numMeasures.Value.Value * outroPercent) / 4) * 4;
            lblOutroBars.Content = outroMeasures;

            double outroSecs = SampleCalculator.SongDuration((double)numBPM.Value.Value, outroMeasures, BeatValue);
            lblOutroSeconds.Content = outroSecs.SecondsToTimeFormat(addHour: outroSecs >= 3600);

            // 4. Remaining
            int remainingMeasures = (int)(numMeasures.Value.Value - outroMeasures - introMeasures);
            lblRemainingBars.Content = remainingMeasures;

            double remainingSecs = SampleCalculator.SongDuration((double)numBPM.Value.Value, remainingMeasures, BeatValue);
            lblRemainingSeconds.Content = remainingSecs.SecondsToTimeFormat(addHour: remainingSecs >= 3600);

            // 5. Pattern Counts
            if (numBarsPerPattern.Value == null) return;
            // The steps above have already updated their labels even when this value is empty and
            // the method returns early.
            int bpp = (int)numBarsPerPattern.Value.Value;
            // Integer division drops leftover bars: 8 intro bars with 3 bars per pattern shows 2.
            lblIntroPatterns.Content = introMeasures / bpp;
            lblOutroPatterns.Content = outroMeasures / bpp;
            lblRemainingPatterns.Content = remainingMeasures / bpp;
        }
        #endregion

        #region Events

        /// <summary>
        /// Each of these handlers recomputes everything, whichever input changed.
        /// </summary>
        private void ComboBeat_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateCalculations();
        private void NumMeasures_ValueChanged(object sender, NumericUpDownValueChangedEventArgs e) => UpdateCalculations();
        private void NumBPM_ValueChanged(object sender, NumericUpDownValueChangedEventArgs e) => UpdateCalculations();
        private void NumBarsPerPattern_ValueChanged(object sender, NumericUpDownValueChangedEventArgs e) => UpdateCalculations();

        private void IntroSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e) => UpdateCalculations();
        private void OutroSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e) => UpdateCalculations();

        #endregion
    }
}
