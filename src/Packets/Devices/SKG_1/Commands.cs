namespace LANTAVEX.Common.Packets.Devices.SKG_1
{
    /// <summary>
    /// Команды СКГ-1
    /// </summary>
    public enum Commands : byte
    {
        /// <summary>
        /// Implicit codes 0 to 5 follow declaration order; reordering changes what is sent and
        /// parsed.
        /// </summary>
        UNIT_DEVICES_COMMAND_CONFIG_ILOOP,      // Запрос конфигурации + ILOOP
        UNIT_DEVICES_COMMAND_SET_PREFILTER,     // Установка предварительного фильтра
        SKGDebugBuffer,                         // Пакет отладки
        DebugInfo,                              // информация о сбое помехи
        DebugInfo1,                             // отладочная информация
        DebugInfo2,                             // Информация о новых параметрах анализа помехи
    };
}
