/*
 * Turns raw storage records into typed sections and serializable snapshots. Section.Deserialize
 * picks the concrete type from the record metadata, deserializes the bytes and checks their CRC32.
 * It returns a DummySection flagged invalid when the type is unknown or the checksum fails. A
 * Section derives work time and device info lazily from its fields, and ExtraInfo copies those
 * values into a snapshot that stores times as ticks.
 */
using LANTAVEX.CRC;
using LANTAVEX.DataTypes;
using LANTAVEX.IO.Files.Proj;
using LANTAVEX.IO.Streams;
using LANTAVEX.Packets;
using LANTAVEX.Serialization;
using System;
using System.Collections.Generic;
using LANTAVEX.Common.Packets.Common;
using Helpers.Enums;

namespace LANTAVEX.Common.Packets.StorageData
{
    /// <summary>
    /// Deserialize creates this with one flag false, so IsValid is false. WriteToProjFile throws
    /// NotSupportedException, so callers must check IsValid before writing.
    /// </summary>
    public class DummySection : Section
    {
        public DummySection(bool isTypeValid = true, bool isCrcValid = true)
        {
            IsTypeValid = isTypeValid;
            IsCrcValid  = isCrcValid;
        }

        public override void WriteToProjFile(ProjFile file, Dictionary<string, List<Point<decimal, object>>> markerCollections)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Pairs a display name with a delegate that extracts one value from a T. GetSourceValue simply
    /// invokes that delegate.
    /// </summary>
    public class PointStreamConvertor<T>
    {
        private readonly Func<T, object> _getSourceValue;

        public PointStreamConvertor(string name, Func<T, object> getSourceValue)
        {
            this.Name = name;
            this._getSourceValue = getSourceValue;
        }

        public string Name { get; }

        public object GetSourceValue(T section)
        {
            return this._getSourceValue.Invoke(section);
        }
    }

    public class ExtraInfo : ISerializable
    {
        protected ExtraInfo()
        { }

        /// <summary>
        /// Copies the section's values at construction, with times stored as tick counts so the
        /// snapshot serializes as plain integers.
        /// </summary>
        public ExtraInfo(Section s)
        {
            SectionIndex  = s.Metadata.Index;
            TimeTicks     = s.Metadata.ShortDateTime.DateTime.Ticks;
            WorkTimeTicks = s.WorkTime.Ticks;
            Configuration = s.Configuration;
            Status        = s.Status;
            DeviceInfo    = s.DeviceInfo;

        }
        [SerializableField(0, dimensional: true)]
        public int SectionIndex { get; internal set; }

        [SerializableField(1, dimensional: true)]
        public long TimeTicks { get; internal set; }

        private System.DateTime? _time;
        /// <summary>
        /// Cached on first read, so TimeTicks must be set before Time is read. FromBinary on raw
        /// ticks yields a value of Unspecified kind, which ToLocalTime in ToString then treats as
        /// UTC.
        /// </summary>
        public System.DateTime Time => _time ?? (_time = System.DateTime.FromBinary(TimeTicks)).Value;

        [SerializableField(2, dimensional: true)]
        public long WorkTimeTicks { get; internal set; }

        private TimeSpan? _workTime;
        /// <summary>
        /// Cached like Time. WorkTimeTicks comes from Section.WorkTime, so a WorkTimeRaw of 3600
        /// seconds arrives as 36,000,000,000 ticks and reads back as one hour.
        /// </summary>
        public TimeSpan WorkTime => _workTime ?? (_workTime = TimeSpan.FromTicks(WorkTimeTicks)).Value;

        [SerializableField(3, dimensional: true)]
        public ushort Configuration { get; internal set; }

        [SerializableField(4, dimensional: true)]
        public uint Status { get; internal set; }


        [SerializableField(5, dimensional: true)]
        public Packets.Common.Info DeviceInfo { get; internal set; }

        public override string ToString()
        {
            return $"Тип: {DeviceInfo.DeviceType.GetDescription()}\n" +
                         $"Серийный номер: {DeviceInfo.SerialNumber}\n" +
                         $"Дата сборки ПО: {DeviceInfo.BuildDateTime:yyyy.MM.dd HH:mm:ss}\n" +
                         $"Ревизия: {DeviceInfo.DeviceRevisionString}\n\n" +
                         $"Индекс секции: {SectionIndex}\n" +
                         $"Время: {Time.ToLocalTime():yyyy.MM.dd HH:mm:ss}\n" +
                         $"Время работы: {WorkTime}\n" +
                         $"Конфигурация от БПР: {Configuration}\n" +
                         $"Статус устройства: {Status}\n";
        }
    }

