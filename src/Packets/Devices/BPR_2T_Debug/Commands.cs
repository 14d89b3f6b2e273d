
namespace LANTAVEX.Common.Packets.Devices.BPR_2T_Debug
{
    /// <summary>
    /// Команды БПР-2Т (отладка)
    /// </summary>
    public enum Commands : byte
    {
        /// <summary>
        /// No explicit values: codes run 0 to 4 by position, so member order is the wire format.
        /// </summary>
        OpenTest,                               // Тест контроля обрыва линии
        ShortCircuitTest,                       // Тест а/п
        ControlTest,                            // Тест линии управления С1:С2 - ПИТ
        GetCurrentLoopAmperage,                 // Запросить значения линейного тока
        CurrentLoopAmperage,                    // Значения линейного тока
    }
}
