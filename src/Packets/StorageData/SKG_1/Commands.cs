
/*
 * Byte command codes 0 and 1 for SKG_1 stored data sections.
 */
namespace LANTAVEX.Common.Packets.StorageData.SKG_1
{
    /// <summary>
    /// Команды устройства
    /// </summary>
    public enum Commands : byte
    {
        DataSection         = 0,
        DataSectionV1       = 1,
    }
}
