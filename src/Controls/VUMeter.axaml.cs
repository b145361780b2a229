/*
 * Draws a vertical VU meter for a BASS playback channel, with a green bar per channel that turns
 * red near full scale and a thin marker that holds the recent peak. Initialize reads the channel
 * count and sizes the level buffer, and Update must follow it before anything is measured. Update
 * turns sample levels into decibels, bar heights and peak-hold state, which Draw then reads to
 * paint the background, scale ticks and bars.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ManagedBass;
using System;

namespace JungleTools.Controls;

public partial class VUMeter : JUserControl
{
	/// <summary>
	/// Increments times IncrementDb gives 90, the same as Range, so the tick labels run from 3 to
	/// 90 in steps of 3.
	/// </summary>
	readonly int Increments = 30;
	const int Range = 90;
	const int MindB = -100;
	/// <summary>
	/// The peak marker holds its value for this long, counted in the units of the elapsedTime
	/// passed to Update.
	/// </summary>
	const float MaxPeakTime = 1.0f;
	const int IncrementDb = 3;

	private int channels;
	private float[] levels;
	public double dBLeft;
	public double dBRight;
	public double dBLeftMax;
	private float dBLeftMaxTime;
	private float dBLeftMaxBarHeight;
	public double dBRightMax;
	private float dBRightMaxTime;
	private float dBRightMaxBarHeight;
	private int heightLeftBar;
	private int heightRightBar;
	private Pen p = new(Brushes.White, 1);

	private FormattedText[] ticText;

	private readonly IBrush BrushNormal = Brushes.GreenYellow;
	private readonly IBrush BrushPeaked = Brushes.Red;
	/// <summary>
	/// Levels at or above -0.03 dB are painted with BrushPeaked.
	/// </summary>
	private const double PeakWarning = -0.03;

	public VUMeter()
	{
		InitializeComponent();
		ticText = new FormattedText[Increments];

		for (int i = 0; i < Increments; i++)
		{
			int val = IncrementDb + (i * IncrementDb);
			ticText[i] = new FormattedText(
				val.ToString(),
				System.Globalization.CultureInfo.InvariantCulture,
				FlowDirection.LeftToRight,
				Typeface.Default,
				8,
				Brushes.White);
		}
	}

	/// <summary>
	/// Until this runs, levels is null and Update returns at once; a channel count above one turns
	/// on the right bar.
	/// </summary>
	public override void Initialize(int playabackHandle)
	{
		base.Initialize(playabackHandle);
		var _ = Bass.ChannelGetInfo(PlaybackHandle);
		this.channels = _.Channels;

		this.levels = new float[this.channels];
	}

	public override void Update(float elapsedTime)
	{
		if (levels == null)
			return;

		// When the channel is not playing, int.MinValue stored as a float is negative, so the next
		// step sets the level to MindB.
		if (Bass.ChannelIsActive(PlaybackHandle) == PlaybackState.Playing)
			Bass.ChannelGetLevel(PlaybackHandle, levels, elapsedTime, LevelRetrievalFlags.All);
		else
			for (int i = 0; i < levels.Length; i++)
				levels[i] = int.MinValue;


		// For example, an amplitude of 0.5 gives 20 * log10(0.5), about -6.02 dB.
		if (levels[0] > 0f)
			dBLeft = 20 * Math.Log10(levels[0]);
		else
			dBLeft = MindB;

		// For a mono channel, dBRight keeps its old value and Draw skips the right bar.
		if (channels > 1)
		{
			if (levels[1] > 0f)
				dBRight = 20 * Math.Log10(levels[1]);
			else
				dBRight = MindB;
		}


		// Dividing by -90 gives the fraction below full scale, so -9 dB gives 0.1 and a bar 90% of
		// the height.
		double pctLeft = dBLeft / -90d;
		double pctRight = dBRight / -90d;
		heightLeftBar = (int)((double)height * (1d - pctLeft));
		heightRightBar = (int)((double)height * (1d - pctRight));


		// A new level that reaches the held peak resets the timer; otherwise the timer counts down
		// and, once it runs out, the peak drops to the current level.
		if (dBLeft >= dBLeftMax)
		{
			dBLeftMaxTime = MaxPeakTime;
			dBLeftMax = dBLeft;
			dBLeftMaxBarHeight = heightLeftBar;
		}
		else
		{
			dBLeftMaxTime -= elapsedTime;
			if (dBLeftMaxTime <= 0)
			{
				dBLeftMaxTime = MaxPeakTime;
				dBLeftMax = dBLeft;
				dBLeftMaxBarHeight = heightLeftBar;
			}
		}

		if (dBRight >= dBRightMax)
		{
			dBRightMaxTime = MaxPeakTime;
			dBRightMax = dBRight;
			dBRightMaxBarHeight = heightRightBar;
		}
		else
		{
			dBRightMaxTime -= elapsedTime;
			if (dBRightMaxTime <= 0)
			{
				dBRightMaxTime = MaxPeakTime;
				dBRightMax = dBRight;
				dBRightMaxBarHeight = heightRightBar;
			}
		}
	}

	public override void Draw(DrawingContext context)
	{
		context.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));

		const int margin = 6;
		const int tic = 4;
		// With a height of 300, incr is 10, so the ticks sit at y = 10 through 300.
		int incr = height / Increments;
		for (int i = 0; i < Increments; i++)
		{
			int yPosition = incr + (i * incr);
			context.DrawLine(p, new Point(margin, yPosition), new Point(margin + tic, yPosition));
			context.DrawLine(p, new Point(width - margin - tic, yPosition), new Point(width - margin, yPosition));
			// Each label is centred on the meter and raised by 7 so that it sits on its tick.
			context.DrawText(ticText[i], new Point((width / 2) - (ticText[i].Width / 2), yPosition - 7));
		}

		// Left Bar
		context.DrawRectangle(dBLeft >= PeakWarning? BrushPeaked:BrushNormal, null, new Rect(0, height - heightLeftBar, margin, heightLeftBar));
		// Left Max
		context.DrawRectangle(dBLeftMax >= PeakWarning ? BrushPeaked : BrushNormal, null, new Rect(0, height - dBLeftMaxBarHeight, margin, 1));

		if (channels > 1)
		{
			// Right Bar
			context.DrawRectangle(dBRight >= PeakWarning ? BrushPeaked : BrushNormal, null, new Rect(width - margin, height - heightRightBar, margin, heightRightBar));
			// Right Max
			context.DrawRectangle(dBRightMax >= PeakWarning ? BrushPeaked : BrushNormal, null, new Rect(width - margin, height - dBRightMaxBarHeight, margin, 1));
		}
	}
}
