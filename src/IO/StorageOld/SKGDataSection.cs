/*
 * Holds one SKG data section: two algorithm states, a value count and a buffer of variable-length
 * encoded values. Values are decoded on first use and come in groups of four, one per channel.
 * They are stored as differences that GetData sums into one channel's series. WriteToProjFile
 * writes the four series into regular collections, writes the section's point values at its start
 * and again where the first series ends, and adds markers.
 */
using System;
using LANTAVEX.Common.Packets.StorageData.SKG_1;
using LANTAVEX.DataTypes;
using LANTAVEX.IO.Files.Proj;
using LANTAVEX.IO.Files.Proj.Entries;
using LANTAVEX.IO.Streams;
using LANTAVEX.Serialization;
using LANTAVEX.CRC;


namespace LANTAVEX.Common.IO.StorageOld
{
	public class SKGDataSection : SKGSection
	{
		public const int SampleRate = 8;

		private int[]  _data;

		public const int DataArrayLength = 2000;


		[SerializableField(0x00, 2)]  public SKGAlgorithmState[] AlgorithmStates  { get; internal set; }

		[SerializableField(0x01)]     public ushort              Count           { get; internal set; }

		[SerializableField(0x02, DataArrayLength)] public byte[]            DataRaw         { get; internal set; }
		private int[] Data { 
			get { 
				if (_data == null)
				{
					// Decoded lazily once; Count values are read from the variable-length bytes in
					// DataRaw, and kept only once all of them are decoded.
					int[] data = new int[Count];
					int offset = 0;
					for (int i = 0; i < Count; i++)
					{
						data[i] = Decoder(DataRaw, ref offset);
					}
					_data = data;
				}
				return _data;
			} 
		}

		public override bool IsDataValid 
		{ 
			get 
			{ 
				try 
				{ 
					// Decoding throws when DataRaw runs out before Count values are read, and that
					// throw, caught below, makes the section invalid. Count must also divide by 4,
					// since values come in groups of four.
					return Data.Length == Count && Data.Length % 4 == 0; 
				} 
				catch 
				{ 
					return false; 
				} 
			} 
		}

		public bool IsLeak=>AlgorithmStates[0].IsLeak || AlgorithmStates[1].IsLeak;

		public int[] GetData(int idx)
		{
			if (!IsValid)
				throw new Exception("Секция записана неверно");
			// Each group of four holds one value per channel, and idx picks the channel. The
			// values are differences summed into a running total, so channel values 10, 3, -2 give
			// 10, 13, 11.
			int[] result = new int[Data.Length / 4];
			for (int i = 0; i < Data.Length / 4; i++)
				result[i] = Data[i * 4 + idx] + (i == 0 ? 0 : result[i - 1]);
			return result;
		}

		public static void Coder(int value, byte[] buffer, ref int offset)
		{
			// The first byte holds the sign in bit 6, the low 6 bits of the magnitude, and a
			// continuation flag in bit 7; each later byte holds 7 more bits. Zero also gets the
			// sign bit. For example, 100 encodes as 0xA4, 0x01 and -5 as 0x45.
			buffer[offset] = (byte)(value > 0 ? 0 : 0x40);
		    value = Math.Abs(value);
			buffer[offset] += (byte)(value % 64);
		    value = value / 64;
		    buffer[offset++] += (byte)(value != 0 ? 0x80 : 0);
			while (value != 0)
			{
				buffer[offset] = (byte)(value % 128);
			    value = value / 128;
				buffer[offset++] += (byte)(value != 0 ? 0x80 : 0);
			}
		}

        public static int Decoder(byte[] buffer, ref int offset)
        {

            int i = 0;
            var b = buffer[offset] & 0x3F;

            
            
            // Reads Coder's format and advances offset past every byte of the value; 0xA4, 0x01
            // gives 36 + (1 << 6) = 100, with each later byte shifted 7 bits further.
            if ((buffer[offset++] & 0x40) == 0)
			{
				while ((buffer[offset-1] & 0x80) != 0)
				{
					b += (buffer[offset++] & 0x7F) << (6 + 7 * i++);
				}
			}
			else
			{
				b = -b;
				while ((buffer[offset - 1] & 0x80) != 0)
				{
					b -= (buffer[offset++] & 0x7F) << (6 + 7 * i++);
				}
			    
			}
			return b;
		}

