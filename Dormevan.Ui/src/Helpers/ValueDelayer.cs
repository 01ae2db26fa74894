/*
 * Debounces string input: every Update restarts a timer, and Delayed fires with the latest value
 * only once no new value has arrived within the interval.
 */
using System;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Dormevan.Ui.Helpers
{
    public class ValueDelayer : IDisposable
    {
        private Timer _timer;
        private string _value = string.Empty;

        public EventHandler<string> Delayed;

        public ValueDelayer(int interval)
        {
            _timer = new Timer(interval);
            _timer.Elapsed += OnElapsed;
            // One-shot timer: with a 300 ms interval, updates at 0, 100 and 200 ms raise Delayed
            // once, near 500 ms, with the value from 200 ms.
            _timer.AutoReset = false;
        }

        private void OnElapsed(object? source, ElapsedEventArgs e)
        {
            Delayed?.Invoke(this, _value);
        }

        public void Update(string value)
        {
            _timer.Stop();
            _value = value;
            _timer.Start();
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Elapsed -= OnElapsed;
            _timer.Dispose();
        }
    }
}
