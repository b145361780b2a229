/*
 * Builds a peak summary of an audio clip and draws it as a waveform. Either constructor gives
 * ProcessWaveform a callback that fills the shared buffer with one box of interleaved floats,
 * taken from a JSample's array or from a BASS decode stream. ProcessWaveform stores a min and a
 * max per channel per box. RenderToTarget fits all boxes across a bitmap, while RenderToContext
 * draws a zoomed window centred on a playback time, with start, end and in/out marks.
 * MonoFromNormal collapses the channels into one list.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ManagedBass;

namespace JungleTools.Audio;

public class JWaveform
{
    // The following Waveforms are what is drawn
    public int Boxes, BoxSize;
    public double TotalSeconds;
    /// <summary>
    /// Maps each channel index to alternating min and max values, two entries per box.
    /// </summary>
    public Dictionary<int, List<float>> Waveforms = new Dictionary<int, List<float>>();
    
    /// <summary>
    /// The most negative and most positive box values seen across all channels.
    /// </summary>
    private float PeakMin, PeakMax; // Peak of the file.
    public double Frequency;
    
    static readonly SolidColorBrush WaveformBrush = new SolidColorBrush(Color.FromArgb(255, 180, 30, 30));

    /// <summary>
    /// Labels drawn beside the in and out marks.
    /// </summary>
    static readonly FormattedText TextIn = new FormattedText("1", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 11, Brushes.Black);
    static readonly FormattedText TextOut = new FormattedText("2", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 11, Brushes.Black);
    
    /// <summary>
    /// For each box, keeps the lowest min and the highest max across all channels. Both start at 0,
    /// so channels that stay above zero still give a min of 0.
    /// </summary>
    public static JWaveform MonoFromNormal(JWaveform waveform)
    {
        JWaveform p = new JWaveform();
        p.Waveforms = new Dictionary<int, List<float>>();
        p.Boxes = waveform.Boxes;
        p.BoxSize = waveform.BoxSize;
        p.TotalSeconds = waveform.TotalSeconds;
        p.Frequency = waveform.Frequency;

        p.Waveforms.Add(0, new List<float>(waveform.Boxes * 2));

        for (int i = 0; i < waveform.Boxes * 2; i += 2)
        {
            float min = 0.0f, max = 0.0f;

            for (int c = 0; c < waveform.Waveforms.Count; c++)
            {
                if (waveform.Waveforms[c][i] < min)
                    min = waveform.Waveforms[c][i];

                if (waveform.Waveforms[c][i + 1] > max)
                    max = waveform.Waveforms[c][i + 1];
            }

            p.Waveforms[0].Add(min);
            p.Waveforms[0].Add(max);
        }

        return p;
    }

    private JWaveform() {}
    
    public JWaveform(JSample sample, int width = 0)
    {
        Frequency = sample.Format.SampleRate;
        long TotalFrames = sample.Samples.Length / sample.Format.Channels;
        // Frequency is a double, so this is fractional seconds.
        TotalSeconds = TotalFrames / Frequency;

        // Copies the next block of up to bufferSize floats from Samples and returns its size in
        // bytes, or 0 once everything is copied. It relies on buffer and bufferSize, which
        // ProcessWaveform sets before the first call.
        Func<int> FillBuffer = () =>
        {
            var samplesRead = Math.Min(sample.Samples.Length - internalIndex, bufferSize);
            
            // ReSharper disable once ForCanBeConvertedToForeach
            for (int i = 0; i < samplesRead; i++)
            {
                buffer[i] = sample.Samples[i + internalIndex];
            }

            internalIndex += samplesRead;
            return samplesRead * sizeof(float);
        };

        ProcessWaveform(TotalFrames, sample.Format.Channels, width, FillBuffer);
    }
    
    public JWaveform(string fileSelected, int width = 0)
    {
        //Create a decode channel.
        int decodeHandle = Bass.CreateStream(fileSelected, 0L, 0L, BassFlags.Decode | BassFlags.Prescan | BassFlags.Float);

        //Get Channel Info
        ChannelInfo info = Bass.ChannelGetInfo(decodeHandle);
        long totalBytes = Bass.ChannelGetLength(decodeHandle);

        Frequency = info.Frequency;
        // Bytes divided by 4 float bytes and then by channels gives frames, since the stream is
        // decoded as floats.
        long TotalFrames = totalBytes / 4 / info.Channels;

        Func<int> FillBuffer = () =>
        {
            return Bass.ChannelGetData(decodeHandle, buffer, buffer.Length * 4);
        };

        ProcessWaveform(TotalFrames, info.Channels, width, FillBuffer);

        Bass.StreamFree(decodeHandle);
    }

    /// <summary>
    /// Treats each FillBuffer call as one box; the loop stops when a call returns less than 1 byte.
    /// </summary>
    private void ProcessWaveform(long sampleCountPerChannel, int channels, int width, Func<int> FillBuffer)
    {
        TotalSeconds = sampleCountPerChannel / Frequency;
        
        // Prepare waveform
        int boxSize = width <= 0 ? (int) ((double) Frequency * 0.001) : (int) (sampleCountPerChannel / width); // 1ms window
        
        // Box size is in frames. With no width given it is 1 ms (44 frames at 44100 Hz); otherwise
        // it is frames divided by width, so one box maps to one pixel column.
        BoxSize = boxSize;
        // This first estimate is rounded up and only sizes the lists, with 5% headroom; the count
        // actually read replaces it at the end.
        Boxes = (int) Math.Round((double) sampleCountPerChannel / boxSize, MidpointRounding.ToPositiveInfinity);
        for (int i = 0; i < channels; i++)
        {
            Waveforms.Add(i, new List<float>((int) (Boxes * 2 * 1.05f)));
        }

        var minValues = new float[channels];
        var maxValues = new float[channels];

        int currentBox = 0;
        int boxesProcessed = 0;

        // One buffer holds exactly one box of interleaved frames.
        bufferSize = boxSize * channels;
        buffer = new float[bufferSize];

        long processedBytes = 0;
        long processedSamples = 0;

        while (true)
        {
            int processed = FillBuffer();
            
            if (processed < 1)
                break;

            processedBytes += processed;
            int samplesProcessed = processed / sizeof(float);
            processedSamples += samplesProcessed / channels;

            // Min and max restart at 0 for each box, so a stored min is never above 0 and a stored
            // max never below it.
            for (int c = 0; c < channels; c++)
                minValues[c] = maxValues[c] = 0.0f;

            // This counter indexes channels, not boxes. Interleaved values go round-robin, so in
            // stereo even positions update channel 0 and odd positions channel 1.
            currentBox = 0;
            for (int i = 0; i < samplesProcessed; i++)
            {
                float val = buffer[i];

                if (val < minValues[currentBox])
                    minValues[currentBox] = val;

                if (val > maxValues[currentBox])
                    maxValues[currentBox] = val;

                currentBox++;
                if (currentBox >= maxValues.Length)
                    currentBox = 0;
            }

            for (int i = 0; i < channels; i++)
            {
                Waveforms[i].Add(minValues[i]);
                Waveforms[i].Add(maxValues[i]);

                if (minValues[i] < PeakMin)
                    PeakMin = minValues[i];
                
                if (maxValues[i] > PeakMax)
                    PeakMax = maxValues[i];
            }

            boxesProcessed += 1;
        }

        Boxes = boxesProcessed;
        // Recomputed from the frames actually read, which can differ from the length reported up
        // front.
        TotalSeconds = processedSamples / Frequency;
    }
    
    /// <summary>
    /// Shared with the FillBuffer callbacks; internalIndex is used only on the JSample path.
    /// </summary>
    int bufferSize = 0;
    float[] buffer;
    int internalIndex = 0;

    public void RenderToTarget(RenderTargetBitmap rtb, float gain = 1.0f)
    {
        var width = rtb.PixelSize.Width;
        var height = rtb.PixelSize.Height;

        using (var bitmapContext = rtb.CreateDrawingContext())
        {
            bitmapContext.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));

            // Height is split into equal bands, one per channel.
            int boxSectionHeight = height / Waveforms.Count;
            double magnitude = boxSectionHeight;
            int halfMagnitude = (int) (magnitude / 2f);

            int boxSectionYCenter = 0;
            for (int c = 0; c < Waveforms.Count; c++)
            {
                boxSectionYCenter = c * boxSectionHeight;
                int boxCursor = 0;
                int boxSectionCursor = 0; //each box section (channel) should start at 0.

                for (int i = 0; i < width; i++)
                {
                    float min = 0.0f, max = 0.0f;
                    // Maps the column to a box and takes the boxes passed since the previous
                    // column. For example, 1000 boxes over 500 columns gives 2 boxes (4 values)
                    // per column. Column 0 consumes none and draws a 1-pixel bar at the band
                    // centre.
                    int drawBoxIndex = (int) (((float) i / width) * Boxes);
                    int count = (drawBoxIndex - boxCursor) * 2;
                    boxCursor = drawBoxIndex;
                    
                    for (int k = 0; k < count; k++)
                    {
                        float val = Waveforms[c][boxSectionCursor];

                        if (val < min)
                            min = val;

                        if (val > max)
                            max = val;

                        boxSectionCursor += 1;
                    }

                    double minClamped = Math.Clamp(min * halfMagnitude * gain, -halfMagnitude, halfMagnitude);
                    double maxClamped = Math.Clamp(max * halfMagnitude * gain, -halfMagnitude, halfMagnitude);

                    // A value of 1.0 with gain 1 reaches the top of the band and -1.0 the bottom;
                    // the bar is at least one pixel high.
                    int y1 = boxSectionYCenter + halfMagnitude - (int) maxClamped;
                    int y2 = boxSectionYCenter + halfMagnitude - (int) minClamped;
                    
                    bitmapContext.DrawRectangle(WaveformBrush, null, new Rect(i, y1, 1, Math.Max(y2 - y1 ,1)));
                }
            }

        }
    }
    
    public void RenderToContext(DrawingContext context, int width, int height, double time, double scale, double zoom, double markIn, double markOut)
    {
        int waveformHeight = (int) (height / Waveforms.Count);
        int halfWaveformHeight = (int) (waveformHeight / 2.0);

        // Boxes per pixel column, taken from a zoom below 1; zoom 0.25 gives 4.
        int pixelStep = (int)(1.0 / zoom);
        // Takes the box at the playback time, snaps it down to a multiple of pixelStep, then moves
        // back half the width so that time sits at the centre. For example, 2 s at 44100 Hz with
        // BoxSize 44 is box 2004; with width 800 and pixelStep 4, boxStart is 404.
        int boxStart = ((int) (time * Frequency / BoxSize)) / pixelStep * pixelStep - width / 2 * pixelStep;
        
        // Each mark becomes a pixel column: its box offset from boxStart, multiplied by zoom.
        int markInX = (int) (((int) (markIn * Frequency / BoxSize) - boxStart) * zoom);
        int markOutX = (int) (((int) (markOut * Frequency / BoxSize) - boxStart) * zoom);

        int boxCount = Boxes * 2;

        // Draw black
        context.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));

        for (var channelIdx = 0; channelIdx < Waveforms.Count; channelIdx++)
        {
            int offsetY = (int) (channelIdx * waveformHeight);

            // Counts list entries, two per box.
            int boxIndex = boxStart * 2;
            
            for (int x = 0; x < width; x++)
            {
                float min = 0.0f, max = 0.0f;
                int count = 2 * pixelStep;
                
                // Columns before the clip are skipped. The column where the index reaches 0 also
                // draws a 4-pixel bar to its left, marking the start.
                if (boxIndex < 0)
                {
                    boxIndex += count;
                    if (boxIndex < 0)
                        continue;
                    else
                    {
                        context.DrawRectangle(WaveformBrush, null, new Rect(x - 4, 0, 4, height));
                    }
                }
                else if (boxIndex >= boxCount)
                {
                    // Past the end, only the column that lands exactly on the end draws a bar to
                    // its right; later columns draw nothing.
                    if (boxIndex == boxCount)
                    {
                        context.DrawRectangle(WaveformBrush, null, new Rect(x + 1, 0, 4, height));
                    }
                    
                    boxIndex += count;
                    continue;
                }

                // Trims the last column's read to the entries left in the list.
                if (boxIndex + count >= Waveforms[channelIdx].Count)
                {
                    count = Waveforms[channelIdx].Count - boxIndex;
                }

                for (int k = 0; k < count; k++)
                {
                    float val = Waveforms[channelIdx][boxIndex];

                    if (val < min)
                        min = val;

                    if (val > max)
                        max = val;

                    boxIndex++;
                }

                double minClamped = Math.Clamp(min * halfWaveformHeight * scale, -halfWaveformHeight, halfWaveformHeight);
                double maxClamped = Math.Clamp(max * halfWaveformHeight * scale, -halfWaveformHeight, halfWaveformHeight);

                int y1 = offsetY + halfWaveformHeight - (int) maxClamped;
                int y2 = offsetY + halfWaveformHeight - (int) minClamped;
                
                int SpanH = System.Math.Max(1, y2 - y1);
                
                context.DrawRectangle(WaveformBrush, null, new Rect(x, y1, 1, SpanH));

                int MarkTriSize = 10;
                // The in mark's square sits left of its line, and the out mark's square sits right
                // of its line.
                if (x == markInX)
                {
                    // Draw In mark
                    context.DrawRectangle(Brushes.Aqua, null, new Rect(x, 0, 1, height));
                    context.DrawRectangle(Brushes.Aqua, null, new Rect(x - MarkTriSize, height - MarkTriSize, MarkTriSize, MarkTriSize));
                    context.DrawText(TextIn, new Point(x - MarkTriSize + 2, height - 13));
                }
                else if (x == markOutX)
                {
                    // Draw Out Mark
                    context.DrawRectangle(Brushes.Aqua, null, new Rect(x, 0, 1, height));
                    context.DrawRectangle(Brushes.Aqua, null, new Rect(x + 1, height - MarkTriSize, MarkTriSize, MarkTriSize));
                    context.DrawText(TextOut, new Point(x + 3 , height - 13));
                }
            }
        }
    }

    /// <summary>
    /// Seconds covered by a number of boxes, scaled by 1/zoom. For example, 100 boxes of 44 frames
    /// at 44100 Hz is about 0.0998 s, or about 0.399 s at zoom 0.25.
    /// </summary>
    public double GetTimeForBoxes(int boxes, double zoom)
    {
        double seconds = 1.0 / zoom;
        return ((double) boxes * BoxSize) / Frequency * seconds;
    }

    /// <summary>
    /// Returns a fraction of the clip, not a percentage: 3 s of 12 s gives 0.25.
    /// </summary>
    public double GetPlaybackPercent(double playbackPos)
    {
        return playbackPos / TotalSeconds;
    }
}
