/*
 * Runs a StateSaver on a background thread. The thread calls Tick repeatedly and sleeps between
 * calls for a span scaled from how long state collection took. Two items registered with the saver
 * report that collection time and the resulting interval.
 */
using System;
using System.Threading;
using TorteBex.Library;
using SoftTech.Diagnostics;

namespace Dormevan.Opc.Diagnostics;

public class StateSaverRunner
{
    StateSaver stateSaver;

    public TimeSpan MinSaveInterval = TimeSpan.FromSeconds(5);
    public TimeSpan MaxSaveInterval = TimeSpan.FromMinutes(5);

    public StateSaverRunner(StateSaver stateSaver)
    {
        this.stateSaver = stateSaver;
    }

    public void Start()
    {
        var thread = new Thread(StateSaverThread);
        thread.Name = "StateSaver";
        thread.IsBackground = true;
        thread.Start();
    }

    void StateSaverThread()
    {
        try
        {
            var watch = new SafeStopwatch();

            // The interval bounds are copied once when the thread begins, so later changes to the
            // public fields do not reach the loop.
            var minSaveInterval = MinSaveInterval;
            var maxSaveInterval = MaxSaveInterval;

            TimeSpan currentStateCollectionTime = TimeSpan.Zero;
            stateSaver.SaveInterval = TimeSpan.FromMilliseconds(100);

            stateSaver.RegisterItem("StateCollectionTime", () =>
            {
                // currentStateCollectionTime changes only here, when the saver invokes this
                // callback and reads the stopwatch. The sleep below uses whatever value this last
                // left.
                currentStateCollectionTime = watch.Elapsed;
                return currentStateCollectionTime.ToString();
            });

            stateSaver.RegisterItem("StateUpdateInterval", () => CalcInterval(currentStateCollectionTime, minSaveInterval, maxSaveInterval).ToString());

            while (true)
            {
                try
                {
                    watch.Reset();
                    watch.Start();
                    stateSaver.Tick();
                    watch.Stop();
                }
                catch (Exception ex)
                {
                    TraceHlp2.WriteException(ex);
                }

                Thread.Sleep(CalcInterval(currentStateCollectionTime, minSaveInterval, maxSaveInterval));
            }
        }
        catch (Exception ex)
        {
            TraceHlp2.WriteException(ex);
        }
    }

    /// <summary>
    /// The sleep is a hundred times the collection time, clamped to the bounds and floored to whole
    /// seconds when above one second. For example, 0.123 s gives 12 s, 0.01 s rises to the 5 s
    /// minimum, and 4 s is capped at 300 s.
    /// </summary>
    static TimeSpan CalcInterval(TimeSpan collectTime, TimeSpan minSaveInterval, TimeSpan maxSaveInterval)
    {
        double totalSec = Math.Min(Math.Max(collectTime.TotalSeconds * 100, minSaveInterval.TotalSeconds), maxSaveInterval.TotalSeconds);

        if (totalSec > 1)
            totalSec = Math.Floor(totalSec);

        return TimeSpan.FromSeconds(totalSec);
    }
}
