using System.ComponentModel;


namespace LANTAVEX.Common.Packets.Statuses
{
    /// <summary>
    /// Режимы устройства СКГ
    /// </summary>
    public enum BPR_SKG_Modes : byte
    {
        /// <summary>
        /// Work and Control share codes 0 and 1 with the other mode enums.
        /// </summary>
        [Description("Работа")]
        Work = 0,     // Работа
        [Description("Управление")]
        Control = 1,     // Управление
    }
}
