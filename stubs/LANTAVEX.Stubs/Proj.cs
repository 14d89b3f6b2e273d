// Replacement of the outside project-file namespaces (LANTAVEX.IO.Files.Proj…, LANTAVEX.IO.Streams,
// LANTAVEX.IO.Hierarchy): named point streams with their details, saved to and read from one
// binary file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LANTAVEX.IO.Files.Proj.Entries;
using LANTAVEX.IO.Hierarchy;
using LANTAVEX.IO.Streams;
using LANTAVEX.Serialization;

namespace LANTAVEX.IO.Hierarchy
{
    public enum OpenMode
    {
        Read,
        ReadWrite,
    }
}

namespace LANTAVEX.IO.Streams
{
    /// <summary>A point; a null Y is an empty point, which breaks a line.</summary>
    public class Point<TX, TY>
    {
        public TX X { get; }
        public TY Y { get; }
        public bool IsEmpty => Y == null;

        public Point(TX x, TY y)
        {
            X = x;
            Y = y;
        }
    }

    public interface IPointStream
    {
        void Write(decimal x, object y);
    }

    public interface IRegularPointStream : IPointStream
    {
        /// <summary>
        /// Writes the values from x on, one step apart, and leaves x as it was; sets interruption
        /// where x does not follow on from the stream's last point.
        /// </summary>
        void Write(ref decimal x, Array values, ref bool interruption);
    }
}

namespace LANTAVEX.IO.Files.Proj.Markers
{
    public interface ITableMarker
    {
        IList<string> GetTableHeader();
        IList<object> GetTableValues();
    }

    public interface IFilterableMarker
    {
        IList<Point<decimal, object>> Filter(IList<Point<decimal, object>> markers);
    }
}

namespace LANTAVEX.IO.Files.Proj.Entries
{
    public abstract class ProjectEntry : IPointStream
    {
        public HierarchyNode Parent { get; }
        public string Name { get; }
        public abstract Type ValueType { get; }
        public List<Point<decimal, object>> Points { get; } = new List<Point<decimal, object>>();

        protected ProjectEntry(HierarchyNode parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        public abstract void Write(decimal x, object y);

        /// <summary>A regular stream of values of the given type.</summary>
        public static ProjectEntry CreatePointCollection(HierarchyNode parent, string name, double step, Type valueType) =>
            (ProjectEntry) Activator.CreateInstance(typeof(RegularPointCollection<>).MakeGenericType(valueType), parent, name, step);
    }

    public class PointCollection<T> : ProjectEntry
    {
        public override Type ValueType => typeof(T);

        /// <summary>X of the last point written.</summary>
        public decimal XMax { get; protected set; }

        public PointCollection(HierarchyNode parent, string name) : base(parent, name) { }

        public override void Write(decimal x, object y)
        {
            Points.Add(new Point<decimal, object>(x, y == null ? null : (object) (T) y));
            if (y != null || Points.Count == 1) XMax = x;
        }
    }

    public class RegularPointCollection<T> : PointCollection<T>, IRegularPointStream
    {
        public double Step { get; }

        public RegularPointCollection(HierarchyNode parent, string name, double step) : base(parent, name)
        {
            Step = step;
        }

        public void Write(ref decimal x, Array values, ref bool interruption)
        {
            if (Points.Count > 0 && x != XMax + (decimal) Step)
                interruption = true;
            var at = x;
            foreach (var value in values)
            {
                Write(at, Convert.ChangeType(value, typeof(T)));
                at += (decimal) Step;
            }
        }
    }

}

namespace LANTAVEX.IO.Files.Proj
{
    public class HierarchyNode
    {
        public string Name { get; }

        public HierarchyNode(string name)
        {
            Name = name;
        }
    }

    public class ProjectHierarchy
    {
        public HierarchyNode Root { get; } = new HierarchyNode("/");
    }

    /// <summary>
    /// A project: named point streams under one hierarchy and grouped details. Close saves it at
    /// its path; Open reads it back.
    /// </summary>
    public class ProjFile
    {
        private const string Signature = "PROJ1";

