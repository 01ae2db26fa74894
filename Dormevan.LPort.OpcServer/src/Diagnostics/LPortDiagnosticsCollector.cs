/*
 * Counts and times server activities for diagnostics. A caller wraps an operation in an
 * LPortDiagnosticsMeasurer and calls SetGood on success. Disposing the measurer adds one sample to
 * the collector's good or bad counter for that ActivityKind. SetQueueIsLoaded drives a StopWatch
 * that adds up how long the queue has been loaded, and DiagnosticCounters takes an XML snapshot of
 * all counters and that time. Every read and update of the shared counters and watch happens under
 * one lock, so threads can record concurrently.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;

namespace Dormevan.LPort.OpcServer.Diagnostics
{
	internal class LPortDiagnosticsCollector
	{
		/// <summary>
		/// Creates one Counter for every ActivityKind value up front, so later lookups in
		/// countersDict never miss a defined kind. The static activities array is initialized
		/// before any instance exists.
		/// </summary>
		public LPortDiagnosticsCollector()
		{
			foreach (var activity in activities)
				countersDict.Add(activity, new Counter());
		}

		public XElement DiagnosticCounters
		{
			get
			{
				lock (locker)
				{
					// The XElement constructor enumerates the lazy Select at once, so the whole
					// snapshot is read inside the lock and is consistent across activities.
					return new XElement("LPortDiagnosticCounters",
                        new XElement("QueueLoadTime", queueLoadWatch.ElapsedTime.ToString()),
						activities.Select(activity =>
						{
							Counter counter = countersDict[activity];
							// Count and Time are good plus bad. For example, 3 good operations
							// taking 10 ms and 1 bad one taking 5 ms give Count 4 and Time
							// 00:00:00.0150000 in TimeSpan's default text form.
							return new XElement(activity.ToString(),
								new XElement("Count", counter.GoodCount + counter.BadCount),
								new XElement("Time", (counter.GoodTime + counter.BadTime).ToString()),
								new XElement("GoodCount", counter.GoodCount),
								new XElement("GoodTime", counter.GoodTime.ToString()),
								new XElement("BadCount", counter.BadCount),
								new XElement("BadTime", counter.BadTime.ToString())
							);
						})
					);
				}
			}
		}

		public void AddToDiagnosticCounters(ActivityKind activity, TimeSpan time, bool isGood)
		{
			AddToDiagnosticCounters(activity, 1, time, isGood);
		}

		/// <summary>
		/// Adds a batch of count operations and their total time to the good or bad half of the
		/// activity's counter.
		/// </summary>
		public void AddToDiagnosticCounters(ActivityKind activity, int count, TimeSpan time, bool isGood)
		{
			lock (locker)
			{
				Counter counter = countersDict[activity];
				if (isGood)
				{
					counter.GoodCount += count;
					counter.GoodTime += time;
				}
				else
				{
					counter.BadCount += count;
					counter.BadTime += time;
				}
			}
		}

		/// <summary>
		/// Repeated calls with the same value change nothing: the watch only starts from stopped
		/// and only stops from running. QueueLoadTime is therefore the sum of the loaded periods.
		/// </summary>
		public void SetQueueIsLoaded(bool isLoaded)
		{
			lock (locker)
			{
				if(isLoaded && queueLoadWatch.IsRunning == false)
				{
					queueLoadWatch.Start();
				}
				else if(isLoaded == false && queueLoadWatch.IsRunning)
				{
					queueLoadWatch.Stop();
				}
			}
		}

		private class Counter
		{
			public long GoodCount;
			public TimeSpan GoodTime;
			public long BadCount;
			public TimeSpan BadTime;
		}

		/// <summary>
		/// Enum values sorted by value, which here is declaration order; this is also the order of
		/// the child elements in the snapshot.
		/// </summary>
		private static readonly ActivityKind[] activities = Enum.GetValues(typeof(ActivityKind)).Cast<ActivityKind>().ToArray();

		private Dictionary<ActivityKind, Counter> countersDict = new Dictionary<ActivityKind, Counter>();
		private object locker = new object();
        private StopWatch queueLoadWatch = new StopWatch();
	}

	/// <summary>
	/// Times one operation from construction to Dispose, measured with Environment.TickCount in
	/// milliseconds. The sample counts as bad unless SetGood was called first, so an exception that
	/// skips SetGood is recorded as a failure.
	/// </summary>
	internal class LPortDiagnosticsMeasurer : IDisposable
	{
		public LPortDiagnosticsMeasurer(LPortDiagnosticsCollector collector, ActivityKind activity)
		{
			this.collector = collector;
			this.activity = activity;

			startTickCount = Environment.TickCount;
			isGood = false;
		}

		public void SetGood()
		{
			this.isGood = true;
		}

		public bool IsGood
		{
			get { return isGood; }
		}

		public void Dispose()
		{
			// Each Dispose call records one more sample, so disposing twice counts the operation
			// twice.
			TimeSpan elapsedTime = TimeSpan.FromMilliseconds(Environment.TickCount - startTickCount);
			collector.AddToDiagnosticCounters(activity, elapsedTime, this.IsGood);
		}

		private LPortDiagnosticsCollector collector;
		private ActivityKind activity;
		private int startTickCount;
		private bool isGood;
	}

    /// <summary>
    /// A millisecond timer that can be stopped and restarted; elapsed time carries over across runs
    /// until Reset.
    /// </summary>
    internal class StopWatch
    {
        public void Start()
        {
            if (isRunning == false)
            {
                startTickCount = Environment.TickCount;
                isRunning = true;
            }
        }

        public void Stop()
        {
            if (isRunning)
            {
                // Folds the current run into elapsedTime before clearing isRunning, because
                // RunningTime reads zero once the watch is stopped.
                elapsedTime += RunningTime;
                isRunning = false;
            }
        }

        public bool IsRunning
        {
            get { return isRunning; }
        }

        public void Reset()
        {
            elapsedTime = TimeSpan.Zero;
            startTickCount = 0;
            isRunning = false;
        }

        public TimeSpan RunningTime
        {
            get
            {
                if(isRunning == false)
                    return TimeSpan.Zero;
                return TimeSpan.FromMilliseconds(Environment.TickCount - startTickCount);
            }
        }

        public TimeSpan ElapsedTime
        {
            get
            {
                // Total of finished runs plus the current one. For example, a 2 s run that was
                // stopped, followed by a new run 1 s in, gives 3 s.
                return elapsedTime + RunningTime;
            }
        }

        private TimeSpan elapsedTime;
        private int startTickCount;
        private bool isRunning;
    }
}
