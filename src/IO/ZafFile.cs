using LANTAVEX.Acoustics.Packets.Internal;
using LANTAVEX.Common.Packets.Internal;
using LANTAVEX.Common.Packets.Signals;
using LANTAVEX.Packets;
using System;
using System.Collections.Generic;
using System.IO;

namespace LANTAVEX.Common.IO
{
	/// <summary>
	/// Groups incoming packets into per-channel buffers and, on Close, concatenates them into one
	/// file followed by the encoded section descriptors.
	/// </summary>
	public class ZafFile
	{
		private string _path;

		private Dictionary<DataChannelId, ZafDataChannel> _dataChannels = new Dictionary<DataChannelId, ZafDataChannel>();

		public ZafFile(string path)
		{
			_path = path;
		}

		public void Write(Packets.Packet packet)
		{
			DataChannelId dataChannel;
			// DeviceData, ChannelDescription and Note packets are handled; every other packet type
			// returns here. Descriptions and notes each share one channel.
			if (packet is DeviceData deviceData)
			{
				dataChannel = new DataChannelId(packet.Unit, packet.Command, deviceData.Channel);
			}
			else if (packet is ChannelDescription || packet is Common.Packets.Internal.Note)
			{
				dataChannel = new DataChannelId(packet.Unit, packet.Command, 0);
			}
			else
			{
				return;
			}

			if (!_dataChannels.TryGetValue(dataChannel, out var value))
			{
				if (packet is DeviceData deviceData2)
				{
					// One DeviceData packet carries channels from Channel up to Channel +
					// ChannelCount - 1, so a buffer is created for each of them, each mapped to the
					// matching ADCData channel.
					for (byte b = deviceData2.Channel; b < deviceData2.Channel + deviceData2.ChannelCount; b++)
					{
						value = new DeviceDataChannel(new DataChannelId(Common.Packets.Helper.Instance.GetPacketUnit(typeof(DeviceData)), Common.Packets.Helper.Instance.GetPacketCommand(typeof(DeviceData)), b), new DataChannelId(Acoustics.Packets.Helper.Instance.GetPacketUnit(typeof(ADCData)), Acoustics.Packets.Helper.Instance.GetPacketCommand(typeof(ADCData)), b), packet);
						_dataChannels.Add(value.SourceDataChannelId, value);
					}
				}
				else if (packet is ChannelDescription)
				{
					value = new ChannelDescriptionChannel(dataChannel, new DataChannelId(Acoustics.Packets.Helper.Instance.GetPacketUnit(typeof(ADCChannelDescription)), Acoustics.Packets.Helper.Instance.GetPacketCommand(typeof(ADCChannelDescription)), 0), packet);
					_dataChannels.Add(dataChannel, value);
				}
				else if (packet is Common.Packets.Internal.Note)
				{
					value = new NoteDataChannel(dataChannel, new DataChannelId(Acoustics.Packets.Helper.Instance.GetPacketUnit(typeof(Acoustics.Packets.Common.Note)), Acoustics.Packets.Helper.Instance.GetPacketCommand(typeof(Acoustics.Packets.Common.Note)), 0), packet);
					_dataChannels.Add(dataChannel, value);
				}
			}

			if (packet is DeviceData deviceData3)
			{
				for (byte b2 = deviceData3.Channel; b2 < deviceData3.Channel + deviceData3.ChannelCount; b2++)
				{
					// The key is a struct copy reused per channel; a channel missing from the
					// dictionary is skipped through the null check.
					dataChannel.Channel = b2;
					_dataChannels.TryGetValue(dataChannel, out value);
					value?.Write(packet);
				}
			}
			else
			{
				value.Write(packet);
			}
		}

		public void Close()
		{
			// The output goes to the path given, overwriting any earlier file.
			FileStream fileStream = File.Create(_path);
			foreach (ZafDataChannel value in _dataChannels.Values)
			{
				value.EndWriting();
				foreach (PacketSection packetSection in value.PacketSections)
				{
					// Section offsets are counted from the start of the channel's bytes, which
					// begin at the combined file length before this channel's data is appended.
					packetSection.Offset += fileStream.Length;
				}

				value.Stream.Seek(0L, SeekOrigin.Begin);
				value.Stream.CopyTo(fileStream);
			}

			// Section descriptors are written only after all channel data, because their offsets
			// are known only once every stream has been copied.
			foreach (ZafDataChannel value2 in _dataChannels.Values)
			{
				foreach (PacketSection packetSection2 in value2.PacketSections)
				{
					byte[] array = Acoustics.Packets.Helper.Instance.EncodePacket(packetSection2, true);
					fileStream.Write(array, 0, array.Length);
				}
			}

			foreach (ZafDataChannel value3 in _dataChannels.Values)
			{
				value3.Close();
			}

			fileStream.Close();
		}
	}
}
