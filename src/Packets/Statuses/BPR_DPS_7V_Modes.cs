using System.ComponentModel;


namespace LANTAVEX.Common.Packets.Statuses
{
    /// <summary>
    /// Режимы устройства ДПС-7В
    /// </summary>
    public enum BPR_DPS_7V_Modes : byte
    {
        /// <summary>
        /// Work is 0, so a default value means normal operation.
        /// </summary>
        [Description("Работа")]
        Work                = 0,    // Работа
        [Description("Управление")]
        Control             = 1,    // Управление
    }
}
