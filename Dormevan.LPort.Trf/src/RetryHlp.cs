using TorteBex.Library;
using System;
using System.Threading;

namespace Dormevan.LPort.Trf
{
  /// <summary>
  /// Повторное выполнение операций при ошибках.
  /// </summary>
  public static class RetryHlp
  {
    /// <summary>
    /// Выполнить вызов функции до успешного выполнения, но не более заданного количества раз.
    /// После превышения заданного количества попыток, будет выброшено исключение.
    /// </summary>
    /// <typeparam name="T">Тип итогового возвращаемого значения.</typeparam>
    /// <param name="retryCount">Максимально количество попыток.</param>
    /// <param name="getter">Операция вызывающая долгую функцию.</param>
    /// <returns>Полученное значение.</returns>
    public static T RetryOnException<T>(int retryCount, Getter<T> getter) {
      return RetryOnException(retryCount, getter, TimeSpan.Zero);
    }

    /// <summary>
    /// Выполнить вызов функции до успешного выполнения, но не более заданного количества раз.
    /// После превышения заданного количества попыток, будет выброшено исключение.
    /// </summary>
    /// <typeparam name="T">Тип итогового возвращаемого значения.</typeparam>
    /// <param name="retryCount">Максимально количество попыток.</param>
    /// <param name="getter">Операция вызывающая долгую функцию.</param>
    /// <param name="pauseBetweenRetries">Продолжительность паузы между попытками.</param>
    /// <returns>Полученное значение.</returns>
    public static T RetryOnException<T>(int retryCount, Getter<T> getter, TimeSpan pauseBetweenRetries) {
      // With retryCount of zero or less the getter is never called and default(T) is returned
      // without an exception.
      for (var i = 0; i < retryCount; i++) {
        try {
          return getter();
        }
        catch (Exception ex) {
          TraceHlp2.WriteException(new Exception(string.Format("Попытка {0} из {1} провалилась", i + 1, retryCount), ex));
          // The last failure is rethrown with its original stack; earlier ones are traced and
          // followed by the pause.
          if (i == retryCount - 1) throw;
          // With TimeSpan.Zero this yields the thread's time slice instead of waiting.
          Thread.Sleep(pauseBetweenRetries);
        }
      }
      return default(T);
    }
  }
}
