
using LANTAVEX.Common.Packets.Statuses;

namespace LANTAVEX.Common.Packets.Devices.BPR_2T
{
    /// <summary>
    /// Команды Устройства управления ВОЛС-ОВ
    /// </summary>
    public enum Commands : byte
    {
        /// <summary>
        /// Members after Status and SetMode take implicit values 2 to 5, so inserting a member
        /// shifts every later code.
        /// </summary>
        Status = 0,                             // Состояние устройства
        SetMode = 1,                            // Установить режим работы
        SetCurrentLoopAmperage,                 // Установить ток в линейном токе
        SetConfig,                              // Установить конфигурацию
        GetCurrentLoopAmperage,                 // Запросить значения линейного тока
        /// <summary>
        /// Reply to GetCurrentLoopAmperage; the request and reply pair differ by one.
        /// </summary>
        CurrentLoopAmperage                     // Значения линейного тока
    };
}
