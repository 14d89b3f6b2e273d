using LANTAVEX.Common.Packets;

namespace LANTAVEX.Common.Clients.Devices.Common
{
    /// <summary>
    /// Состояния инициализации компонента устройства.
    /// </summary>
    public enum ComponentStates
    {
        /// <summary>
        /// Initialization is value 0, so a default ComponentStates reads as still initializing.
        /// </summary>
        Initialization,
        Initialized,
        InitializationFailed,
    }
}
