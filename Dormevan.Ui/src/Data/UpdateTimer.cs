/*
 * Calls a callback again and again at a fixed interval in seconds, using a PeriodicTimer. Each run
 * first disposes the current timer, which ends any loop still waiting on it, and then loops on a
 * new one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dormevan.Ui.Data;

public class UpdateTimer
{
    private PeriodicTimer _timer;
    private int _updateTime;

    public UpdateTimer(int updateTime)
    {
        _updateTime = updateTime;
        // PeriodicTimer throws if the period is not positive, so an updateTime of 0 fails here.
        _timer = new PeriodicTimer(TimeSpan.FromSeconds(_updateTime));
    }

    public async Task RunTimer(Action updateFunc)
    {
        StopTimer();
        
        // The loop awaits this local instance, so StopTimer clearing _timer does not break it.
        // Disposing the instance makes WaitForNextTickAsync return false and ends the loop. The
        // first callback comes one full period after the start.
        var timer = new PeriodicTimer(TimeSpan.FromSeconds(_updateTime));
        _timer = timer;

        while (await timer.WaitForNextTickAsync())
        {
            updateFunc.Invoke();
        }
    }
    
    public async Task RunTimerAsync(Func<Task> updateFunc)
    {
        StopTimer();
        
        var timer = new PeriodicTimer(TimeSpan.FromSeconds(_updateTime));
        _timer = timer;

        while (await timer.WaitForNextTickAsync())
        {
            await updateFunc.Invoke();
        }
    }

    public void StopTimer()
    {
        if (_timer == null)
        {
            return;
        }
        
        _timer.Dispose();

        _timer = null;
    }
}
