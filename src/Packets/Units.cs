/*
 * Byte codes that name the unit a packet belongs to. The imported namespaces hold the command
 * enums for several of these units.
 */
using System;

using LANTAVEX.Common.Packets.Common;
using LANTAVEX.Common.Packets.Internal;
using LANTAVEX.Common.Packets.Signals;
using LANTAVEX.Common.Packets.DateTime;
using LANTAVEX.Common.Packets.StorageData.Common;
using LANTAVEX.Common.Packets.StorageData.SKG_1;
using LANTAVEX.Common.Packets.Devices.Sensor_CurrentLoop_Debug;
using LANTAVEX.Common.Packets.Devices.DPS_9A;
using LANTAVEX.Common.Packets.Devices.SKG_1;
using LANTAVEX.Common.Packets.Devices.BPR_2T;
using LANTAVEX.Common.Packets.Devices.DistanceMeter;
using LANTAVEX.Common.Packets.Storage;
using LANTAVEX.Common.Packets.Devices.BPR_2T_Debug;

namespace LANTAVEX.Common.Packets
{
    public enum Units : byte
    {
        Common                  = 0x00,             // Устройство
        /// <summary>
        /// Internal and Signals take the implicit values 1 and 2 after Common at 0. DateTime's
        /// explicit 0x03 therefore continues the sequence with no gap.
        /// </summary>
        Internal,                                   // Внутренний
        Signals,                                    // Сигналы

        DateTime                = 0x03,             // Установка времени

        Automation              = 0x04,             // Автоматизации

        Storage                 = 0x05,             // Модуль хранения данных
        Debug                   = 0x06,             // Модуль отладки

        /// <summary>
        /// Values from 0x80 up stand apart from the 0x00–0x06 block, and StorageData follows at
        /// 0x81.
        /// </summary>
        Devices                 = 0x80,

        // Секции хранимых данных
        StorageData             = 0x81,             // Устройство хранения данных
    }
}
