using LANTAVEX.Common.IO.ChData;
using LANTAVEX.IO.Files.Proj;
using LANTAVEX.IO.Files.Proj.Entries;
using LANTAVEX.IO.Streams;
using System;
using System.IO;

namespace LANTAVEX.Common.IO.Converters
{
    /// <summary>
    /// Converts a file of channel data into one project file with a regular stream per channel.
    /// </summary>
    public sealed class ChDataToProjConverter : LANTAVEX.Common.IO.Converters.IConverter
    {
        string _statistics = string.Empty;

        public event ProgressChangedEventHandler ProgressChanged;
        private void OnProgressChanged(double progress)
        {
            ProgressChanged?.Invoke(this, progress);
        }

        public string[] Convert(string srcFileName, string destFolder)
        {
            string filename = Path.GetFileNameWithoutExtension(srcFileName);
            string destPath = Path.Combine(destFolder, filename);
            string projFile = Path.Combine(destPath, filename + ".proj");
            ProjFile projFileObj;

            using (var stream = File.OpenRead(srcFileName))
            {
                // The source is opened first, so a file that cannot be read leaves nothing behind.
                var chData = new ChDataFile(stream);
                Directory.CreateDirectory(destPath);
                projFileObj = ProjFile.Create(projFile, typeof(TimeSpan));

                for (var i = 0; i < chData.Channels.Count; i++)
                {
                    var channel = chData.Channels[i];
                    var entry = ProjectEntry.CreatePointCollection(projFileObj.Hierarchy.Root, $"Канал {channel.Index + 1}", channel.ValueTicksStep, channel.ValueType);
                    projFileObj.Add(entry);

                    // Each part is written at its own time stamp; a gap between sections shows as
                    // an interruption of the stream.
                    var interruption = false;
                    var points = 0;
                    foreach (var part in channel.ReadAll())
                    {
                        var x = (decimal)part.Item1;
                        ((IRegularPointStream)entry).Write(ref x, part.Item2, ref interruption);
                        points += part.Item2.Length;
                    }

                    _statistics += $"Канал {channel.Index + 1}: {points} точек\n";
                    OnProgressChanged(100.0 * (i + 1) / chData.Channels.Count);
                }
            }

            OnProgressChanged(100.0);
            projFileObj.Close();

            return new[] { projFile };
        }

        #region interface
        public string GetStatistics() => _statistics;

        public string[] Convert(string srcFileName, string destFolder, object parameter)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
