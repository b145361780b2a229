/*
 * Plays a short click three times, then calls the callback it was given. Start arms a UI-thread
 * timer. Each Tick lowers a counter and clicks while the counter stays positive; when it reaches
 * zero, the tick stops the timer and invokes the callback.
 */
using System.IO;
using Avalonia.Platform;
using Avalonia.Threading;

namespace JungleTools.Audio;

public class JCountdown
{
    /// <summary>
    /// The first instance constructed loads this from the embedded asset, and every later instance
    /// shares it.
    /// </summary>
    private static JSample clickSample;
    
    private readonly TimeSpan startTimespan = new TimeSpan(0, 0, 0, 0, 300);
    private readonly TimeSpan tickTimespan = new TimeSpan(0, 0, 0, 1);

    public bool IsActive;
    private DispatcherTimer timer;
    private int countdown;
    private Action finished;

    public JCountdown(Action finished)
    {
        this.finished = finished;
        
        timer = new DispatcherTimer();
        timer.Tick += Timer_Tick;

        if (clickSample == null)
        {
        
            // ReSharper disable once UseAwaitUsing
            using (var memoryStream = new MemoryStream())
            {
                using (Stream prevStream = AssetLoader.Open(new Uri("avares://JungleTools/Assets/click.wav")))
                {
                    prevStream.CopyTo(memoryStream);
                }

                clickSample = new JSample(".WAV", memoryStream.ToArray());
            }
        }
    }
    
    public void Start()
    {
        IsActive = true;
        // Ticks take the counter to 3, 2, 1 and 0, so clicks play at 0.3 s, 1.3 s and 2.3 s and
        // the callback runs at 3.3 s.
        countdown = 4;
        timer.Interval = startTimespan;
        timer.Start();
    }

    public void Reset()
    {
        timer.Stop();
        IsActive = false;
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        countdown--;

        if (countdown > 0)
        {
            if (countdown == 3)
            {
                timer.Interval = tickTimespan;
            }
            
            clickSample.Play();
        }
        else
        {
            Reset();
            finished?.Invoke();
        }
    }
}