    public abstract class Section : ISerializable
    {
        public bool IsTypeValid { get; protected set; } = true;
        public bool IsCrcValid { get; protected set; } = true;
        public virtual bool IsDataValid { get; } = true;

        /// <summary>
        /// A section is usable only when its type resolved, its CRC matched and the subclass's data
        /// check passes. IsDataValid defaults to true.
        /// </summary>
        public bool IsValid => this.IsTypeValid && this.IsCrcValid && this.IsDataValid;

        [SerializableField(0, dimensional: true)]
        public SectionMetadata Metadata { get; set; }

        [SerializableField(1, dimensional: true)]
        public uint WorkTimeRaw { get; internal set; }

        private TimeSpan? _workTime;
        /// <summary>
        /// WorkTimeRaw counts seconds, and the value is cached on first read.
        /// </summary>
        public TimeSpan WorkTime => _workTime ?? (_workTime = TimeSpan.FromSeconds(this.WorkTimeRaw)).Value;

        [SerializableField(2, dimensional: true)]
        public ShortDateTime BuildShortDateTime { get; internal set; }

        [SerializableField(3, dimensional: true)]
        public ushort DeviceRevision { get; internal set; }

        [SerializableField(4, dimensional: true)]
        public ushort Configuration { get; internal set; }

        [SerializableField(5, dimensional: true)]
        public uint Status { get; internal set; }

        private Packets.Common.Info _deviceInfo;
        /// <summary>
        /// Built once from Metadata, DeviceRevision and BuildShortDateTime, so all three must be
        /// populated before the first access.
        /// </summary>
        public Packets.Common.Info DeviceInfo => _deviceInfo
            ?? (_deviceInfo = new Packets.Common.Info(
                Metadata.SerialNumber,
                Metadata.DeviceType,
                DeviceRevision,
                BuildShortDateTime.SecondsCount));

        public abstract void WriteToProjFile(ProjFile file, Dictionary<string, List<Point<decimal, object>>> markerCollections);

        public static Section Deserialize(SectionMetadata meta, byte[] bytes)
        {
            // если для ЕД такого типа секции ещё не создан класс
            if (meta.ContentType == null)
                return new DummySection(isTypeValid: false);

            // The cast assumes every type the lookup returns derives from Section.
            var section = (Section)Serializer.Deserialize(bytes, 0, bytes.Length, meta.ContentType);

            // из-за того, что в метаданных присутствует crc, при посчёте хэша учитываем с 4 байта
            const int ShiftFromStart = 4;

            // если crc-метаданных не совпадает с подсчётом
            if (section.Metadata.Hash != CRC32.Calculate(bytes, ShiftFromStart, bytes.Length - ShiftFromStart))
                return new DummySection(isCrcValid: false);

            // Index carries no SerializableField attribute, so it is taken from the caller's
            // metadata. This happens only after the CRC check passes.
            section.Metadata.Index = meta.Index;

            return section;
        }
    }

    public class SectionMetadata : ISerializable
    {
        [SerializableField(0, dimensional: true)]
        public uint Hash { get; internal set; }

        [SerializableField(1, dimensional: true)]
        public ShortDateTime ShortDateTime { get; internal set; }

        [SerializableField(2, dimensional: true)]
        public uint SerialNumber { get; internal set; }

        [SerializableField(3, dimensional: true)]
        public byte Unit { get; internal set; }

        [SerializableField(4, dimensional: true)]
        public byte Command { get; internal set; }

        [SerializableField(5, dimensional: true)]
        public DeviceTypes DeviceType { get; internal set; }

        /// <summary>
        /// A record is treated as empty unless its Unit byte is the StorageData unit, 0x81.
        /// </summary>
        public bool IsEmpty => this.Unit != (byte) Units.StorageData;

        /// <summary>
        /// Looked up again on every read. Deserialize treats a null result as an unknown section
        /// type.
        /// </summary>
        public Type ContentType
        {
            get
            {
                Helper.Instance.TryGetPacketType(new object[] { this.Unit, this.DeviceType, this.Command },
                            out Type type);
                return type;
            }
        }

        public int Index { get; internal set; }

        /// <summary>
        /// Always true for every record.
        /// </summary>
        public bool IsRecordedInFile => true;

        public uint Offset { get; internal set; }
    }
}
