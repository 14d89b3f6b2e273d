using System.Net.Sockets;

using LANTAVEX.Common.Packets;

namespace LANTAVEX.Common.Clients
{
    /// <summary>
    /// Состояния подключения клиента.
    /// </summary>
    public enum ClientStates
    {
        /// <summary>
        /// Listed in the order a connection moves through: Disconnected, then Connecting, then
        /// Connected.
        /// </summary>
        Disconnected,
        Connecting,
        Connected,
    }
}
