namespace Dormevan.LPort.OpcServer
{
    /// <summary>
    /// Приоритет запроса.
    /// </summary>
    enum Priority
    {
        /// <summary>
        /// Максимальный (например, чтение конфигурации устройства).
        /// </summary>
        Config = 0,

        /// <summary>
        /// Высокий (например, запрос данных с пользовательского клиента).
        /// </summary>
        DaRequest,

        /// <summary>
        /// Средний (например, запрос advising DA данных с пользовательского клиента).
        /// </summary>
        DaAdvise,

        /// <summary>
        /// Высокий (например, запрос данных с пользовательского клиента).
        /// </summary>
        HdaRequest,

        /// <summary>
        /// Низкий (например, запрос HDA advising данных с пользовательского клиента).
        /// </summary>
        HdaAdvise,

        /// <summary>
        /// Пользовательские запросы, которые вообще могут не выполняться (http-мост).
        /// </summary>
        User,
    }
}
