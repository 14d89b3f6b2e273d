
namespace LANTAVEX.Common.Packets.Storage
{
    /// <summary>
    /// Команды устройства сигнализации
    /// без пакетов UNIT_SC_RETRANSMIT_...
    /// аппаратно-программного комплекса
    /// </summary>
    public enum StorageCommands : byte
    {
        /// <summary>
        /// Requests and replies go in pairs: an even Get code is answered by the next odd code.
        /// </summary>
        GetInfo     = 0,    // Запрос информации
        Info        = 1,    // Ответ на запрос информации
        GetData     = 2,    // Запрос хранимых данных
        /// <summary>
        /// No explicit value; it becomes 3 because it follows GetData = 2, so moving it breaks the
        /// code.
        /// </summary>
        GetSectionsData,    // Запрос хранимых секций данных
        Data        = 4,    // Хранимые данные
        SetSection  = 5,    // Установить секцию

        /// <summary>
        /// Id and update commands continue the numbering from 6 with explicit values.
        /// </summary>
        GetId           = 6,    // Получить идентификатор
        Id              = 7,    // Идентификатор
        GetUpdateInfo   = 8,    // Получить информацию об обновлении
        UpdateInfo      = 9,    // Информация об обновлении
        SetUpdate       = 10,   // Обновить систему 
        Update          = 11,   // Данные обновления
    }
}
