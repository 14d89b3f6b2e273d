/*
 * Info packet describing a device by serial number, device type, hardware revision and a packed
 * build timestamp. Helpers turn the revision into a display label and the timestamp into UTC or
 * local DateTime values. Equality compares only these four payload fields. GetRevisionString is
 * static, so other packets can label a type and revision pair without an Info instance.
 */
using System;
using LANTAVEX.DataTypes;
using LANTAVEX.Packets.Attributes;
using LANTAVEX.Serialization;

namespace LANTAVEX.Common.Packets.Common
{
    [PacketQualifiers(Units.Common, CommonCommands.Info)]
    public class Info : Packet, IEquatable<Info>
    {
        [PacketField(0)]
        [SerializableField(0)]
        public uint SerialNumber { get; internal set; }

        [PacketField(1)]
        [SerializableField(1)]
        public DeviceTypes DeviceType { get; internal set; }

        [PacketField(2)]
        [SerializableField(2)]
        public ushort DeviceRevision { get; internal set; }

        /// <summary>
        /// Recomputed on every read from the current DeviceType and DeviceRevision.
        /// </summary>
        public string DeviceRevisionString => GetRevisionString(DeviceType, DeviceRevision);

        [PacketField(3)]
        [SerializableField(3)]
        public uint BuildShortDateTime { get; internal set; }

        /// <summary>
        /// Decodes the packed uint through ShortDateTime; BuildDateTime below is the same moment
        /// converted to local time.
        /// </summary>
        public System.DateTime BuildUTCDateTime => new ShortDateTime( BuildShortDateTime ).DateTime;
        public System.DateTime BuildDateTime => new ShortDateTime(BuildShortDateTime).DateTime.ToLocalTime();

        public Info() {}

        /// <summary>
        /// Lets callers build an Info from fields obtained separately, as BPR_2T_Status does for
        /// its slave device.
        /// </summary>
        public Info(uint serialNumber, DeviceTypes deviceType, ushort deviceRevision, uint buildShortDateTime) {
            SerialNumber = serialNumber;
            DeviceType = deviceType;
            DeviceRevision = deviceRevision;
            BuildShortDateTime = buildShortDateTime;
        }

        /// <summary>
        /// Two-level lookup: device type first, then revision number. Revision 0 gives UNKNOWN for
        /// each listed type, and listed revisions give a model and revision label. Anything else
        /// gives the unknown-revision text with the number in decimal, so Storage revision 5 ends
        /// in №5. An unlisted device type always takes the outer default, even for revision 0.
        /// </summary>
        public static string GetRevisionString(DeviceTypes deviceType, ushort deviceRevision) {
            switch (deviceType) {
            case DeviceTypes.DPS_9A_CurrentLoop:
                switch (deviceRevision) {
                case 0x0000: return "UNKNOWN";
                case 0x0001: return "ДПС-9А R1.2";
                default: return "Неизвестная ревизия №" + deviceRevision;
                }
            case DeviceTypes.SKG_1_CurrentLoop:
                switch (deviceRevision) {
                case 0x0000: return "UNKNOWN";
                case 0x0001: return "СКГ-1 R2.4";
                case 0x0002: return "СКГ-1-01 R1.0 2018";
                default: return "Неизвестная ревизия №" + deviceRevision;
                }
            case DeviceTypes.BPR_2T:
                switch (deviceRevision) {
                case 0x0000: return "UNKNOWN";
                case 0x0001: return "БПР-2Т R2.2";
                case 0x0002: return "БПР-2Т R2.21";
                case 0x0003: return "БПР-2T R2.3";
                default: return "Неизвестная ревизия №" + deviceRevision;
                }
            case DeviceTypes.Storage:
                switch (deviceRevision) {
                case 0x0000: return "UNKNOWN";
                case 0x0001: return "Память R1.0";
                default: return "Неизвестная ревизия №" + deviceRevision;
                }
            case DeviceTypes.Sensor_CurrentLoop_Debug:
                switch (deviceRevision) {
                case 0x0000: return "UNKNOWN";
                case 0x0001: return "ДПС-7В-01 R2.2";
                default: return "Неизвестная ревизия №" + deviceRevision;
                }
            case DeviceTypes.BPR_2T_Debug:
                switch (deviceRevision) {
                case 0x0000: return "UNKNOWN";
                case 0x0001: return "БПР-2T R2.21";
                default: return "Неизвестная ревизия №" + deviceRevision;
                }
            case DeviceTypes.DistanceMeter:
                switch (deviceRevision) {
                case 0x0000: return "UNKNOWN";
                case 0x0001: return "СКГ-1-01 R1.0 2018";
                default: return "Неизвестная ревизия №" + deviceRevision;
                }
            default:
                return "Неизвестная ревизия №" + deviceRevision;
            }
        }

        /// <summary>
        /// Russian-labelled summary with the build time printed in UTC. The time part is separated
        /// by hyphens rather than colons.
        /// </summary>
        public override string ToString() {
            return "Адрес: " + SourceAddress
                   + "; серийный номер: " + SerialNumber
                   + "; тип: " + DeviceType
                   + "; ревизия: " + DeviceRevisionString
                   + "; дата сборки: " + BuildUTCDateTime.ToString( "yyyy-MM-dd HH-mm-ss" ) + " (UTC)";
        }

        /// <summary>
        /// A non-Info argument becomes null through as, so it compares unequal.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as Info);

        /// <summary>
        /// Hashes the same four fields that Equals compares, so SourceAddress and the other header
        /// fields never affect equality or hashing.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(SerialNumber, DeviceType, DeviceRevision, BuildShortDateTime);

        public bool Equals(Info other) {
            if (other == null) return false;
            if (ReferenceEquals( this, other )) return true;
            return SerialNumber == other.SerialNumber
                   && DeviceType == other.DeviceType
                   && DeviceRevision == other.DeviceRevision
                   && BuildShortDateTime == other.BuildShortDateTime;
        }
    }
}
