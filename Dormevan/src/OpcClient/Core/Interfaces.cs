using System;

namespace Dormevan.OpcClient.Core
{
    /// <summary>
    /// Command queue for remote probes: they fetch commands, report status and results, and through
    /// the base interface subscribe to data.
    /// </summary>
    public interface IDraftManager : ISubscriptionProcessor
    {
        [Obsolete("Используйте GetNewCommandsOrWait")]
        CommandInfo[] GetNewCommands(string draftName);
        /// <summary>
        /// isFailed marks the command as having failed rather than succeeded.
        /// </summary>
        void SetResult(
            Guid commandId, string draftName, byte[] result, string displayDescription, string resultDescription,
            bool isFailed);

        void UpdateStatus(Guid commandId, string draftName, string displayDescription, string resultDescription);
        bool IsAlive();
        void AddCommands(CommandInfo[] commandInfos);
        CommandStatus[] GetCommandsStatus(Guid[] commandIds);
        CommandResult[] GetCommandsResult(Guid[] commandIds);

        /// <summary>
        /// Отдает новые команды. Если новых команд нет, то будет ожидать появления в течение указанного таймаута.
        /// </summary>
        /// <param name="draftName">Идентификтор черновика</param>
        /// <param name="timeout">Интервал ожидания новых команд</param>
        /// <param name="continuationPoint">Параметр для продолжения запроса</param>
        CommandInfo[] GetNewCommandsOrWait(string draftName, TimeSpan timeout, ref string continuationPoint);

        /// <summary>
        /// Асинхронно возвращает новые команды для черновика. (Начало операции).
        /// Если новых команд нет - будет ожидать появления в течение указанного таймаута.
        /// </summary>
        /// <param name="draftName">Идентификатор черновика</param>
        /// <param name="continuationPoint">Параметр для продолжения запроса</param>
        /// <returns>Дескриптор запроса</returns>
        string Begin_GetNewCommands(string draftName, string continuationPoint);

        /// <summary>
        /// Получает статус операции Запроса новых команд в асинхронном режиме.
        /// </summary>
        /// <param name="request">Параметры для продолжения выполнения операции Begin_GetNewCommands</param>
        /// <param name="timeout">Интервал ожидания новых команд</param>
        /// <returns>Статус запроса.</returns>
        WaitResponse WaitWithStatus(WaitRequest request, TimeSpan timeout);

        /// <summary>
        /// Асинхронно возвращает новые команды для черновика. (Конец операции).
        /// </summary>
        /// <param name="handle">Дескриптор запроса полученный из метода Begin_GetNewCommands</param>
        CommandInfo[] End_GetNewCommands(string handle, out string continuationPoint);

        /// <summary>
        /// Регистрация черновика.
        /// </summary>
        /// <param name="draftName">имя черновика</param>
        /// <param name="registrationTime">Время регистрации черновика</param>
        void Register(string draftName, DateTime registrationTime);

        /// <summary>
        /// Дерегистрация черновика.
        /// </summary>
        /// <param name="draftName">имя черновика для закрытия</param>
        void Unregister(string draftName);
    }

    public interface ISubscriptionProcessor
    {
        /// <summary>
        /// All subscriptions of one group are addressed by groupId.
        /// </summary>
        void Subscribe(Guid groupId, SubscriptionRequest[] requests);
        /// <summary>
        /// Blocks for at most timeout; continuationPoint is carried over between calls as in
        /// GetNewCommandsOrWait.
        /// </summary>
        SubscriptionData[] GetDataOrWait(Guid groupId, TimeSpan timeout, ref string continuationPoint);
        void Unsubscribe(Guid groupId, Guid[] subscriptionIds);
    }
}
