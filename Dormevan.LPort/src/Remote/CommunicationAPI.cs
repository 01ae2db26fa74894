using System;
using Dormevan.LPort.Protocol;

namespace Dormevan.LPort.Remote
{
	public interface ILPortDriver
	{
		ILPort CreateLPortLink(IChannel channel, string urlString, IServiceProvider serviceProvider, object builder);
	}

	public interface ILPort
	{
		/// <summary>
		/// Takes and returns serialized Request and Response XML. ILPortDirect exchanges the same
		/// messages as objects.
		/// </summary>
		string GetResponseXml(string requestXml);
	}

	public interface ILPortDirect
	{
		Response GetResponse(Request request);
	}

	public enum ChannelState
	{
		Idle,
		Connecting,
		TransferringData,
		Disconnecting
	}

	/// <summary>
	/// Disposing the capture gives the channel back to its pool.
	/// </summary>
	public interface IChannelCapture : IDisposable
	{
		IChannel Channel { get; }
	}
}
