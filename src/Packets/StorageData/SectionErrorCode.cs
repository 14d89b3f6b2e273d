
namespace LANTAVEX.Common.Packets.StorageData
{
    /// <summary>
    /// Ошибка чтения секции.
    /// </summary>
    public enum SectionErrorCode
    {
        /// <summary>
        /// No explicit values, so the order fixes the codes 0 to 2.
        /// </summary>
        UnknownType,        // Неизвестный
        InvalidCrc,         // Неверная контрольная сумма
        InvalidData,        // Неверные данные (реализация внутренняя)
    }
}
