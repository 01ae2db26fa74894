/*
 * Contract for one device: a fixed Guid, an editable name, URL and enabled and changed flags, and
 * read-only communication status, queue position, last error, call times, call counters and byte
 * totals.
 */
using System;

namespace Dormevan.LPort.OpcServer.Interface
{
	public interface ILPortDevice
	{
		Guid Id { get; }

		string Name { get; set; }

		string Url { get; set; }

		bool IsEnabled { get; set; }

		bool IsChanged { get; set; }

		bool IsConfigRead { get; }

		CommunicationStatus Status { get; }

		int? QueuePosition { get; }

		string LastError { get; }

		DateTime? LastCall { get; }

		DateTime? LastSuccessCall { get; }

		int TotalCallsCount { get; }

		int FailedCallsCount { get; }

		DateTime? AdviseDepth { get; }

		int SentBytes { get; }

		int ReceivedBytes { get; }

		TimeSpan? DisplayDeviceTimeDelta { get; }
	}
}
