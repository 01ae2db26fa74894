/*
 * Runs registered checker delegates on a background thread, each at its own interval. Static
 * helpers probe memory, force garbage collection and stress the process's memory for testing. The
 * thread wakes once a second and copies the checker list under the lock, so AddChecker may run
 * concurrently. It then invokes every checker whose interval has passed; an exception from one
 * checker is logged and does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using TorteBex.Library;
using SoftTech.Diagnostics;

namespace Dormevan.Opc.Diagnostics;

public class WatchDog
{
    class Checker
    {
        public Executter Invoke;
        public TimeSpan? Interval;
        public DateTime? LastRunTime;
    }

    List<Checker> checkers = new();
    object locker = new();

    public WatchDog()
    {
    }

    public void AddChecker(Executter checker, TimeSpan checkInterval)
    {
        lock (locker)
        {
            checkers.Add(new()
            {
                Invoke = checker,
                Interval = checkInterval,
            });
        }
    }

    public void Start()
    {
        var thread = new Thread(WatchDogThread);
        thread.Name = "WatchDog";
        thread.IsBackground = true;
        thread.Start();
    }

    void WatchDogThread()
    {
        try
        {
            while (true)
            {
                Thread.Sleep(TimeSpan.FromSeconds(1));

                Checker[] checkers;

                lock (locker)
                    checkers = this.checkers.ToArray();

                foreach (var checker in checkers)
                {
                    try
                    {
                        // A new checker's interval counts from the first poll that sees it.
                        if (checker.LastRunTime == null)
                            checker.LastRunTime = DateTime.UtcNow;

                        // A checker runs only once its interval has strictly passed, checked in
                        // one-second steps, so it can fire up to about a second late. LastRunTime
                        // is set before the call, so a checker that throws still waits a full
                        // interval.
                        if (checker.LastRunTime + checker.Interval < DateTime.UtcNow)
                        {
                            checker.LastRunTime = DateTime.UtcNow;
                            checker.Invoke();
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceHlp2.WriteException(ex);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            TraceHlp2.WriteException(ex);
        }
    }

    /// <summary>
    /// Probes memory by allocating a 16 MB array. If the allocation throws, the failure is logged
    /// and the process is killed; the kill sits in finally, so it happens even when logging itself
    /// throws.
    /// </summary>
    public static void CheckMemory()
    {
        try
        {
            var mem = new byte[16 * 1024 * 1024];

            // Без этой строчки JIT-компилятор не видит памяти,
            // выделенной для массива, с которым он работает.
            _ = mem[0];
        }
        catch (Exception ex1)
        {
            try
            {
                TraceHlp2.WriteException(new("Кончилась виртуальная память. Завершаем приложение...", ex1));
            }
            catch (Exception ex2)
            {
                TraceHlp2.WriteException(ex2);
            }
            finally
            {
                Process.GetCurrentProcess().Kill();
            }
        }
    }

    static long GetCurrentProcessVirtualMemory()
    {
        var size = Process.GetCurrentProcess().VirtualMemorySize64;

        if (size < 0)
            return uint.MaxValue + 1L + size;
        else
            return size;
    }

    /// <summary>
    /// Starts a background thread that each second allocates and keeps another block, starting at 1
    /// GiB. After a failed allocation the size halves, and a halved size within (1 MiB, 16 MiB]
    /// drops straight to 1 MiB. So if 32 MiB fails, the next attempt is 1 MiB.
    /// </summary>
    internal static void TestWatchDog()
    {
        long nextMemoryEatSize = 1024 * 1024 * 1024;
        long totalMemoryEatSize = 0;

        var eatMemory = new List<byte[]>();

        var thread = new Thread(() =>
        {
            while (true)
            {
                Thread.Sleep(TimeSpan.FromSeconds(1));

                try
                {
                    TraceHlp2.Write("Отжираем {0} байт памяти...", nextMemoryEatSize);
                    var mem = new byte[nextMemoryEatSize];
                    eatMemory.Add(mem);
                    totalMemoryEatSize += nextMemoryEatSize;
                    TraceHlp2.Write("Отожрали {0} байт памяти, всего отожрано {1}", nextMemoryEatSize, totalMemoryEatSize);
                }
                catch (Exception ex)
                {
                    TraceHlp2.WriteException(new("Не удалось отожрать", ex));
                    nextMemoryEatSize /= 2;

                    if (nextMemoryEatSize <= 16 * 1024 * 1024 && nextMemoryEatSize > 1 * 1024 * 1024)
                        nextMemoryEatSize = 1 * 1024 * 1024;
                }
            }
        });

        thread.Name = "WatchDogTest";
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Forces a full collection and logs how long it took.
    /// </summary>
    public static void GcCollect()
    {
        var watch = new SafeStopwatch();
        watch.Start();
        GC.Collect();
        watch.Stop();

        TraceHlp2.Write("Собрали мусор (заняло {0})", watch.Elapsed);
    }
}
