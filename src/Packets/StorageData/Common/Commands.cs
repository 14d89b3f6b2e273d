namespace LANTAVEX.Common.Packets.StorageData.Common
{
    /// <summary>
    /// Команды устройства
    /// </summary>
    public enum Commands : byte
    {
        /// <summary>
        /// Only command of the shared storage data section.
        /// </summary>
        DataSection     = 0,
    }
}