        public string Path { get; }
        public Type XType { get; private set; }
        public OpenMode Mode { get; private set; } = OpenMode.ReadWrite;
        public ProjectHierarchy Hierarchy { get; } = new ProjectHierarchy();
        public Dictionary<string, ProjectEntry> Entries { get; } = new Dictionary<string, ProjectEntry>();
        public Dictionary<string, Dictionary<string, object>> DetailedInfo { get; } = new Dictionary<string, Dictionary<string, object>>();

        private ProjFile(string path)
        {
            Path = path;
        }

        public static ProjFile Create(string path, Type xType)
        {
            File.WriteAllBytes(path, new byte[0]);
            return new ProjFile(path) { XType = xType };
        }

        public void Add(ProjectEntry entry) => Entries.Add(entry.Name, entry);

        public void AddPointStreamIfNotExists(string name, Type valueType, double step = 0)
        {
            if (Entries.ContainsKey(name)) return;
            Add(step > 0
                ? ProjectEntry.CreatePointCollection(Hierarchy.Root, name, step, valueType)
                : (ProjectEntry) Activator.CreateInstance(typeof(PointCollection<>).MakeGenericType(valueType), Hierarchy.Root, name));
        }

        public void Delete()
        {
            File.Delete(Path);
        }

        public void Close()
        {
            if (Mode == OpenMode.Read) return;
            using (var writer = new BinaryWriter(File.Create(Path), Encoding.UTF8))
            {
                writer.Write(Signature);
                writer.Write(XType.AssemblyQualifiedName);
                writer.Write(DetailedInfo.Count);
                foreach (var group in DetailedInfo)
                {
                    writer.Write(group.Key);
                    writer.Write(group.Value.Count);
                    foreach (var item in group.Value)
                    {
                        writer.Write(item.Key);
                        writer.Write(Convert.ToString(item.Value, System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                writer.Write(Entries.Count);
                foreach (var entry in Entries.Values)
                {
                    writer.Write(entry.Name);
                    writer.Write(entry.ValueType.AssemblyQualifiedName);
                    writer.Write(entry is IRegularPointStream ? (double) entry.GetType().GetProperty("Step").GetValue(entry) : 0);
                    writer.Write(entry.Points.Count);
                    foreach (var point in entry.Points)
                    {
                        writer.Write(point.X);
                        writer.Write(!point.IsEmpty);
                        if (!point.IsEmpty) Serializer.Write(writer, point.Y, entry.ValueType, Serializer.Whole);
                    }
                }
            }
        }

        public static ProjFile Open(string path, OpenMode mode)
        {
            var bytes = File.ReadAllBytes(path);
            using (var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8))
            {
                if (reader.ReadString() != Signature) throw new InvalidDataException("Не файл проекта: " + path);
                var proj = new ProjFile(path) { XType = Type.GetType(reader.ReadString()), Mode = mode };
                for (var groups = reader.ReadInt32(); groups > 0; groups--)
                {
                    var group = proj.DetailedInfo[reader.ReadString()] = new Dictionary<string, object>();
                    for (var items = reader.ReadInt32(); items > 0; items--)
                        group[reader.ReadString()] = reader.ReadString();
                }
                for (var entries = reader.ReadInt32(); entries > 0; entries--)
                {
                    var name = reader.ReadString();
                    var valueType = Type.GetType(reader.ReadString(), true);
                    proj.AddPointStreamIfNotExists(name, valueType, reader.ReadDouble());
                    var entry = proj.Entries[name];
                    for (var points = reader.ReadInt32(); points > 0; points--)
                    {
                        var x = reader.ReadDecimal();
                        object y = null;
                        if (reader.ReadBoolean())
                        {
                            var position = (int) reader.BaseStream.Position;
                            y = Serializer.Read(bytes, ref position, bytes.Length, valueType, Serializer.Whole);
                            reader.BaseStream.Position = position;
                        }
                        entry.Points.Add(new Point<decimal, object>(x, y));
                    }
                }
                return proj;
            }
        }
    }
}
