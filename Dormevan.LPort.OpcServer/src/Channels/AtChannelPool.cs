namespace Dormevan.LPort.Channels
{
    using System;
    using System.Linq;
    using Dormevan.LPort.OpcServer.Interface;
    using Dormevan.LPort.Remote;
    using Dormevan.ModemManagement.Interface;

    /// <summary>
    /// Пул модемных линий: модемы потребителя consumerName с видом использования usageKind,
    /// выдаваемые менеджером модемов. Захват канала захватывает свободный модем.
    /// </summary>
    public class AtChannelPool : BaseChannelPool, IChannelPool
    {
        public readonly IModemManager ModemManager;
        public readonly ModemUsageKind ModemUsageKind;
        private readonly string consumerName;

        public AtChannelPool(IModemManager modemManager, string consumerName, ModemUsageKind usageKind)
        {
            ModemManager = modemManager;
            this.consumerName = consumerName;
            ModemUsageKind = usageKind;
        }

        public override int ChannelCount
        {
            // Counts the consumer's fixed modems whose usage kind shares at least one flag with
            // this pool's kind. It is recomputed from the manager on every read.
            get { return ModemManager.GetConsumerFixedModemInfos(consumerName).Count(modem => (modem.UsageKind & ModemUsageKind) != 0); }
        }

        public override IChannelCapture CaptureChannel(TimeSpan timeOut)
        {
            var modemCapture = ModemManager.CaptureFreeModem(consumerName, ModemUsageKind, timeOut);
            // Null means no free modem came up within timeOut, and the caller gets null as well.
            if (modemCapture == null)
                return null;
            // If building the channel or its serial port throws, the modem capture is released
            // before rethrowing, so a failed capture does not keep the modem busy.
            try
            {
                return new Capture(new AtChannel(modemCapture.ModemInfo), modemCapture);
            }
            catch
            {
                modemCapture.Dispose();
                throw;
            }
        }

        class Capture : IChannelCapture
        {
            private readonly AtChannel channel;
            private IModemCapture modemCapture;

            public Capture(AtChannel channel, IModemCapture modemCapture)
            {
                this.channel = channel;
                this.modemCapture = modemCapture;
            }

            public IChannel Channel
            {
                get { return channel; }
            }

            public void Dispose()
            {
                // modemCapture doubles as the disposed flag, so a second Dispose does nothing.
                if (modemCapture == null)
                    return;
                // The channel is closed before the modem is released, and a failure in one still
                // lets the other run.
                new Disposer(channel, modemCapture).Dispose();
                modemCapture = null;
            }
        }
    }
}
