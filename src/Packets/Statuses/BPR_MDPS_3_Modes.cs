using System.ComponentModel;


namespace LANTAVEX.Common.Packets.Statuses
{
    /// <summary>
    /// Режимы устройства МДПС-3
    /// </summary>
    public enum BPR_MDPS_3_Modes : byte
    {
        /// <summary>
        /// Same codes as the other device modes: 0 is Work, 1 is Control.
        /// </summary>
        [Description("Работа")]
        Work            = 0,     // Работа
        [Description("Управление")]
        Control         = 1,     // Управление
    }
}
