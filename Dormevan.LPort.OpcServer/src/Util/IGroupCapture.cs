using System;

namespace Dormevan.LPort.OpcServer.Util
{
    /// <summary>
    /// Захват группы запросов GroupingQueue; Dispose отпускает группу.
    /// </summary>
    public interface IGroupCapture<TGroupKey, TRequest> : IDisposable
    {
        TGroupKey GroupKey { get; }
        int RequestCount { get; }
        /// <summary>
        /// Takes the group's queued requests, and the group stays captured until Dispose.
        /// </summary>
        TRequest[] DequeueRequests();
    }
}
