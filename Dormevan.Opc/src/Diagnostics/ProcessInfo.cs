/*
 * Takes an XML-serializable snapshot of a process: its start time, memory sizes, thread and handle
 * counts and processor time, stamped with the current local time.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Dormevan.Opc.Diagnostics;

public class ProcessInfo
{
    public DateTime StartTime;
    public DateTime CurrentTime;
    public Int64 PrivateMemorySize;
    public Int64 WorkingSetSize;
    public Int64 PeakWorkingSetSize;
    public int ThreadCount;

    /// <summary>
    /// The TimeSpan is excluded from XML and carried by the string property below. That property
    /// writes it with TimeSpan.ToString and reads it back with TimeSpan.Parse, which throws on
    /// malformed text.
    /// </summary>
    [XmlIgnore]
    public TimeSpan TotalProcessorTime;

    [XmlElement("TotalProcessorTime")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public string TotalProcessorTime_ForXml
    {
        get { return TotalProcessorTime.ToString(); }
        set { TotalProcessorTime = TimeSpan.Parse(value); }
    }

    public int HandleCount;

    public static ProcessInfo GetProcessInfo(Process process)
    {
        return new()
        {
            StartTime = process.StartTime,
            CurrentTime = DateTime.Now,
            PrivateMemorySize = FixMemSize(process.PrivateMemorySize64),
            WorkingSetSize = FixMemSize(process.WorkingSet64),
            PeakWorkingSetSize = FixMemSize(process.PeakWorkingSet64),
            ThreadCount = process.Threads.Count,
            TotalProcessorTime = process.TotalProcessorTime,
            HandleCount = process.HandleCount,
        };
    }

    // Из-за бага в Mono ссылается процесс в размере -1 байт.
    // Остальные параметры в пределах нормы. Выправляем.
    static long FixMemSize(long memSize)
    {
        // A negative size is shifted up by 2^32, so -1 becomes 4294967295. Non-negative sizes pass
        // through unchanged.
        if (memSize < 0)
            return uint.MaxValue + 1L + memSize;
        else
            return memSize;
    }
}
