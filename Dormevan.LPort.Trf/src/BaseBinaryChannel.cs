/*
 * Sends binary requests over a stream supplied by the subclass and collects the validated replies.
 * Unsolicited SOS packets read in between are passed to the session context. The isSos flag is
 * passed by reference to the parser on every read, so its state carries over between reads and
 * calls.
 */
using TorteBex.Library;
using System;
using System.IO;

namespace Dormevan.LPort.Trf
{
  public abstract class BaseBinaryChannel : IBinaryChannel_WithTimeout, IDisposable
  {
    private bool isSos;

    public abstract Stream BaseStream { get; }

    public BaseBinaryChannel() {
    }

    /// <summary>
    /// Returns responses in request order up to the first failure, so the array may be shorter than
    /// requests, and error then holds that failure.
    /// </summary>
    public BinaryResponse[] GetResponses(ITrfSessionContext context, byte[][] requests, out Exception error) {
      error = null;
      var result = new System.Collections.Generic.List<BinaryResponse>(requests.Length);
      try {
        int n = 0;
        foreach (var request in requests) {
          TraceHlp2.Write("Запрос {0}...", ++n);
          BaseStream.Write(request, 0, request.Length);
          byte[] responce; while (true) {
            responce = LPortTrfParser.ReadPacket(BaseStream, out error, ref isSos);
            // Reading continues while the parser reports SOS with no error, or while the packet is
            // SOS data for this request.
            if ((error != null || !isSos) && !LPortTrfParser.IsSosData(responce, request)) break;
            try {
              context.OnSosData(responce);
            }
            catch (Exception e) { TraceHlp2.WriteException(e); }
          }
          try {
            LPortTrfParser.CheckResponseValid(responce, request);
            result.Add(new BinaryResponse { data = responce, isSos = false });
          }
          catch (Exception e) {
            TraceHlp2.WriteException(e);
            // A read error takes precedence over the validation exception it may cause.
            if (error == null) error = e;
          }
          if (error != null) break;
        }
      }
      catch (Exception e) {
        TraceHlp2.WriteException(e);
        error = e;
      }
      return result.ToArray();
    }

    public static BinaryResponse GetResponse(Stream stream, byte[] request, out Exception error, ref bool isSos) {
      stream.Write(request, 0, request.Length);
      return new BinaryResponse { data = LPortTrfParser.ReadPacket(stream, out error, ref isSos), isSos = isSos };
    }

    #region Dispose Pattern
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    ~BaseBinaryChannel() {
      Dispose(false);
    }

    protected virtual void Dispose(bool disposing) { }
    #endregion

    #region IBinaryChannel_WithTimeout Members

    public bool CanTimeout
    {
      get { return BaseStream.CanTimeout; }
    }

    public TimeSpan ReadTimeout
    {
      get { return TimeSpan.FromMilliseconds(BaseStream.ReadTimeout); }
      // Stored in whole milliseconds; the cast truncates any fraction.
      set { BaseStream.ReadTimeout = (int)value.TotalMilliseconds; }
    }

    #endregion
  }
}
