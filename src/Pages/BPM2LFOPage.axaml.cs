/*
 * Turns a BPM value and a time-signature choice into a grid of rate values, one per note-length
 * label, and marks out-of-range values in red. The constructor and both change handlers all call
 * UpdateCalculations, which reads the two inputs and writes every label through SetLabel.
 */
using Avalonia.Controls;
using Avalonia.Media;
using ReactiveUI;

namespace JungleTools.Pages;

public partial class BPM2LFOPage : UserControl
{
    public BPM2LFOPage()
    {
        InitializeComponent();
        UpdateCalculations();
    }

    private void UpdateCalculations()
    {
        // If the numeric box is missing or empty, the method returns and every label keeps its
        // previous text and colour.
        if (numBPM == null || !numBPM.Value.HasValue) return;

        var bpm = (double)numBPM.Value.Value;
        var beatsPerSecond = bpm / 60.0;

        double beatValue = BeatValue;

        // Example: at 120 BPM, beatsPerSecond is 2, and with index 2 (value 1) this gives 2 × 0.25
        // = 0.5, so lblOneOverOne shows 0.50 and lblOneOverFour shows 2.00.
        var quarterNotesPerSecond = beatsPerSecond * (beatValue / 4);

        SetLabel(lblEightOverOne, quarterNotesPerSecond / 8.0);
        SetLabel(lblFourOverOne, quarterNotesPerSecond / 4.0);
        SetLabel(lblTwoOverOne, quarterNotesPerSecond / 2.0);
        SetLabel(lblOneOverOne, quarterNotesPerSecond);
        SetLabel(lblOneOverTwo, quarterNotesPerSecond * 2);
        SetLabel(lblOneOverThree, quarterNotesPerSecond * 3);
        SetLabel(lblOneOverFour, quarterNotesPerSecond * 4);
        SetLabel(lblOneOverSix, quarterNotesPerSecond * 6);
        SetLabel(lblOneOverEight, quarterNotesPerSecond * 8);
        SetLabel(lblOneOverTwelve, quarterNotesPerSecond * 12);
        SetLabel(lblOneOverSixteen, quarterNotesPerSecond * 16);
        SetLabel(lblOneOverTwentyFour, quarterNotesPerSecond * 24);
        SetLabel(lblOneOverThirtyTwo, quarterNotesPerSecond * 32);
        SetLabel(lblOneOverSixtyFour, quarterNotesPerSecond * 64);
    }

    /// <summary>
    /// Any index outside 0–9, including -1 when nothing is selected, uses 1.
    /// </summary>
    private double BeatValue => comboBeat.SelectedIndex switch
    {
        0 => 0.5,   // 1/2 (2/4)
        1 => 0.75,  // 3/4 (3/4, 6/8)
        2 => 1,     // 1/1 (4/4)
        3 => 1.25,  // 5/4
        4 => 1.5,   // 6/4 (6/4, 12/8)
        5 => 1.75,  // 7/4
        6 => 2.25,  // 9/4
        7 => 0.875, // 7/8
        8 => 1.125, // 9/8
        9 => 1.375, // 11/8
        _ => 1      // Default to 4/4
    };

    private void SetLabel(Label label, double value)
    {
        label.Content = $"{value:N2}";

        // Red background if value is less than 0.08 or greater than 18.01
        const double min = 0.08;
        const double max = 18.01;
        // Both bounds are exclusive. The test uses the unrounded value, so 0.079 displays as 0.08
        // but is still red.
        if (value < min || value > max)
        {
            label.Background = Brushes.Red;
        }
        else
        {
            label.Background = Brushes.Transparent;
        }
    }

    private void ComboBeat_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateCalculations();
    }

    private void NumBPM_ValueChanged(object sender, NumericUpDownValueChangedEventArgs e)
    {
        UpdateCalculations();
    }
}
