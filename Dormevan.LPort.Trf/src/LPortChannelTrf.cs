using System;
using Dormevan.LPort.Protocol;
using Dormevan.LPort.Remote;

namespace Dormevan.LPort.Trf
{
  /// <summary>
  /// ТРФ-канал связи с конфигурационным пакетом доп данных.
  /// </summary>
  public class LPortChannelTrf : ILPort, ILPortDirect, IDisposable
  {
    /// <summary>
    /// Dispose releases only this object; the bridge is never disposed here and can outlive the
    /// channel.
    /// </summary>
    private IDisposable channel;
    LPortTrfBridge lportTrfBridge;

    public LPortChannelTrf(IDisposable channel, LPortTrfBridge lportTrfBridge) {
      this.channel = channel;
      this.lportTrfBridge = lportTrfBridge;
    }

    /// <summary>
    /// Получить мост трф-сервера.
    /// </summary>
    public LPortTrfBridge LPortTrfBridge
    {
      get { return lportTrfBridge; }
    }

    /// <summary>
    /// Получить ответ на xml-запрос.
    /// </summary>
    /// <param name="requestXml">xml-запрос</param>
    /// <returns>xml-ответ.</returns>
    public String GetResponseXml(String requestXml) {
      return lportTrfBridge.GetResponseXml(requestXml);
    }

    public void Dispose() {
      // Disposes the channel, if present, without touching the bridge.
      using (channel) { }
    }

    #region ILPortDirect Members

    /// <summary>
    /// This is the same dispatch as GetResponseXml without the XML round trip, and exceptions from
    /// the bridge pass straight through.
    /// </summary>
    public Response GetResponse(Request request) {
      return lportTrfBridge.GetResponse(request);
    }

    #endregion
  }
}
