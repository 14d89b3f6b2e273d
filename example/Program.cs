/*
 * Connects a serial-port client over TCP to the host and port given as the two arguments, scans
 * the line and prints every device found. It then picks the first device of the Storage type and
 * waits for its storage component to leave initialization. Next it reads the non-empty sections
 * into flash.stor and disconnects before converting that file into project files, whose entries
 * and point counts it prints. The exit code is 2 for a wrong argument count, 1 when no storage
 * device is found, and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using LANTAVEX.Common.Clients;
using LANTAVEX.Common.Clients.Devices.Common;
using LANTAVEX.Common.IO;
using LANTAVEX.Common.Packets;

namespace Example
{
    /// <summary>
    /// Connects to a device line over TCP, scans it, reads the flash's non-empty sections into a
    /// .stor and converts it into project files.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Запуск: Example <хост> <порт>");
                return 2;
            }

            var client = new SerialPortClient(false);
            client.ConnectTcp(args[0], int.Parse(args[1]));
            client.Scan(1, 8, 1, 500);
            foreach (var device in client.Devices.Values)
                Console.WriteLine($"Устройство: {device.Info}");

            var flash = client.Devices.Values.FirstOrDefault(d => d.DeviceType == DeviceTypes.Storage);
            if (flash == null)
            {
                Console.Error.WriteLine("Флеш-память не найдена.");
                client.Disconnect();
                return 1;
            }

            var storage = new StorageComponent(flash);
            while (storage.State == ComponentStates.Initialization)
                Thread.Sleep(50);
            Console.WriteLine(storage.StorageInfo);

            // Only the indexes of sections whose metadata is not empty are kept. The same list
            // selects what is read into the file below and gives the count that is printed.
            var sections = storage.ReadAllMetadata(3, () => false).Where(m => !m.IsEmpty).Select(m => m.Index).ToList();
            // The GUID in "N" format, 32 hex digits without dashes, makes the folder unique for
            // each run, so one run never overwrites the files of another.
            var folder = Path.Combine(Path.GetTempPath(), "example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var storFile = Path.Combine(folder, "flash.stor");
            storage.ReadToFile(sections, 3, () => false, storFile);
            client.Disconnect();
            Console.WriteLine($"Секций прочитано: {sections.Count} → {storFile}");

            var projFiles = ProjFileHelper.ConvertAndOpen(storFile, folder, out var statistics);
            Console.Write(statistics);
            foreach (var proj in projFiles)
            {
                Console.WriteLine(Path.GetFileName(proj.Path));
                foreach (var entry in proj.Entries.Values)
                    Console.WriteLine($"  {entry.Name}: {entry.Points.Count} точек");
            }
            return 0;
        }
    }
}
