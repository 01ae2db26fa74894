using System;
using System.IO;
using Dormevan.IO.Lapb;

namespace Dormevan.LPort.Trf;

/// <summary>
/// Channel over a link-layer stream; the passed disposable is closed along with the channel, the
/// stream itself is only exposed.
/// </summary>
public class LapbBinaryChannel : BaseBinaryChannel
{
    private readonly IDisposable       disposable;
    private readonly Stream lapbStream;

    public LapbBinaryChannel(IDisposable disposable, Stream lapbStream)
    {
        this.disposable = disposable;
        this.lapbStream = lapbStream;
    }

    public override Stream BaseStream
    {
        get { return lapbStream; }
    }

    protected override void Dispose(bool disposing)
    {
        // The finally runs base disposal even if closing the disposable throws.
        try {
            if (disposing)
                // Да, как бы странно это не выглядело. Здесь using необходим чтобы вызвался Close у потока.
                using (disposable)
                    return;
        } finally {
            base.Dispose(disposing);
        }
    }
}
