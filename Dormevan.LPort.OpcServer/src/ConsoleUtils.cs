/*
 * Returns an unset event that a Ctrl-C press sets; the press is cancelled so the process keeps
 * running, and any failure to subscribe is ignored.
 */
using System;
using System.Threading;

namespace Dormevan.LPort.OpcServer
{
    public static class ConsoleUtils
    {
        public static ManualResetEvent CtrlCHandler()
        {
            var quitEvent = new ManualResetEvent(false);
            try
            {
                Console.CancelKeyPress += (sender, eArgs) =>
                {
                    quitEvent.Set();
                    eArgs.Cancel = true;
                };
            }
            catch
            {
            }
            return quitEvent;
        }

    }
}
