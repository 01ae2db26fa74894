/*
 * Provides file logging through FileLog, a no-op log, and an extension that writes any
 * serializable value as a timestamped XML entry. WriteToLog serializes the value and wraps its
 * root element in a LogMessage with the action name. It then serializes that message and hands the
 * text to the ITextLog as one line followed by a blank line.
 */
using System;
using TorteBex.Library;
using SoftTech.Diagnostics.Logging;

namespace Dormevan.LPort.OpcServer.Diagnostics
{
    internal class TextLog : ITextLog
	{
        public TextLog(string baseLogFilePath, long maxLogSize)
        {
            fileLog = new FileLog(baseLogFilePath, maxLogSize);
        }

        /// <summary>
        /// Text always goes through WriteLine, so each Write call ends a line.
        /// </summary>
        public void Write(string text)
        {
            WriteLine(text);
        }

        public void WriteLine(string text)
        {
            fileLog.WriteLine(text);
        }

        /// <summary>
        /// Clearing fileLog makes a second Dispose do nothing; errors during disposal are traced
        /// rather than thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (fileLog != null)
                {
                    fileLog.Dispose();
                    fileLog = null;
                }
            }
            catch (Exception ex)
            {
                TraceHlp2.WriteException(ex);
            }
        }

        FileLog fileLog;
    }

    /// <summary>
    /// Discards all text, for callers that need an ITextLog without any output.
    /// </summary>
    internal class DummyTextLog : ITextLog
    {
        public void Write(string text)
        {

        }

        public void WriteLine(string text)
        {

        }

        public void Dispose()
        {

        }
    }

    static class TextLogExtensions
    {
        /// <summary>
        /// A null log does nothing. Any serialization or write failure is traced and swallowed, so
        /// logging never throws to the caller.
        /// </summary>
        public static void WriteToLog<T>(this ITextLog log, string action, T value)
        {
            if (log != null)
            {
                try
                {
                    string xml = XmlSerialization2.SaveToText(value);

                    // Parsing the value's XML gives an XmlElement that LogMessage can embed as
                    // markup under Value instead of as escaped text.
                    var valueDoc = new System.Xml.XmlDocument();
                    valueDoc.LoadXml(xml);

                    var message = new LogMessage()
                    {
                        Time = DateTime.Now,
                        Action = action,
                        Value = valueDoc.DocumentElement
                    };

                    string messageXml = XmlSerialization2.SaveToText(message);

                    log.WriteLine(messageXml);
                    // The blank line separates consecutive entries.
                    log.WriteLine("");
                }
                catch (Exception ex)
                {
                    TraceHlp2.WriteException(ex);
                }
            }
        }
    }
}
