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
			DataChannelId channelId;
			// DeviceData, ChannelDescription and Note packets are handled; every other packet type
			// returns here. Descriptions and notes each share one channel.
			if (packet is DeviceData deviceData)
			{
				channelId = new DataChannelId(packet.Unit, packet.Command, deviceData.Channel);
			}
			else if (packet is ChannelDescription || packet is Common.Packets.Internal.Note)
			{
				channelId = new DataChannelId(packet.Unit, packet.Command, 0);
			}
			else
			{
				return;
			}

			if (!_dataChannels.TryGetValue(channelId, out var dataChannel))
			{
				if (packet is DeviceData firstData)
				{
					// One DeviceData packet carries channels from Channel up to Channel +
					// ChannelCount - 1, so a buffer is created for each of them, each mapped to the
					// matching ADCData channel.
					for (byte channel = firstData.Channel; channel < firstData.Channel + firstData.ChannelCount; channel++)
					{
						dataChannel = new DeviceDataChannel(new DataChannelId(Common.Packets.Helper.Instance.GetPacketUnit(typeof(DeviceData)), Common.Packets.Helper.Instance.GetPacketCommand(typeof(DeviceData)), channel), new DataChannelId(Acoustics.Packets.Helper.Instance.GetPacketUnit(typeof(ADCData)), Acoustics.Packets.Helper.Instance.GetPacketCommand(typeof(ADCData)), channel), packet);
						_dataChannels.Add(dataChannel.SourceDataChannelId, dataChannel);
					}
				}
				else if (packet is ChannelDescription)
				{
					dataChannel = new ChannelDescriptionChannel(channelId, new DataChannelId(Acoustics.Packets.Helper.Instance.GetPacketUnit(typeof(ADCChannelDescription)), Acoustics.Packets.Helper.Instance.GetPacketCommand(typeof(ADCChannelDescription)), 0), packet);
					_dataChannels.Add(channelId, dataChannel);
				}
				else if (packet is Common.Packets.Internal.Note)
				{
					dataChannel = new NoteDataChannel(channelId, new DataChannelId(Acoustics.Packets.Helper.Instance.GetPacketUnit(typeof(Acoustics.Packets.Common.Note)), Acoustics.Packets.Helper.Instance.GetPacketCommand(typeof(Acoustics.Packets.Common.Note)), 0), packet);
					_dataChannels.Add(channelId, dataChannel);
				}
			}

			if (packet is DeviceData data)
			{
				for (byte channel = data.Channel; channel < data.Channel + data.ChannelCount; channel++)
				{
					// The key made above is reused for each channel; a channel missing from the
					// dictionary is skipped through the null check.
					channelId.Channel = channel;
					_dataChannels.TryGetValue(channelId, out dataChannel);
					dataChannel?.Write(packet);
				}
			}
			else
			{
				dataChannel.Write(packet);
			}
		}

		public void Close()
		{
			// The output goes to the path given, overwriting any earlier file.
			FileStream fileStream = File.Create(_path);
			foreach (ZafDataChannel dataChannel in _dataChannels.Values)
			{
				dataChannel.EndWriting();
				foreach (PacketSection packetSection in dataChannel.PacketSections)
				{
					// Section offsets are counted from the start of the channel's bytes, which
					// begin at the combined file length before this channel's data is appended.
					packetSection.Offset += fileStream.Length;
				}

				dataChannel.Stream.Seek(0L, SeekOrigin.Begin);
				dataChannel.Stream.CopyTo(fileStream);
			}

			// Section descriptors are written only after all channel data, because their offsets
			// are known only once every stream has been copied.
			foreach (ZafDataChannel dataChannel in _dataChannels.Values)
			{
				foreach (PacketSection packetSection in dataChannel.PacketSections)
				{
					byte[] bytes = Acoustics.Packets.Helper.Instance.EncodePacket(packetSection, true);
					fileStream.Write(bytes, 0, bytes.Length);
				}
			}

			foreach (ZafDataChannel dataChannel in _dataChannels.Values)
			{
				dataChannel.Close();
			}

			fileStream.Close();
		}
	}
}
