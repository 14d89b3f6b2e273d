/*
 * Byte codes for current-loop states, each with a Description that holds its display text.
 */
using System.ComponentModel;


namespace LANTAVEX.Common.Packets.Statuses
{
    /// <summary>
    /// Состояния токовой петли
    /// </summary>
    public enum Amperages : byte
    {
        /// <summary>
        /// Codes 0 and 1 are the open-line and short-circuit states; the codes from 2 upward give
        /// current levels.
        /// </summary>
        [Description("X.X.")]
        LineOpen = 0,               // Обрыв линии

        [Description("К.З.")]
        LineShortCircuit = 1,       // К.З линии

        /// <summary>
        /// Line10MA through Line20MA rise by 2 mA per code, so code 4 is 14 mA. Codes 8 and 9 then
        /// jump to 40 and 80 mA.
        /// </summary>
        [Description("10 мА")]
        Line10MA = 2,              // 10 мА
        [Description("12 мА")]
        Line12MA = 3,              // 12 мА
        [Description("14 мА")]
        Line14MA = 4,              // 14 мА
        [Description("16 мА")]
        Line16MA = 5,              // 16 мА
        [Description("18 мА")]
        Line18MA = 6,              // 18 мА

        [Description("20 мА")]
        Line20MA = 7,              // 20 мА
        [Description("40 мА")]
        Line40MA = 8,              // 40 мА
        [Description("80 мА")]
        Line80MA = 9,              // 80 мА
    }
}
