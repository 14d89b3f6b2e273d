using System.ComponentModel;


namespace LANTAVEX.Common.Packets.Statuses
{
    /// <summary>
    /// Режимы устройства ДПС-9А
    /// </summary>
    public enum BPR_DPS_9A_Modes : byte
    {
        [Description("Работа")]
        Work                = 0,    // Работа
        [Description("Управление")]
        Control             = 1,    // Управление
        /// <summary>
        /// The Description numbers views from 1 while the member names count from 0.
        /// </summary>
        [Description("Отладка быстро - Вид №1")]
        FastDebugView0      = 2,    // Отладка быстро - Вид №0
        [Description("Отладка - Вид №2")]
        DebugView1          = 3,    // Отладка - Вид №1
    }
}
