using LANTAVEX.Common.Packets.Statuses;


namespace LANTAVEX.Common.Packets.Devices.DPS_9A
{  
    /// <summary>
    /// Команды ДПС-9А
    /// </summary>
    public enum Commands : byte
    {
        /// <summary>
        /// Codes are scoped by unit and device type, so they may repeat those of other devices.
        /// </summary>
        DebugData = 0,                  // Отладочные данные
        SetPulseViewWindow = 1          // Установить окно просмотра сигнала
    }
}
