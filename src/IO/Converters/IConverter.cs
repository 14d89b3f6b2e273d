using System;
using System.ComponentModel;

using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.Storage;


namespace LANTAVEX.Common.IO.Converters
{
    /// <summary>
    /// Делегат изменения прогресса конвертации.
    /// </summary>
    /// <param name="sender">Объект, который вызвал событие.</param>
    /// <param name="progress">Аргумент события.</param>
    public delegate void ProgressChangedEventHandler(object sender, double progress);

    /// <summary>
    /// Интерфейс конвертера.
    /// </summary>
    public interface IConverter
    {
        /// <summary>
        /// Возвращает статистику конвертации.
        /// </summary>
        /// <returns>Статистика конвертации.</returns>
        string GetStatistics();

        /// <summary>
        /// Вызывается при прогрессе конвертации.
        /// </summary>
        event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Конвертирует исходный файл.
        /// </summary>
        /// <param name="srcFileName">Исходный файл.</param>
        /// <param name="destFolder">Папка результата.</param>
        /// <returns>Срез конвертированных файлов.</returns>
        string[] Convert(string srcFileName, string destFolder);

        /// <summary>
        /// Конвертирует исходный файл.
        /// </summary>
        /// <param name="srcFileName">Исходный файл.</param>
        /// <param name="destFolder">Папка результата.</param>
        /// <param name="parameter">Внешние параметры конвертации.</param>
        /// <returns>Срез конвертированных файлов.</returns>
        string[] Convert(string srcFileName, string destFolder, object parameter);
    }
}
