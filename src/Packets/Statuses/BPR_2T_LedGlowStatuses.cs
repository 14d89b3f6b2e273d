
namespace LANTAVEX.Common.Packets.Statuses
{
    /// <summary>
    /// No explicit values or base type, so the default int base applies and order sets the values 0
    /// to 4.
    /// </summary>
    public enum BPR_2T_LedGlowStatuses
    {
        SwitchedOn,         // Горит постоянно
        Flashing,           // Вспыхивает
        /// <summary>
        /// FlashingLogic0 blinks twice per second and FlashingLogic1 once per second.
        /// </summary>
        FlashingLogic0,     // Мигает с периодом 2 вспышки/сек
        FlashingLogic1,     // Мигает с периодом 1 вспышка/сек
        SwitchedOff,        // Не горит
    }
}
