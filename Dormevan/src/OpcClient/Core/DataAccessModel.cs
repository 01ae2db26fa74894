/*
 * Messages for asking about command status and results, for waiting on asynchronous requests
 * through a handle and a continuation point, and for describing commands.
 */
using System;

namespace Dormevan.OpcClient.Core
{
    public class GetCommandStatusRequest
    {
        public Guid[] CommandIds;
    }

    public class WaitRequest
    {
        public string Handle;
        public string ContinuationPoint;
    }

    public class WaitResponse
    {
        public string Handle;
        public string Status;
        public bool IsFinished;
        /// <summary>
        /// Passed back in the next WaitRequest to resume from where this response stopped.
        /// </summary>
        public string ContinuationPoint;
    }

    public class CommandInfo
    {
        public Guid CommandId;
        public string Kind;
        public string Args;
        public DateTime StartTime;
    }

    public class CommandResult
    {
        public Guid CommandId;
        public string DisplayResultDescription;
        public byte[] Result;
        /// <summary>
        /// Null means no success or failure value has been set.
        /// </summary>
        public bool? IsSuccessExecution;
        public DateTime EndTime;
    }

    public class CommandStatus
    {
        public Guid CommandId;
        public string StatusDescription;
        public bool? IsSuccessExecution;
    }
}
