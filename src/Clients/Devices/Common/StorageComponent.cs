/*
 * Talks to a storage device through the base component's device: it fetches storage info and an
 * id, uploads update images block by block, lists update records, and reads raw byte ranges or
 * per-section data with retries. Reads go from the public methods through the private Read or
 * ReadSectionsData, which split work into chunks no larger than MaxRequestSize. Each chunk then
 * goes to InternalReadData or InternalReadSectionsData, which assemble the Data packets from
 * InternalRead and re-request any gaps. StorageInfo must already be loaded by Initialize or
 * UpdateStorageInfo, since section size and request limits come from it. One ReadState carries
 * progress across all chunks of an operation, and _isCanceled is reset per chunk loop and checked
 * between chunks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LANTAVEX.Common.IO.Storage;
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.Common;
using LANTAVEX.Common.Packets.Storage;
using LANTAVEX.Common.Packets.StorageData;
using LANTAVEX.Serialization;
using Info = LANTAVEX.Common.Packets.Storage.Info;
using GetInfo = LANTAVEX.Common.Packets.Storage.GetInfo;
using Update = LANTAVEX.Common.Packets.Storage.Update;
using SetUpdate = LANTAVEX.Common.Packets.Storage.SetUpdate;

namespace LANTAVEX.Common.Clients.Devices.Common
{
    public class StorageComponent : Component
    {
        /// <summary>
        /// Passed to the Send overload used for the info and id queries.
        /// </summary>
        private const int NumberOfAttempts = 3, AttemptsDelay = 100;
        /// <summary>
        /// Volatile so that a Cancel called on another thread is seen by a read loop running
        /// elsewhere.
        /// </summary>
        private volatile bool _isCanceled;
        private double _progress;

        public delegate void StateChangedEventHandler(object sender, ComponentStates state);
        public event StateChangedEventHandler StateChanged;
        protected virtual void OnStateChanged(ComponentStates state)
        {
            State = state;

            StateChanged?.Invoke(this, state);
        }

        public delegate void ProgressChangedEventHandler(object sender, double progress);
        public event ProgressChangedEventHandler ProgressChanged;
        protected virtual void OnProgressChanged(double progress, int digits)
        {
            // Events fire only when the rounded value changes; with digits 0, reports of 41.2 then
            // 41.4 both round to 41, so the second raises nothing.
            if (_progress == Math.Round(progress, digits)) return;

            _progress = Math.Round(progress, digits);

            ProgressChanged?.Invoke(this, _progress);
        }

        public ComponentStates State { get; private set; }

        public Info StorageInfo { get; private set; }
        public string Id { get; private set; }


        public StorageComponent(Device underlyingDevice)
            : base(underlyingDevice)
        {
            // The task is not awaited, so right after construction State, StorageInfo and Id may
            // not be set yet, and a handler attached afterwards can miss the Initialization event.
            InitializeAsync();
        }


        public Task InitializeAsync()
        {
            return Task.Factory.StartNew(Initialize);
        }

        public void Initialize()
        {
            OnStateChanged(ComponentStates.Initialization);

            // Cleared first so that, while the query runs, readers see null rather than a stale
            // value from an earlier call.
            StorageInfo = null;
            StorageInfo = UnderlyingDevice.Send<GetInfo, Info>(NumberOfAttempts, AttemptsDelay);

            Id = null;
            Id = UnderlyingDevice.Send<GetId, Id>(NumberOfAttempts, AttemptsDelay)?.ToString();

            // Success depends on StorageInfo alone; a missing Id still ends in Initialized.
            OnStateChanged(StorageInfo == null ? ComponentStates.InitializationFailed : ComponentStates.Initialized);
        }

        public bool UpdateStorageInfo()
        {
            // Unlike Initialize, no state events are raised, and success needs both the info and
            // the id.
            StorageInfo = UnderlyingDevice.Send<GetInfo, Info>(NumberOfAttempts, AttemptsDelay);

            Id = UnderlyingDevice.Send<GetId, Id>(NumberOfAttempts, AttemptsDelay)?.ToString();

            return StorageInfo != null && Id != null;
        }

        /// <summary>
        /// The whole file is loaded into memory, padded with zeros to a multiple of SectionSize,
        /// and sent as SetUpdate.DataLength blocks numbered from 0. If a block keeps being
        /// rejected, continuePredicate decides whether to retry or to return without reporting 100.
        /// </summary>
        public void UploadUpdate(string srcFile, byte updateNumber, int numberOfAttempts, Func<bool> continuePredicate)
        {
            OnProgressChanged(0, 0);

            using (var ms = new MemoryStream())
            {
                using (var fs = File.OpenRead(srcFile))
                {
                    fs.CopyTo(ms);
                }

                while (ms.Length % StorageInfo.SectionSize != 0)
                    ms.WriteByte(0);

                ms.Seek(0, SeekOrigin.Begin);

                var blockNumber = (ushort)0;
                var buffer = new byte[SetUpdate.DataLength];
                // Integer division counts whole blocks only; with a 1000-byte file, SectionSize
                // 512 and DataLength 256, padding gives 1024 bytes and 4 blocks numbered 0 to 3.
                var count = ms.Length / buffer.Length;

                for (var i = 0; i < count; i++)
                {
                    ms.Read(buffer, 0, buffer.Length);

                    for (var j = 0; j < numberOfAttempts; j++)
                    {
                        var isAccepted = false;

                        Packet response = null;

                        try
                        {
                            // A throwing Send is swallowed, so that attempt counts as a rejection
                            // like any other unaccepted reply.
                            response = UnderlyingDevice.Send(new SetUpdate(updateNumber, blockNumber, buffer));
                        }
                        catch
                        {
                        }

                        Packets.Common.Acknowledge acknowledge;
                        // An Error acknowledgement aborts the whole upload at once instead of
                        // being retried.
                        if ((acknowledge = response as Packets.Common.Acknowledge)?.Result == AcknowledgeResults.Error)
                            throw new Exception(acknowledge.ToString());
                        
                        // A block counts as accepted only when the device answers with an Update
                        // that echoes the same block number.
                        if ((response as Update)?.BlockNumber == blockNumber)
                            isAccepted = true;

                        if (!isAccepted)
                        {
                            if (j == numberOfAttempts - 1)
                            {
                                // Setting j to -1 here, followed by the loop's j++, gives a
                                // continued retry round numberOfAttempts further attempts.
                                if (continuePredicate.Invoke())
                                    j = -1;
                                else
                                    return;
                            }
                            else
                            {
                                // Waits between failed attempts within a round; after the last
                                // attempt of a round, the predicate is asked instead of sleeping.
                                Thread.Sleep(1000);
                            }
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Uses i before the increment, so with 4 blocks this reports 0, 25, 50 and 75;
                    // the final 100 comes after the loop.
                    this.OnProgressChanged(100.0 * i / count, 0);
                    blockNumber++;
                }


            }

            OnProgressChanged(100, 0);
        }

        public IEnumerable<UpdateInfo> GetAllUpdateInfos()
        {
            // Record 0 is always fetched first because its TotalCount tells how many records
            // exist; if it fails, nothing is yielded.
            var info = GetUpdateInfo(0);
            if (info == null) yield break;

            yield return info;

            for (byte i = 1; i < info.TotalCount; i++)
                yield return GetUpdateInfo(i);
        }

        private UpdateInfo GetUpdateInfo(byte number)
        {
            try
            {
                // The predicate passed to Send matches InProgress acknowledgements. The last
                // packet collected is taken as the answer, so a final reply that is not an
                // UpdateInfo gives null.
                var responses = UnderlyingDevice.Send(
                    new GetUpdateInfo(number),
                    p => p is Packets.Common.Acknowledge && ((Packets.Common.Acknowledge)p).Result == AcknowledgeResults.InProgress
                ).ToList();

                return responses.Count > 0 ? responses.Last() as UpdateInfo : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The header needs metadata from every section before any section bytes can follow it, so
        /// sections are first staged in a .tmp file and appended after the header. Any failure
        /// deletes the output and the exception is not rethrown. The temp file is removed in every
        /// case.
        /// </summary>
        public void ReadToFile(List<int> indices, int numberOfAttempts, Func<bool> continuePredicate, string outputFileName)
        {
            var tempFile = outputFileName + ".tmp";

            try
            {
                using (var fileStream = File.Create(outputFileName))
                using (var tempFileStream = File.Create(tempFile))
                {
                    var metadatas = new List<SectionMetadata>();

                    foreach (var bytes in ReadSections(indices, numberOfAttempts, continuePredicate))
                    {
                        tempFileStream.Write(bytes, 0, bytes.Length);

                        // Each section's metadata is parsed from its first MinByteLength bytes.
                        var metadata = Serializer.Deserialize<SectionMetadata>(bytes, 0, Serializer.GetInfo<SectionMetadata>().MinByteLength);
                        metadatas.Add(metadata);
                    }

                    var storageFileMetadata = new StorageFileMetadata(UnderlyingDevice.Info, StorageInfo, metadatas.ToArray());
                    storageFileMetadata.Serialize(fileStream);

                    tempFileStream.Seek(0, SeekOrigin.Begin);
                    tempFileStream.CopyTo(fileStream);
                }
            }
            catch
            {
                if (File.Exists(outputFileName))
                    File.Delete(outputFileName);
            }
            finally
            {
                if (File.Exists(tempFile))
                    File.Delete(tempFile);
            }
        }

        public void SyncWithFile(StorageFile file)
        {
        }

        public void Cancel()
        {
            _isCanceled = true;
        }

        
        public IEnumerable<SectionMetadata> ReadAllMetadata(int numberOfAttempts, Func<bool> continuePredicate)
        {
            // Only the leading metadata bytes of each section are requested, and the progress
            // total is sized to that, SectionsCount times bytesPerSection.
            var bytesPerSection = (uint)Serializer.GetInfo<SectionMetadata>().MinByteLength;
            var index = 0;

            foreach (var bytes in ReadSectionsData(0, StorageInfo.SectionsCount, 0, (int)bytesPerSection, numberOfAttempts, continuePredicate, new ReadState(StorageInfo.SectionsCount * bytesPerSection)))
            {
                for (var i = 0; i < bytes.Length; i += (int)bytesPerSection)
                {
                    var metadata = Serializer.Deserialize<SectionMetadata>(bytes, i, (int)bytesPerSection);

                    // Chunks arrive in section order, so a running counter from 0 gives each
                    // metadata its section index.
                    metadata.Index = index++;

                    yield return metadata;
                }
            }
        }

        public IEnumerable<byte[]> Read(uint offset, uint length, int numberOfAttempts, Func<bool> continuePredicate)
        {
            // A fresh ReadState sized to length makes progress run from 0 to 100 for this call
            // alone.
            foreach (var bytes in Read(offset, length, numberOfAttempts, continuePredicate, new ReadState(length)))
            {
                yield return bytes;
            }
        }

        public IEnumerable<byte[]> ReadSections(List<int> indices, int numberOfAttempts, Func<bool> continuePredicate)
        {
            // Sorting lets consecutive indices merge into runs. With SectionSize 4096, indices [5,
            // 2, 3] give the byte runs (8192, 8192) and (20480, 4096). A duplicate index starts a
            // new run, so that section is read and yielded twice.
            indices = indices.OrderBy(idx => idx).ToList();

            var list = new List<Tuple<uint, uint>>();
            var tmpList = new List<int>();

            for (var i = 0; i < indices.Count; i++)
            {
                var val = indices[i];

                if (tmpList.Count != 0 && tmpList[tmpList.Count - 1] + 1 != val)
                {
                    list.Add(new Tuple<uint, uint>((uint)tmpList[0] * StorageInfo.SectionSize, (uint)(tmpList.Count * StorageInfo.SectionSize)));

                    tmpList.Clear();
                    
                }

                tmpList.Add(val);
            }

            if (tmpList.Count != 0)
                list.Add(new Tuple<uint, uint>((uint)tmpList[0] * StorageInfo.SectionSize, (uint)(tmpList.Count * StorageInfo.SectionSize)));

            // One ReadState spans all runs, so progress covers the whole request rather than each
            // run.
            var state = new ReadState(list.Sum(tuple => tuple.Item2));
            var bytes = new byte[StorageInfo.SectionSize];
            var length = 0;
            foreach (var item in list)
            {
                foreach (var b in Read(item.Item1, item.Item2, numberOfAttempts, continuePredicate, state))
                {
                    var position = 0;

                    while (position < b.Length)
                    {
                        // Chunk boundaries from Read need not line up with sections, so bytes are
                        // repacked until a full SectionSize array is filled.
                        var count = Math.Min(StorageInfo.SectionSize - length, b.Length - position);

                        Buffer.BlockCopy(b, position, bytes, length, count);
                        position += count;
                        length += count;

                        if (length != StorageInfo.SectionSize)
                        {
                            continue;
                        }

                        yield return bytes;

                        length = 0;
                        // A new array follows each yield, so callers may keep the arrays they
                        // receive.
                        bytes = new byte[StorageInfo.SectionSize];
                    }
                }

                // Each run's Read clears the flag, so a Cancel is checked here before the next run.
                if (_isCanceled) yield break;
            }
        }


        private IEnumerable<byte[]> Read(uint offset, uint length, int numberOfAttempts, Func<bool> continuePredicate, ReadState state)
        {
            // Resets the flag, so a Cancel issued before this call starts has no effect.
            _isCanceled = false;

            var maxLen = StorageInfo.MaxRequestSize;
            var sum = offset + length;

            for (; offset < sum; offset += maxLen)
            {
                if (_isCanceled) yield break;

                // Offset 1000, length 2500 and MaxRequestSize 1024 give requests of 1024, 1024 and
                // 452 bytes.
                var count = (int)Math.Min(maxLen, sum - offset);

                yield return InternalReadData(offset, count, numberOfAttempts, continuePredicate, state);
            }
        }

        private IEnumerable<byte[]> ReadSectionsData(int startSection, int sectionsCount, int offset, int length, int numberOfAttempts, Func<bool> continuePredicate, ReadState state)
        {
            _isCanceled = false;

            // Fits as many per-section slices of length bytes as one request allows, also capped
            // by GetSectionsData.MaxSectionsCount; 1024 / 32 gives 32 sections before that cap.
            var maxSections = Math.Min((int)(StorageInfo.MaxRequestSize / length), GetSectionsData.MaxSectionsCount);
            var sum = startSection + sectionsCount;

            for (; startSection < sum; startSection += maxSections)
            {
                if (_isCanceled) yield break;

                var count = Math.Min(maxSections, sum - startSection);

                yield return InternalReadSectionsData(startSection, count, offset, length, numberOfAttempts, continuePredicate, state);
            }
        }


        /// <summary>
        /// Data offsets are relative to this request. Holes between received packets and a missing
        /// tail are collected, then read by recursive calls at offset plus the hole's start.
        /// </summary>
        private byte[] InternalReadData(uint offset, int length, int numberOfAttempts, Func<bool> continuePredicate, ReadState state)
        {
            var request = new GetData(StorageInfo, offset, length);
            var bytes = new byte[length];

            uint lastIndex = 0;

            var indices = new List<Tuple<uint, int>>();
            foreach (var data in this.InternalRead(request, numberOfAttempts, continuePredicate))
            {
                // InternalRead already rejects overlapping or backward packets, so any difference
                // here is a hole.
                if (lastIndex != data.Offset)
                    indices.Add(new Tuple<uint, int>(lastIndex, (int) (data.Offset - lastIndex)));

                lastIndex = (uint)(data.Offset + data.Bytes.Length);

                Buffer.BlockCopy(data.Bytes, 0, bytes, (int)data.Offset, data.Bytes.Length);

                state.BytesReaded += data.Bytes.Length;
                OnProgressChanged(state.Progress, 3);
            }

            if (lastIndex != length)
                indices.Add(new Tuple<uint, int>(lastIndex, (int) (length - lastIndex)));

            // For a length of 1000 with packets covering 0–299 and 500–999, the hole (300, 200) is
            // re-read from offset + 300 and copied back at 300.
            foreach (var index in indices)
            {
                Debug.WriteLine($"Дочитывание {index.Item2} байт");

                var rereadBytes = this.InternalReadData(offset + index.Item1, index.Item2, numberOfAttempts, continuePredicate, state);
                Buffer.BlockCopy(rereadBytes, 0, bytes, (int) index.Item1, rereadBytes.Length);
            }

            return bytes;
        }

        /// <summary>
        /// Works like InternalReadData, but a hole is widened to whole section slices before it is
        /// re-requested, since this request addresses sections rather than bytes.
        /// </summary>
        private byte[] InternalReadSectionsData(int startSection, int sectionsCount, int offset, int length, int numberOfAttempts, Func<bool> continuePredicate, ReadState state)
        {
            var request = new GetSectionsData(StorageInfo, startSection, sectionsCount, offset, length);
            var bytes = new byte[request.Length];

            uint lastIndex = 0;

            var indices = new List<Tuple<uint, int>>();
            foreach (var data in this.InternalRead(request, numberOfAttempts, continuePredicate))
            {
                if (lastIndex != data.Offset)
                    indices.Add(new Tuple<uint, int>(lastIndex, (int)(data.Offset - lastIndex)));

                lastIndex = (uint)(data.Offset + data.Bytes.Length);

                Buffer.BlockCopy(data.Bytes, 0, bytes, (int)data.Offset, data.Bytes.Length);

                state.BytesReaded += data.Bytes.Length;
                OnProgressChanged(state.Progress, 0);
            }

            if (lastIndex != request.Length)
                indices.Add(new Tuple<uint, int>(lastIndex, (int)(request.Length - lastIndex)));

            foreach (var index in indices)
            {
                // With length 32, a hole (40, 30) covers bytes 40–69, so slices 1 to 2 are re-read
                // starting at startSection + 1 and copied back at byte 32.
                var start = (uint) ((int) index.Item1/length);
                var end = (uint) ((int) (index.Item1 + index.Item2 - 1)/length);

                Debug.WriteLine($"Дочитывание {index.Item2} байт");
                var rereadBytes = InternalReadSectionsData(startSection + (int)start, (int)(end - start) + 1, offset, length, numberOfAttempts, continuePredicate, state);

                Buffer.BlockCopy(rereadBytes, 0, bytes, (int)start * length, rereadBytes.Length);
            }

            return bytes;
        }


        /// <summary>
        /// Each packet is checked: it must be non-empty, must not overlap the previous one, and
        /// must end within request.Length, or the read throws without any retry. An attempt that
        /// yields even one packet ends the read, and its gaps are left to the caller. After
        /// numberOfAttempts empty attempts, continuePredicate decides between another round and an
        /// exception.
        /// </summary>
        private IEnumerable<Data> InternalRead(StorageDataRequest request, int numberOfAttempts, Func<bool> continuePredicate)
        {
            while (true)
            {
                for (var i = 0; i < numberOfAttempts; i++)
                {
                    Data lastData = null;
                    var count = 0;

                    foreach (var data in InternalRead(request))
                    {
                        if ((lastData != null && lastData.Offset + lastData.Bytes.Length > data.Offset || data.Bytes.Length == 0) || data.Offset + data.Bytes.Length > request.Length)
                        {
                            throw new Exception("Получен невалидный блок данных.");
                        }

                        lastData = data;
                        count++;

                        yield return data;
                    }

                    if (count != 0)
                        yield break;
                }

                if (!continuePredicate.Invoke())
                    throw new Exception("Операция чтения прервана.");
            }
        }

        private IEnumerable<Data> InternalRead(StorageDataRequest request)
        {
            IEnumerable<Packet> enumerable;
            try
            {
                // The predicate matches InProgress acknowledgements and any Data packet whose
                // EndOffset + 1 is still short of request.Length.
                enumerable = UnderlyingDevice.Send(request, p =>
                {
                    Packets.Common.Acknowledge acknowledge;
                    return (acknowledge = p as Packets.Common.Acknowledge) != null && acknowledge.Result == AcknowledgeResults.InProgress ||
                           p is Data && ((Data) p).EndOffset + 1 < request.Length;
                });
            }
            catch
            {
                // A Send that fails at the start simply gives an empty stream, which the retry
                // loop above counts as a failed attempt.
                yield break;
            }

            using (var enumerator = enumerable.GetEnumerator())
            {
                while (true)
                {
                    bool hasNext;

                    try
                    {
                        hasNext = enumerator.MoveNext();
                    }
                    catch
                    {
                        // A failure in the middle of enumeration ends the stream quietly, keeping
                        // the packets already yielded.
                        hasNext = false;
                    }

                    if (!hasNext)
                        yield break;

                    Data data;

                    // Acknowledgements and other non-Data packets are skipped.
                    if ((data = enumerator.Current as Data) == null)
                        continue;

                    yield return data;
                }
            }
        }
    }
}
