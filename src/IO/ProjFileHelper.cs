/*
 * Converts a source recording into proj files, using a converter chosen from the file name, and
 * opens the results read-only. It can optionally write into a fresh folder under the application's
 * Temp directory. Converter progress is relayed to a single static event.
 */
using System;
using System.IO;
using System.Linq;
using LANTAVEX.Common.IO.Converters;
using LANTAVEX.IO.Files.Proj;

namespace LANTAVEX.Common.IO
{
    public static class ProjFileHelper
    {
        public static event ProgressChangedEventHandler ConverterProgressChanged;

        private static string TempFolderPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp");

        /// <summary>
        /// Runs once before first use: makes sure Temp exists and removes its empty subfolders,
        /// while folders with content stay.
        /// </summary>
        static ProjFileHelper()
        {
            Directory.CreateDirectory(TempFolderPath);
            foreach (string folder in Directory.EnumerateDirectories(TempFolderPath))
            {
                if (!Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }
        }

        public static ProjFile[] ConvertAndOpenInTemporaryFolder(string fileName, out string converterStatistics)
        {
            // A new GUID name gives each call its own folder, so repeated conversions do not mix
            // their files.
            string destFolder = Path.Combine(TempFolderPath, $"{Guid.NewGuid()}");
            Directory.CreateDirectory(destFolder);

            return ConvertAndOpen(fileName, destFolder, out converterStatistics);
        }

        public static ProjFile[] ConvertAndOpen(string srcFileName, string destFolder, out string converterStatistics)
        {
            IConverter converter = Converter.GetConverter(srcFileName);
            // Progress is forwarded with a null sender, since the event is static.
            converter.ProgressChanged += (sender, progress) => OnProgressChanged(progress);

            string[] projFilePaths;
            try
            {
                projFilePaths = converter.Convert(srcFileName, destFolder);
            }
            catch (Exception ex)
            {
                // Any converter failure is rethrown as a general Exception with the original as
                // InnerException, and no statistics are returned.
                throw new Exception("Во время конвертации произошла ошибка.", ex);
            }
            converterStatistics = converter.GetStatistics();

            // Each produced path is opened in read mode, in the order the converter returned them.
            return projFilePaths
                .Select(file => ProjFile.Open(file, LANTAVEX.IO.Hierarchy.OpenMode.Read))
                .ToArray();
        }

        private static void OnProgressChanged(double progress) => ConverterProgressChanged?.Invoke(null, progress);
    }
}
