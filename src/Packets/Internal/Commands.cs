
namespace LANTAVEX.Common.Packets.Internal
{
    /// <summary>
    /// Команды внутреннего компонента
    /// </summary>
    public enum InternalCommands : byte
    {
        /// <summary>
        /// Single command so far; a new one needs its own explicit code.
        /// </summary>
        Note            = 0x00      // Отображение окна с текстом
    };

    /// <summary>
    /// Теги заметки
    /// </summary>
    public enum NoteTags : byte
    {
        /// <summary>
        /// Tag sent with a Note to tell the note's origin.
        /// </summary>
        Initial         = 0x00,     // Заметка по инициализации устройства прием/передачи сигналов
        User            = 0x01,     // Пользовательская
    };
}
