/*
 * Two IChannelPool implementations built on BaseChannelPool. DirectChannelsPool takes its channel
 * count from application settings and returns a capture that carries no channel. NullChannelsPool
 * reports zero channels and makes the caller wait out the whole timeout before it returns null.
 */
using System;
using TorteBex.Library;
using Dormevan.LPort.Protocol;
using Dormevan.LPort.Remote;
using System.Threading;
using System.Configuration;

namespace Dormevan.LPort.OpcServer
{
    class DirectChannelsPool : BaseChannelPool, IChannelPool
    {
        int channelCount;
        public DirectChannelsPool()
        {
            // If converting the setting yields null, the count falls back to 10.
            this.channelCount = ConfigurationManager.AppSettings["LPort.DirectChannelsPool.ChannelCount"].ToTypeOrDefault<int?>() ?? 10;
        }
        public int ChannelCount
        {
            get { return channelCount; }
        }

        public IChannelCapture CaptureChannel(TimeSpan timeOut)
        {
            return new Capture();
        }
        class Capture : IChannelCapture
        {
            public IChannel Channel
            {
                get { return null; }
            }
            public void Dispose()
            {
            }
        }
    }

    class NullChannelsPool : BaseChannelPool, IChannelPool
    {
        public int ChannelCount
        {
            get { return 0; }
        }

        public IChannelCapture CaptureChannel(TimeSpan timeOut)
        {
            // The calling thread is blocked for the full timeout before the null result, even
            // though this pool never captures a channel.
            Thread.Sleep(timeOut);
            return null;
        }
    }
}
