/*
 * Byte enums for the Signals unit: the ways device data can be sent, and the Signals command
 * codes.
 */
using System.ComponentModel;


namespace LANTAVEX.Common.Packets.Signals
{
    /// <summary>
    /// Типы передачи данных устройства.
    /// </summary>
    public enum DeviceDataTypes : byte
    {
        [Description("Последовательный")]
        Sequential,
        [Description("Последовательный (периодический)")]
        SequentialPeriodic,
    }

    /// <summary>
    /// The explicit values 0 and 1 fix the byte used for each command.
    /// </summary>
    public enum SignalsCommands : byte
    {
        DeviceData          = 0,
        ChannelDescription  = 1,
    }
}
