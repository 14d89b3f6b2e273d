/*
 * Byte codes 0–3 for the line link state, each with a Description that holds its display text.
 */
using System.ComponentModel;


namespace LANTAVEX.Common.Packets.Statuses
{
    /// <summary>
    /// Состояния линии
    /// </summary>
    public enum Links : byte
    {
        [Description("Ожидание")]
        Waiting                     = 0x00,     // Ожидание соединения
        /// <summary>
        /// Line and CurrentLoop differ in the current range shown in their descriptions: 40–80 mA
        /// versus 4–20 mA.
        /// </summary>
        [Description("40-80 мА")]
        Line                        = 0x01,     // 40-80 мА
        [Description("4-20 мА")]
        CurrentLoop                 = 0x02,     // 4-20 мА
        [Description("Данные")]
        Data                        = 0x03      // прием данных
    }
}