		private static string[] _regularPointCollectionNames = {"Канал 1 - шум","Канал 1 - сигнал","Канал 2 - шум","Канал 2 - сигнал"};
        private static string[] _pointCollectionNames = {"Температура МК (°C)", "Питание МК (В)", "Питание", "Самоконтроль сигнал-шум"};

        private void InitializeEntries(ProjFile proj)
        {
            // Only the first point collection's name is checked; when it exists, every collection
            // is taken as already created.
            if(proj.Entries.ContainsKey(_pointCollectionNames[0])) return;

            // One sample every 1/8 s: 10,000,000 ticks / 8 = 1,250,000 ticks per step.
            var step = TimeSpan.FromSeconds(1).Ticks / (double)SampleRate;
            foreach (var pointCollectionName in _regularPointCollectionNames)
                proj.Add(new RegularPointCollection<int>(proj.Hierarchy.Root, pointCollectionName, step));

            proj.Add(new PointCollection<sbyte>(proj.Hierarchy.Root, _pointCollectionNames[0]));
            proj.Add(new PointCollection<double>(proj.Hierarchy.Root, _pointCollectionNames[1]));
            proj.Add(new PointCollection<double>(proj.Hierarchy.Root, _pointCollectionNames[2]));
            proj.Add(new PointCollection<byte>(proj.Hierarchy.Root, _pointCollectionNames[3]));
            proj.Add(new PointCollection<ExtraInfo>(proj.Hierarchy.Root,"Маркеры"));
            proj.Add(new PointCollection<ExtraInfo>(proj.Hierarchy.Root, "Срабатывание алгоритма"));
            
        }

        public override void WriteToProjFile(ProjFile proj)
        {
            //Обнуление значений в конечных точках для решения проблемы наслоения секций
            InitializeEntries(proj);

            // startTime and reset are passed by ref to each regular stream, so the point writes
            // below use whatever values those writes leave in them.
            decimal startTime = WorkTime.Ticks;
			bool reset = false;

            for (int i = 0; i < _regularPointCollectionNames.Length; i++)
            {
                var s = _regularPointCollectionNames[i];
				((IRegularPointStream)proj.Entries[s]).Write(ref startTime,GetData(i), ref reset);
            }

            if(reset)
                foreach (var name in _pointCollectionNames)
                    ((IPointStream)proj.Entries[name]).Write(decimal.Zero,null);


            ((IPointStream)proj.Entries[_pointCollectionNames[0]])?.Write(startTime, MCUTemperature);
            ((IPointStream)proj.Entries[_pointCollectionNames[1]])?.Write(startTime, MCUSupplyVoltage);
            ((IPointStream)proj.Entries[_pointCollectionNames[2]])?.Write(startTime, SupplyVoltage);
            ((IPointStream)proj.Entries[_pointCollectionNames[3]])?.Write(startTime, SelfControl);
            


            ((IPointStream)proj.Entries["Маркеры"]).Write(startTime, new ExtraInfo(this));
            // Every section adds a marker; the trigger collection gets one only while either
            // algorithm reports a leak, and a zero, null point otherwise.
            if (IsLeak)
            {
                ((IPointStream)proj.Entries["Срабатывание алгоритма"]).Write(startTime, new ExtraInfo(this));
            }
            else
            {
                ((IPointStream)proj.Entries["Срабатывание алгоритма"]).Write(decimal.Zero, null);
            }

            //Запись конечных точек
            startTime = ((PointCollection<int>)proj.Entries[_regularPointCollectionNames[0]]).XMax;
            ((IPointStream)proj.Entries[_pointCollectionNames[0]])?.Write(startTime, MCUTemperature);
            ((IPointStream)proj.Entries[_pointCollectionNames[1]])?.Write(startTime, MCUSupplyVoltage);
            ((IPointStream)proj.Entries[_pointCollectionNames[2]])?.Write(startTime, SupplyVoltage);
            ((IPointStream)proj.Entries[_pointCollectionNames[3]])?.Write(startTime, SelfControl);



        }
	}
}
