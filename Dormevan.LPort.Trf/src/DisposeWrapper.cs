using TorteBex.Library;
using System;

namespace Dormevan.LPort.Trf
{
  [ToLibrary("TorteBex.Library")]
  public static class DisposeWrapper
  {
    public static DisposeWrapper<T> Wrap<T>(T value) where T : IDisposable {
      return new DisposeWrapper<T>(value);
    }
  }

  /// <summary>
  /// Класс-обертка, для организации более простой обработки ошибок. Функция Dispose() не меняет статус ресурса, то есть если ресурс освоюдился функция Dispose()не освободит его еще раз.
  /// </summary>
  [ToLibrary("TorteBex.Library")]
  public class DisposeWrapper<T> : IDisposable where T : IDisposable
  {
    private T value;
    private bool released;

    public DisposeWrapper(T value) {
      this.value = value;
    }

    /// <summary>
    /// Объект обернутого класса.
    /// </summary>
    public T Value {
      get { return value; }
    }
    /// <summary>
    /// Освобожден ли ресурс.
    /// </summary>
    public bool IsReleased {
      get { return released; }
    }

    /// <summary>
    /// Отменить обертку и получить финальное значение.
    /// </summary>
    /// <returns>Обернутое значение.</returns>
    public T Release() {
      // Release marks the wrapper done without disposing, so ownership of the value passes to the
      // caller.
      released = true;
      return value;
    }

    /// <summary>
    /// Освободить оборачиваемый объект, если он не был освобожден.
    /// </summary>
    public void Dispose() {
      // Dispose runs at most once; an exception from the value is traced, not rethrown, and the
      // wrapper still counts as released.
      if (!released) {
        try {
          if (value != null) {
            value.Dispose();
            value = default(T);
          }
        }
        catch (Exception e) {
          TraceHlp2.WriteException(e);
        }
        released = true;
      }
    }
  }
}
