using System;


namespace LANTAVEX.Common.Packets.DateTime
{
    /// <summary>
    /// Команды устройства установки времени.
    /// </summary>
    public enum DateTimeCommands : byte
    {
        /// <summary>
        /// Request, set and reply codes are distinct; Time is the reply that carries the current
        /// time.
        /// </summary>
        GetTime     = 0,    // Запрос текущего времени
        SetTime     = 1,    // Запрос установки времени
        Time        = 2,    // Текущее время
    }
}
