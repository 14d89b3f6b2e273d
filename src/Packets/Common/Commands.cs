using System.Security.Cryptography;


using LANTAVEX;

namespace LANTAVEX.Common.Packets.Common
{
    /// <summary>
    /// Исполнение команды.
    /// </summary>
    public enum AcknowledgeResults : ushort
    {
        /// <summary>
        /// Zero means unknown unit, so a zeroed or default result never reads as success.
        /// </summary>
        UnitUnknow          = 0x0000,   // Неизвестный компонент
        CommandUnknow       = 0x0001,   // Неизвестная команда
        /// <summary>
        /// Only Ok reports completion; InProgress and Warning are separate codes a caller checks on
        /// its own.
        /// </summary>
        Ok                  = 0x0002,   // Команда выполнена успешно
        Busy                = 0x0003,   // Компонент занят
        InProgress          = 0x0004,   // Команда выполняется
        Error               = 0x0005,   // Ошибка исполнения команды
        Warning             = 0x0006,   // Предпреждение исполнения команды
        LineTimeout         = 0x0007,   // Линия не ответила
        LineBusy            = 0x0008,   // Линия занята
        LineDisable         = 0x0009,   // Линия отключена
        ParameterError      = 0x000A,   // Неверный параметр команды
    }

    /// <summary>
    /// Команды пакетов блока Common.
    /// </summary>
    public enum CommonCommands : byte
    {
        /// <summary>
        /// Values are fixed wire codes within the Common unit; renumbering breaks compatibility
        /// with devices.
        /// </summary>
        Reboot          = 0,    // Перезагрузка
        Acknowledge     = 1,    // Подтверждение команды
        GetConnect      = 2,    // Запрос подтверждения подключения
        Connect         = 3,    // Подтверждение подключения
        GetInfo         = 4,    // Запрос информации
        Info            = 5,    // Информация об устройстве аппаратно-программного комплекса
        SetUpdate       = 6,    // Запрос обновления ПО
        Update          = 7,    // Обновление ПО
        Ping            = 8,    // Ping cообщение
    }
}
