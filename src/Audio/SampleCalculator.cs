/*
 * Provides stateless helpers for sample scaling, decibels, pitch-shifted rates and tempo
 * arithmetic.
 */
using System;

namespace JungleTools.Audio
{
	public static class SampleCalculator
	{
		public static int FloatSampleToDenormalized(float sample, int bitsPerSample)
		{
			switch (bitsPerSample)
			{
				case 8:
					// 8-bit output is unsigned, so 0 maps to 127 (127.5 truncated).
					return (int)((sample + 1f) * 0.5f * 255f);
				case 16:
					return (int)(sample * 32767f);
				case 24:
					return (int)(sample * 8388607f);
				default:
					return (int)sample;
			}
		}

		public static double NormalizedSampleToDB(double sample)
		{
			// 0.5 gives about -6.02 dB, and 0 gives negative infinity.
			return 20.0 * Math.Log10(Math.Abs(sample));
		}

		public static double LinearGainAdjustment(double dBgain)
		{
			// Inverts NormalizedSampleToDB, so 6 dB gives about 1.995.
			return Math.Pow(10.0, dBgain / 20.0);
		}

		public static int PitchShiftedSampleRate(int sampleRate, double semitones)
		{
			// 12 semitones doubles the rate, turning 44100 into 88200.
			double num = ((semitones == 0.0) ? 1.0 : Math.Pow(2.0, semitones / 12.0));
			return (int)((double)sampleRate * num);
		}

		public static int PitchShiftedSampleCount(int oldSampleRate, int sampleRate, int oldSampleCount)
		{
			double num = (double)sampleRate / (double)oldSampleRate;
			return (int)((double)oldSampleCount * num);
		}

		public static double BPMFromSampleCount(int sampleRate, int sampleCount, int measures, double beat)
		{
			// Milliseconds per beat; for example, 88200 samples at 44100 with beat 1 and 1 measure
			// give 500 ms, which is 120 BPM.
			double num = (double)sampleCount / (double)sampleRate * 1000.0 / beat / (double)measures / 4.0;
			return Math.Round(60000.0 / num * 1000.0) / 1000.0;
		}

		public static double TargetBPMBySemitones(double originalBPM, double targetBPM)
		{
			return Math.Round(Math.Log(targetBPM / originalBPM) / 0.05776227 * 100.0) / 100.0;
		}

		public static double TargetBPMByTimeStretch(double originalBPM, double targetBPM)
		{
			// Percentage to three decimals, so 120 to 100 gives 120.
			return Math.Round(100.0 * (originalBPM / targetBPM) * 1000.0) / 1000.0;
		}

		public static double SongDuration(double bpm, int bars, double beat)
		{
			// 4 beats at 120 BPM over 8 bars gives 16.
			return Math.Round(beat * 60.0 / bpm * (double)bars);
		}
	}
}
