
namespace LANTAVEX.Common.Packets.Devices.DistanceMeter
{
    /// <summary>
    /// Команды Измерителя расстояния
    /// </summary>
    public enum Commands : byte
    {
       /// <summary>
       /// Data is the only command code for this device.
       /// </summary>
       Data = 0,                           // Данные
    }
}
