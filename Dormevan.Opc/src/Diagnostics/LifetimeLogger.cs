/*
 * Records process lifetime events as one-line XML elements in a log, and detects unclean exits
 * through a marker file that holds the last alive time. OnStart logs Crashed if a marker from an
 * earlier run is still present, then logs Started and writes a fresh marker. OnAlive overwrites
 * the marker with the current time. OnStop logs Stopped and deletes the marker, so only a run that
 * never reached OnStop leaves one behind.
 */
using System;
using System.IO;
using System.Xml;
using TorteBex.Library;
using SoftTech.Diagnostics.Logging;

namespace Dormevan.Opc.Diagnostics;

public class LifetimeLogger
{
    public readonly string LastAliveTimeFilePath;

    FileLog log;
    readonly object writeLocker = new();

    public LifetimeLogger(string logPath, string lastAliveTimeFilePath)
    {
        log = new FileLog(logPath, 100000L);
        this.LastAliveTimeFilePath = lastAliveTimeFilePath;
    }

    public void OnStart()
    {
        DateTime lastAliveTime;

        if (Crashed(out lastAliveTime))
            WriteEvent("Crashed", lastAliveTime);

        WriteEvent("Started", DateTime.Now);
        OnAlive();
    }

    public void OnAlive()
    {
        try
        {
            File.WriteAllText(LastAliveTimeFilePath, XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local));
        }
        catch (Exception ex)
        {
            TraceHlp2.WriteException(ex);
        }
    }

    public void OnStop()
    {
        WriteEvent("Stopped", DateTime.Now);

        try
        {
            File.Delete(LastAliveTimeFilePath);
        }
        catch (Exception ex)
        {
            TraceHlp2.WriteException(ex);
        }
    }

    /// <summary>
    /// When the marker is missing or its text does not parse, this returns false with
    /// DateTime.MaxValue. A damaged marker is therefore logged as an exception, not reported as a
    /// crash.
    /// </summary>
    bool Crashed(out DateTime lastAliveTime)
    {
        if (File.Exists(LastAliveTimeFilePath))
        {
            try
            {
                lastAliveTime = XmlConvert.ToDateTime(File.ReadAllText(LastAliveTimeFilePath), XmlDateTimeSerializationMode.Local);
                return true;
            }
            catch (Exception ex)
            {
                TraceHlp2.WriteException(ex);
            }
        }

        lastAliveTime = DateTime.MaxValue;
        return false;
    }

    void WriteEvent(string eventName, DateTime time)
    {
        var line = string.Format("<{0} time=\"{1}\"/>", eventName, XmlConvert.ToString(time, XmlDateTimeSerializationMode.Local));

        // The lock serializes log writes from different callers; the marker file writes in OnAlive
        // and OnStop are not under it.
        lock (writeLocker)
            log.WriteLine(line);
    }
}
