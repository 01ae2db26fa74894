/*
 * Wraps an LPort channel used to send protocol requests. GetResponse passes Request objects
 * directly when the channel supports ILPortDirect; otherwise it serializes them to XML, sends the
 * text and parses the Response back. Tracing writes the XML request and response, so it applies
 * only on the text path.
 */
using System;
using Dormevan.LPort.Protocol;
using Dormevan.LPort.Remote;
using TorteBex.Library;

namespace Dormevan.LPort.OpcServer
{
    public class LPortDevice : IDisposable
    {
        public LPortDevice(ILPort lportChannel)
        {
            this.lportChannel = lportChannel;
            // Null when the channel lacks direct support, which selects the XML path in
            // GetResponse.
            lportDirect = lportChannel as ILPortDirect;
        }

        ILPort lportChannel;
        ILPortDirect lportDirect;

        public bool IsTracing;

        public ILPort LPortChannel
        {
            get { return lportChannel; }
        }

        // обработка запроса - через прямую передачу объектов (без сериализации и десериализации)
        public Response GetResponse(Protocol.Request request)
        {
            if (lportDirect != null)
                return lportDirect.GetResponse(request);
            string requestXml = XmlSerialization2.SaveToText(request);
            return XmlSerialization2.LoadFromText<Response>(GetResponseXml(requestXml));
        }

        // обработка запроса в виде строки
        string GetResponseXml(string request)
        {
            if (IsTracing) TraceHlp2.Write(request);
            string response = lportChannel.GetResponseXml(request);
            if (IsTracing) TraceHlp2.Write(response);
            return response;
        }

        public void Dispose()
        {
            // Only disposable channels are released, and the reference is cleared afterwards; the
            // finalizer also calls this method.
            if (lportChannel is IDisposable)
            {
                ((IDisposable) lportChannel).Dispose();
                lportChannel = null;
            }
            GC.SuppressFinalize(this);
        }

        ~LPortDevice()
        {
            Dispose();
        }
    }
}
