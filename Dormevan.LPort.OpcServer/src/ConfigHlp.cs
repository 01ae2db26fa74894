/*
 * Creates a configuration file by copying its example when the configuration is absent. A copy
 * failure is traced and swallowed, so the caller continues without the file.
 */
using System;
using System.IO;
using TorteBex.Library;

namespace Dormevan.LPort.OpcServer
{
    [ToLibrary("TorteBex.Library")]
    public static class ConfigHlp
    {
        public static void CopyFromExampleIfNotExists(string configPath, string examplePath)
        {
            if (!File.Exists(configPath))
            {
                try
                {
                    File.Copy(examplePath, configPath);
                }
                catch (Exception e)
                {
                    TraceHlp2.WriteException(e);
                }
            }
        }
    }
}
