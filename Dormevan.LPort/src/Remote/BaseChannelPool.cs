using System;
using Dormevan.LPort.Protocol;

namespace Dormevan.LPort.Remote
{
	public class ChannelProblemInfo
	{
		public Exception Error;
	}

	public interface IChannelPool
	{
		int ChannelCount { get; }

		IChannelCapture CaptureChannel(TimeSpan timeOut);

		void ReportChannelState(IChannelCapture channelCapture, ChannelState channelState, string info);

		void ReportBadChannel(IChannelCapture channelCapture, ChannelProblemInfo problemInfo);
	}

	public class BaseChannelPool : IChannelPool
	{
		/// <summary>
		/// The base pool has no channels: capture throws NotSupportedException unless overridden.
		/// </summary>
		public virtual int ChannelCount { get { return 0; } }
		public virtual IChannelCapture CaptureChannel(TimeSpan timeOut) { throw new NotSupportedException(); }

		/// <summary>
		/// Reports are ignored here. These methods are not virtual, so a subclass can only hide
		/// them, and calls through IChannelPool still reach them.
		/// </summary>
		public void ReportChannelState(IChannelCapture channelCapture, ChannelState channelState, string info)
		{
		}

		public void ReportBadChannel(IChannelCapture channelCapture, ChannelProblemInfo problemInfo)
		{
		}
	}
}
