/*
 * Converts an older storage file into one .proj file per device. Convert opens the file, reads a
 * work-time value from each recorded section, and orders the sections by it. It then groups them
 * by device type and serial number, and InternalConvert writes each group into its own folder.
 * Sections that fail validation are counted, not written. A group with no valid section has its
 * proj file and folder removed. Progress rises as valid sections are written. Per-group statistics
 * are appended to text returned by GetStatistics; _progress and _statistics are never reset, so
 * repeated calls keep adding to them.
 */
using Helpers.Enums;
using LANTAVEX.Common.IO.StorageOld;
using LANTAVEX.Common.Packets;
using LANTAVEX.IO.Files.Proj;
using LANTAVEX.Packets;
using LANTAVEX.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LANTAVEX.Common.IO.Converters
{
    public sealed class StorOldToProjConverter : LANTAVEX.Common.IO.Converters.IConverter
    {
        /// <summary>
        /// Grows by one block per converted group.
        /// </summary>
        string _statistics = string.Empty;
        /// <summary>
        /// Running percentage, increased once per valid section across all groups.
        /// </summary>
        double _progress = 0.0;
        
        /// <summary>
        /// Set by Convert and used by InternalConvert while the file is open; Convert closes it
        /// before returning.
        /// </summary>
        StorageFile storFile;

        public event ProgressChangedEventHandler ProgressChanged;
        private void OnProgressChanged(double progress)
        {
            ProgressChanged?.Invoke(this, progress);
        }

        public string[] Convert(string srcFileName, string destFolder)
        {
            storFile = StorageFile.Open(srcFileName);

            // Work times are read before grouping because the ordering below depends on them.
            var workTimes = GetSectionWorkTimes(storFile);

            List<SectionMetadata> sectionsToRead = storFile.Metadata.Metadata.Where(meta => meta.IsRecordedInFile).ToList();
               

            // Inner join on section index: a section with no work-time entry is dropped. The
            // sections are sorted by ascending work time, and grouping keeps that order within
            // each group. Example: index 3 (time 50) and index 1 (time 10) of the same device give
            // the group [1, 3].
            var groups = from m in
                       (from m
                         in sectionsToRead
                                join t
                                in workTimes
                                on m.Index equals t.Item1
                                orderby t.Item2
                                select new { Metadata = m, WorkTime = t.Item2 })
                                    .Select(m => m.Metadata)
                         group m by new { m.DeviceType, m.SerialNumber };

            List<string> fileNames = new List<string>();
            foreach (var group in groups)
            {
                string fileName = InternalConvert(destFolder,
                    Path.GetFileNameWithoutExtension(srcFileName),
                    group.Key.DeviceType, 
                    group.Key.SerialNumber, 
                    group.ToList(), 
                    100.0 / sectionsToRead.Count);

                // InternalConvert returns null for a group with no valid section, so such groups
                // produce no output path.
                if (!string.IsNullOrEmpty(fileName))
                    fileNames.Add(fileName);
            }

            // Reported even when invalid sections left the running total below 100.
            OnProgressChanged(100.0);
            storFile.Close();

            return fileNames.ToArray();
        }

        string InternalConvert(string folder, string projName,
            DeviceTypes device, 
            uint serialNumber, 
            List<SectionMetadata> sectionsToRead,
            double sectionProgressWeight)
        {
            // The folder and file share this name, so two groups with the same device and serial
            // number would target the same folder.
            string filename = $"{projName} {device.GetFullDescription()} №{serialNumber}";
            string destPath = Path.Combine(folder, filename);
            // CreateDirectory does nothing if the folder already exists.
            System.IO.Directory.CreateDirectory(destPath);

            string projFile = Path.Combine(destPath, filename + ".proj");
            
            var projFileObj = ProjFile.Create(projFile, typeof(TimeSpan));

            // Descriptive metadata is written before any section data.
            WriteDetailedInfo(storFile, projFileObj, device, serialNumber);

            int valid = 0, invalidType = 0, invalidCrc = 0, invalidData = 0;
            foreach(var meta in sectionsToRead)
            {
                var section = storFile.ReadSection(meta);
                // A single invalid section may fail several checks, so the three invalid counters
                // can add up to more than total minus valid.
                if (!section.IsValid)
                {

                    if (!section.IsTypeValid)
                        invalidType++;

                    if (!section.IsCrcValid)
                        invalidCrc++;

                    if (!section.IsDataValid)
                        invalidData++;
                }
                else
                {
                    valid++;
                    section.WriteToProjFile(projFileObj);
                    // Only valid sections advance progress.
                    OnProgressChanged(_progress += sectionProgressWeight);
                }
                    
            }
            WriteStatistics(device, serialNumber, sectionsToRead.Count, valid, invalidType, invalidCrc, invalidData);

            if (valid == 0)
            {
                // The proj file is deleted first, because Directory.Delete without the recursive
                // flag fails on a non-empty folder.
                projFileObj.Delete();
                System.IO.Directory.Delete(destPath);
                return null;
            }
            else
            {
                projFileObj.Close();
                return projFile;
            }
        }
        /// <summary>
        /// Appends one text block per group, separated from the next by a blank line.
        /// </summary>
        void WriteStatistics(DeviceTypes device, uint serialNumber, 
            int total, int valid, int invalidType, int invalidCrc, int invalidData)
        {
            _statistics += $"Устройство: {device.GetFullName()} №{serialNumber}" +
                    $"\n  Валидных секций: {valid} из {total}" +
                    $"\n  Неверная контрольная сумма: {invalidCrc}" +
                    $"\n  Неизвестный тип данных: {invalidType}" +
                    $"\n  Данные записаны неверно: {invalidData}\n\n";
        }

        /// <summary>
        /// Fills four info categories: a general description, the converted device, the device that
        /// produced the storage file (from its metadata), and the storage and section sizes as
        /// UnitsNet Information values.
        /// </summary>
        void WriteDetailedInfo(StorageFile stor, ProjFile proj, DeviceTypes device, uint serialNumber)
        {
            proj.DetailedInfo["Общие"] = new Dictionary<string, object>
                {
                    { "Описание", "Данные из флеш-памяти" }
                };

            // Информация о конвертируемом устройстве
            proj.DetailedInfo["Устройство"] = new Dictionary<string, object>
                {
                    { "Тип", device },
                    { "Серийный номер", serialNumber }
                };


            // Информация о файле из которого происходит считывание
            proj.DetailedInfo["Считано из"] = new Dictionary<string, object>
                {
                    { "Тип", stor.Metadata.DeviceInfo.DeviceType },
                    { "Серийный номер", stor.Metadata.DeviceInfo.SerialNumber },
                    { "Дата сборки ПО", stor.Metadata.DeviceInfo.BuildUTCDateTime },
                    { "Ревизия", stor.Metadata.DeviceInfo.DeviceRevisionString },
                };


            // Информация о флеш-памяти
            proj.DetailedInfo["Хранилище"] = new Dictionary<string, object>
                {
                    { "Размер", UnitsNet.Information.FromBytes(stor.Metadata.StorageInfo.Size) },
                    { "Размер секции", UnitsNet.Information.FromBytes(stor.Metadata.StorageInfo.SectionSize) }
                };
        }
        /// <summary>
        /// Returns (section index, work time) pairs for recorded sections in metadata order. The
        /// field's offset in the serialized layout of SKGDataSection is located once. Then 4 bytes
        /// at that offset are read from each section and decoded as uint.
        /// </summary>
        static List<Tuple<int, uint>> GetSectionWorkTimes(StorageFile file)
        {
            var result = new List<Tuple<int, uint>>();

            SerializableObjectInfo info = Serializer.GetInfo<SKGDataSection>();

            // If no field has this name, Find returns null and the next line throws.
            var workTimeField = info.Fields.Find(a => a.MemberInfo.Name == "WorkTimeRaw");

            int workTimeAddress = workTimeField.Offset;

            foreach (SectionMetadata meta in file.Metadata.Metadata.Where(m => m.IsRecordedInFile))
            {
                byte[] workTimeByteValue = file.ReadSectionBytes(meta, workTimeAddress, 4);

                uint workTimeValue = (uint)LANTAVEXHelper.FromByteArray(workTimeByteValue, 0, workTimeByteValue.Length, typeof(uint));

                result.Add(new Tuple<int, uint>(meta.Index, workTimeValue));
            }

            return result;
        }


        #region interface
        /// <summary>
        /// Empty until Convert has processed at least one group.
        /// </summary>
        public string GetStatistics() => _statistics;

        /// <summary>
        /// Only the two-argument Convert is implemented.
        /// </summary>
        public string[] Convert(string srcFileName, string destFolder, object parameter)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
