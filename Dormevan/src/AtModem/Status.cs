/*
 * Defines the callback that receives modem status reports and the enums that those reports and
 * errors use. Most enums and their members carry an EnumDisplayName attribute with a user-facing
 * label. ModemErrorException uses that label as its default message.
 */
namespace Dormevan.AtModem
{
  using System;

  using TorteBex.Library;

  /// <summary>
  /// Implementers are told of each modem state change and registration change, and ReportError
  /// pairs a ModemError code with an exception.
  /// </summary>
  public interface IModemStatusCallback
  {
    void ReportModemState(ModemState modemState);
    void ReportRegistrationState(RegistrationState registrationState);
    void ReportError(ModemError error, Exception exc);
  }

  [ReflectionHlp.EnumDisplayName("Состояние модема")]
  public enum ModemState
  {
    [ReflectionHlp.EnumDisplayName("Неизвестно")]
    Unknown,
    [ReflectionHlp.EnumDisplayName("Получение информации о модеме")]
    GettingModemInfo,
    [ReflectionHlp.EnumDisplayName("Бездействие")]
    Idle,
    [ReflectionHlp.EnumDisplayName("Инициализация")]
    Initializing,
    [ReflectionHlp.EnumDisplayName("Дозвон")]
    Dialing,
    [ReflectionHlp.EnumDisplayName("Передача данных")]
    Communicating,
    [ReflectionHlp.EnumDisplayName("Рассоединение")]
    Disconnecting,
    [ReflectionHlp.EnumDisplayName("Ожидание входящего звонка")]
    WaitingForRing,
    [ReflectionHlp.EnumDisplayName("Отвечаем на входящий звонок")]
    Answering,
    [ReflectionHlp.EnumDisplayName("Перезапускается")]
    Restarting,
    [ReflectionHlp.EnumDisplayName("Ошибка")]
    Error,
    // Other names read in Modem.cs for the same states.
    Connected = Communicating,
    CommandMode = Idle
  }

  [ReflectionHlp.EnumDisplayName("Ошибка модема")]
  public enum ModemError
  {
    [ReflectionHlp.EnumDisplayName("Нет ошибки")]
    NoError,
    [ReflectionHlp.EnumDisplayName("Неизвестная ошибка")]
    Unknown,
    [ReflectionHlp.EnumDisplayName("Нет порта")]
    NoPort,
    [ReflectionHlp.EnumDisplayName("Порт занят другим приложением")]
    PortBusy,
    [ReflectionHlp.EnumDisplayName("Нет модема")]
    NoModem,
    [ReflectionHlp.EnumDisplayName("Не вставлена SIM-карта")]
    SimNotInserted,
    [ReflectionHlp.EnumDisplayName("Незарегистр. SIM-карта")]
    SimNotRegistered
  }

  [ReflectionHlp.EnumDisplayName("Состояние SIM-карты")]
  public enum ModemSimPinStatus
  {
    [ReflectionHlp.EnumDisplayName("Неизвестно")]
    Unknown,
    [ReflectionHlp.EnumDisplayName("Нет SIM-карты")]
    SimNotInserted,
    [ReflectionHlp.EnumDisplayName("ОК")]
    Ready,
    [ReflectionHlp.EnumDisplayName("Требуется ввод PIN-кода")]
    SimPin,
    [ReflectionHlp.EnumDisplayName("Требуется ввод PUK-кода")]
    SimPuk,
    [ReflectionHlp.EnumDisplayName("Требуется ввод PIN2-кода")]
    SimPin2,
    [ReflectionHlp.EnumDisplayName("Требуется ввод PUK2-кода")]
    SimPuk2
  }

  [ReflectionHlp.EnumDisplayName("Состояние регистрации в сети")]
  public enum RegistrationState
  {
    [ReflectionHlp.EnumDisplayName("Незарегистрирован")]
    NotRegisteredNotSearching = 0,
    [ReflectionHlp.EnumDisplayName("OK")]
    Registered = 1,
    [ReflectionHlp.EnumDisplayName("Идет регистрация")]
    NotRegisteredSearching = 2,
    [ReflectionHlp.EnumDisplayName("Отказано")]
    RegistrationDenied = 3,
    [ReflectionHlp.EnumDisplayName("Неизвестно")]
    Unknown = 4,
    [ReflectionHlp.EnumDisplayName("Роуминг")]
    RegisteredRoaming = 5
  }

  public enum AtConnectionKind
  {
    Answer,
    Dial
  }

  /// <summary>
  /// The values are not consecutive. Casting 1 or 2 yields a value with no name, and
  /// default(RingStatus) is Ready.
  /// </summary>
  public enum RingStatus
  {
    Ready = 0,
    Ringing = 3,
    InProgress = 4
  }
}
