/*
 * Base for parts that belong to one Device, fixed at construction.
 */
namespace LANTAVEX.Common.Clients.Devices
{
    public abstract class Component
    {
        public Device UnderlyingDevice { get; }

        protected Component(Device underlyingDevice)
        {
            UnderlyingDevice = underlyingDevice;
        }
    }
}
