/*
 * Common SKG section header in serialized order, with raw fields scaled for use. WorkTimeRaw is
 * seconds, MCU supply voltage is raw / 40 and supply voltage is raw / 10, so 132 gives 3.3 and 120
 * gives 12.0. DeviceInfo joins the serial number and device type from Metadata with the revision
 * and build time, and like WorkTime it is built once and cached.
 */
using LANTAVEX.Common.Packets.Common;
using LANTAVEX.DataTypes;
using LANTAVEX.Serialization;
using System;

namespace LANTAVEX.Common.IO.StorageOld
{
	public abstract class SKGSection:Section
	{
		private TimeSpan? _workTime;

        [SerializableField(0, CanBeSkiped = false)] public UInt32 WorkTimeRaw { get; internal set; }

        public TimeSpan WorkTime => _workTime ?? (_workTime = TimeSpan.FromSeconds(WorkTimeRaw)).Value;

        [SerializableField(1, CanBeSkiped = false)] public ShortDateTime BuildShortDateTime { get; internal set; }

        [SerializableField(2, CanBeSkiped = false)] public UInt16 DeviceRevision   { get; internal set; }

        [SerializableField(3, CanBeSkiped = false)] public SByte  MCUTemperature   { get; internal set; }

        [SerializableField(4, CanBeSkiped = false)] public Byte   MCUSupplyVoltageRaw  { get; internal set; }

		
		[SerializableField(5, CanBeSkiped = false)]  public Byte   SupplyVoltageRaw      { get; internal set; }

		
		[SerializableField(6, CanBeSkiped = false)]  public Byte   SelfControl           { get; internal set; }

		
		[SerializableField(7, 2, CanBeSkiped = false)]  public Byte[] ReservedBytes     { get; internal set; }
		
		public double MCUSupplyVoltage => MCUSupplyVoltageRaw / 40.0;

        public double SupplyVoltage => SupplyVoltageRaw / 10.0;


        private Info _deviceInfo;

        public Info DeviceInfo => _deviceInfo ?? (_deviceInfo = new Info(Metadata.SerialNumber, Metadata.DeviceType, DeviceRevision,BuildShortDateTime.SecondsCount));

	}
}
