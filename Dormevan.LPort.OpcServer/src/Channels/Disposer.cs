namespace Dormevan.LPort.Channels
{
    using System;
    using TorteBex.Library;

    /// <summary>
    /// Освобождает переданные ресурсы по порядку (null пропускаются). Ошибка одного ресурса
    /// пишется в трассу и не мешает освободить остальные. Повторный Dispose ничего не делает.
    /// </summary>
    public class Disposer : IDisposable
    {
        private IDisposable[] items;

        public Disposer(params IDisposable[] items)
        {
            this.items = items;
        }

        public void Dispose()
        {
            var toDispose = items;
            // items is cleared before the loop, so a repeated call, or one made from inside an
            // item's Dispose, finds nothing to do.
            items = null;
            // A null params array is treated as empty.
            foreach (var item in toDispose ?? new IDisposable[0])
            {
                try
                {
                    if (item != null)
                        item.Dispose();
                }
                catch (Exception e)
                {
                    TraceHlp2.WriteException(e);
                }
            }
        }
    }
}
