/*
 * Display-name helpers for DeviceTypes. A defined value yields its own description. An undefined
 * value yields the description of Unknown followed by the value's ToString, which for an undefined
 * enum value is its number, such as 99.
 */
using Helpers.Enums;

namespace LANTAVEX.Common.Packets
{
    public static class DeviceTypesExtensions
    {
        public static string GetName(this DeviceTypes device)
        {
            if (System.Enum.IsDefined(typeof(DeviceTypes), device))
                return device.GetDescription();
            else
                return DeviceTypes.Unknown.GetDescription() + " " + device;
        }

        public static string GetFullName(this DeviceTypes device)
        {
            if (System.Enum.IsDefined(typeof(DeviceTypes), device))
                return device.GetFullDescription();
            else
                return DeviceTypes.Unknown.GetFullDescription() + " " + device;
        }
    }
}
