/*
 * Converts a storage file into one .proj file per device, serial number and content type. The
 * constructor opens the file and precomputes SectionGroups. Convert orders recorded sections by
 * their work time, groups them, and passes each group to InternalConvert. InternalConvert
 * validates the sections and gathers their points, then writes each entry's points sorted by X. A
 * group with no valid section has its output removed. Progress is cumulative over the whole file.
 * Statistics accumulate across calls, and Convert closes the file opened by the constructor.
 */
using Helpers.Enums;
using LANTAVEX.Common.IO.Storage;
using LANTAVEX.Common.Packets;
using LANTAVEX.Common.Packets.StorageData;
using LANTAVEX.IO.Files.Proj;
using LANTAVEX.IO.Streams;
using LANTAVEX.Packets;
using LANTAVEX.Serialization;
using UnitsNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LANTAVEX.Common.IO.Converters
{
    public sealed class StorToProjConverter : LANTAVEX.Common.IO.Converters.IConverter
    {
        string _statistics = string.Empty;
        double _progress = 0.0;

        /// <summary>
        /// Opened by the constructor and closed at the end of Convert.
        /// </summary>
        StorageFile _storFile;
        /// <summary>
        /// One tuple per (device, serial number, content type) key. Item1 is the group's first
        /// metadata and Item2 holds all of its metadata in file order, without the work-time
        /// ordering Convert applies.
        /// </summary>
        public List<Tuple<SectionMetadata, List<SectionMetadata>>> SectionGroups { get; }

        public event ProgressChangedEventHandler ProgressChanged;
        private void OnProgressChanged(double progress)
        {
            ProgressChanged?.Invoke(this, progress);
        }


        /// <summary>
        /// The file is opened here, so creating an instance already touches the disk.
        /// </summary>
        public StorToProjConverter(string fileName)
        {
            this._storFile = StorageFile.Open(fileName);

            List<SectionMetadata> sectionsToRead = _storFile.Metadata.Metadata.Where(meta => meta.IsRecordedInFile).ToList();

            SectionGroups = sectionsToRead
                .GroupBy(m => new { m.DeviceType, m.SerialNumber, m.ContentType })
                .Select(g => new Tuple<SectionMetadata, List<SectionMetadata>>(g.First(), g.ToList()))
                .ToList();
        }

        /// <summary>
        /// srcFileName only supplies the base output name; the data comes from the file opened in
        /// the constructor.
        /// </summary>
        public string[] Convert(string srcFileName, string destFolder)
        {
            var workTimes = GetSectionWorkTimes(_storFile);

            List<SectionMetadata> sectionsToRead = _storFile.Metadata.Metadata.Where(meta => meta.IsRecordedInFile).ToList();


            // Same inner join and work-time ordering as in the older converter, but ContentType is
            // part of the key, so each content type of a device gets its own proj file.
            var groups = from m in
                       (from m
                         in sectionsToRead
                         join t
                         in workTimes
                         on m.Index equals t.Item1
                         orderby t.Item2
                         select new { Metadata = m, WorkTime = t.Item2 }).Select(m => m.Metadata)
                         group m by new { m.DeviceType, m.SerialNumber, m.ContentType };

            List<string> fileNames = new List<string>();
            foreach (var group in groups)
            {
                string fileName = InternalConvert(destFolder,
                    Path.GetFileNameWithoutExtension(srcFileName),
                    group.Key.DeviceType,
                    group.Key.SerialNumber,
                    group.Key.ContentType,
                    group.ToList(),
                    100.0 / sectionsToRead.Count);

                if (!string.IsNullOrEmpty(fileName))
                    fileNames.Add(fileName);
            }

            OnProgressChanged(100.0);
            _storFile.Close();

            return fileNames.ToArray();
        }

        string InternalConvert(string folder, string projName,
            DeviceTypes device,
            uint serialNumber,
            Type contentType,
            List<SectionMetadata> sectionsToRead,
            double sectionProgressWeight)
        {
            // A null content type still yields a usable folder name, via the literal "NULL".
            string stype = contentType == null ? "NULL" : contentType.Name;
            string filename = $"{projName} {device.GetFullDescription()} №{serialNumber} {stype}";
            string destPath = Path.Combine(folder, filename);
            System.IO.Directory.CreateDirectory(destPath);

            string projFile = Path.Combine(destPath, filename + ".proj");

            var projFileObj = ProjFile.Create(projFile, typeof(TimeSpan));

            WriteDetailedInfo(_storFile, projFileObj, device, serialNumber);

            // Points keyed by entry name, filled by every valid section. They are written only
            // after all sections are read, so each entry ends up ordered by X even when sections
            // overlap or arrive out of order.
            var points = new Dictionary<string, List<Point<decimal,object>>>();


            int valid = 0, invalidType = 0, invalidCrc = 0, invalidData = 0;
            foreach (var meta in sectionsToRead)
            {
                var section = _storFile.ReadSection(meta);
                // One invalid section may increase more than one counter below.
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
                    section.WriteToProjFile(projFileObj, points);
                    OnProgressChanged(_progress += sectionProgressWeight);
                }

            }

            // OrderBy is stable, so points with equal X keep the order in which the sections added
            // them.
            foreach(var key in points.Keys)
            {
                foreach(var p in points[key].OrderBy(p => p.X))
                    projFileObj.Entries[key].Write(p.X, p.Y);
            }


            WriteStatistics(device, serialNumber, contentType, sectionsToRead.Count, valid, invalidType, invalidCrc, invalidData);

            // The proj file is deleted before its folder, since a non-recursive Directory.Delete
            // needs an empty folder.
            if (valid == 0)
            {
                projFileObj.Delete();
                Directory.Delete(destPath);
                return null;
            }
            else
            {
                projFileObj.Close();
                return projFile;
            }
        }
        /// <summary>
        /// Like the older converter's block, but the header also names the content type, or "NULL".
        /// </summary>
        void WriteStatistics(DeviceTypes device, uint serialNumber, Type contentType,
            int total, int valid, int invalidType, int invalidCrc, int invalidData)
        {
            string stype = contentType == null ? "NULL" : contentType.Name;
            _statistics += $"Устройство: {device.GetFullName()} №{serialNumber} {stype}" +
                    $"\n  Валидных секций: {valid} из {total}" +
                    $"\n  Неверная контрольная сумма: {invalidCrc}" +
                    $"\n  Неизвестный тип данных: {invalidType}" +
                    $"\n  Данные записаны неверно: {invalidData}\n\n";
        }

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
                    { "Размер", Information.FromBytes(stor.Metadata.StorageInfo.Size) },
                    { "Размер секции", Information.FromBytes(stor.Metadata.StorageInfo.SectionSize) }
                };
        }
        static List<Tuple<int, uint>> GetSectionWorkTimes(StorageFile file)
        {
            var result = new List<Tuple<int, uint>>();

            // The work-time offset comes from the SKG_1 layout and is applied to every recorded
            // section, whatever its content type.
            SerializableObjectInfo info = Serializer.GetInfo<LANTAVEX.Common.Packets.StorageData.SKG_1.SKGDataSection>();

            var workTimeField = info.Fields.Find(a => a.MemberInfo.Name == "WorkTimeRaw");

            int workTimeAddress = workTimeField.Offset;

            foreach (SectionMetadata meta in file.Metadata.Metadata.Where(m => m.IsRecordedInFile))
            {
                // Reads 4 bytes at the field offset; they are decoded as uint on the next line.
                byte[] workTimeByteValue = file.ReadSectionBytes(meta, workTimeAddress, 4);

                uint workTimeValue = (uint)LANTAVEXHelper.FromByteArray(workTimeByteValue, 0, workTimeByteValue.Length, typeof(uint));

                result.Add(new Tuple<int, uint>(meta.Index, workTimeValue));
            }

            return result;
        }


        #region interface
        /// <summary>
        /// Returns everything appended so far.
        /// </summary>
        public string GetStatistics() => _statistics;

        /// <summary>
        /// The overload with a parameter always throws.
        /// </summary>
        public string[] Convert(string srcFileName, string destFolder, object parameter)
        {
            throw new NotSupportedException();
        }
        #endregion


    }
}
