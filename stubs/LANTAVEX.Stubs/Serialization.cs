// Replacement of the outside LANTAVEX.Serialization namespace: a small reflection-based binary
// serializer with only the members that src/ calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using LANTAVEX.Extensions;
using LANTAVEX.Serialization.Exceptions;

namespace LANTAVEX
{
    public enum Encodings
    {
        ASCII,
    }
}

namespace LANTAVEX.Serialization.Exceptions
{
    public class InvalidLengthException : Exception
    {
        public InvalidLengthException(string message = "Недостаточно данных.") : base(message) { }
    }
}

namespace LANTAVEX.Serialization
{
    /// <summary>
    /// Marks a class whose [SerializableField] members are written field by field.
    /// </summary>
    public interface ISerializable { }

    /// <summary>
    /// A count above 0 fixes the element count of an array or string; with no count, or with
    /// dimensional false, the member takes the rest of the buffer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class SerializableFieldAttribute : Attribute
    {
        public int Index { get; }
        public int Count { get; }
        public bool Dimensional { get; }
        public Encodings Encoding { get; }
        public bool CanBeSkiped { get; set; } = true;

        public bool IsFixed => Count > 0 && Dimensional;

        public SerializableFieldAttribute(int index, int count = 0, bool dimensional = true)
        {
            Index = index;
            Count = count;
            Dimensional = dimensional;
        }

        public SerializableFieldAttribute(int index, Encodings encoding, int count = 0, bool dimensional = true)
            : this(index, count, dimensional)
        {
            Encoding = encoding;
        }
    }

    public class SerializableFieldInfo
    {
        public MemberInfo MemberInfo { get; internal set; }
        public SerializableFieldAttribute Attribute { get; internal set; }
        public Type Type { get; internal set; }
        /// <summary>Byte offset in the fixed part; -1 after a member of variable length.</summary>
        public int Offset { get; internal set; }

        internal object GetValue(object target) =>
            MemberInfo is PropertyInfo p ? p.GetValue(target) : ((FieldInfo) MemberInfo).GetValue(target);

        internal void SetValue(object target, object value)
        {
            if (MemberInfo is FieldInfo f) { f.SetValue(target, value); return; }
            var property = (PropertyInfo) MemberInfo;
            if (property.SetMethod != null) { property.SetValue(target, value); return; }
            // A get-only auto-property is set through its backing field.
            property.DeclaringType
                .GetField($"<{property.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(target, value);
        }
    }

    public class SerializableObjectInfo
    {
        public Type Type { get; internal set; }
        public List<SerializableFieldInfo> Fields { get; } = new List<SerializableFieldInfo>();
        /// <summary>Byte length of the fixed part; members that take the rest of the buffer add nothing.</summary>
        public int MinByteLength { get; internal set; }
    }

    public static class SerializationExtensions
    {
        public static byte[] ToByteArray(this uint value) => BitConverter.GetBytes(value);
    }

    public static class Serializer
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly ConcurrentDictionary<Type, SerializableObjectInfo> Infos = new ConcurrentDictionary<Type, SerializableObjectInfo>();
        /// <summary>The attribute of a member with no count: a value, or an array or string that takes the rest.</summary>
        internal static readonly SerializableFieldAttribute Whole = new SerializableFieldAttribute(0);

        public static SerializableObjectInfo GetInfo<T>() => GetInfo(typeof(T));

        /// <summary>
        /// Members of the base class come first, then those of each derived class; inside a class
        /// by index, ties in declaration order.
        /// </summary>
        public static SerializableObjectInfo GetInfo(Type type) => Infos.GetOrAdd(type, t =>
        {
            var info = new SerializableObjectInfo { Type = t };
            var chain = new List<Type>();
            for (var c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType)
                chain.Insert(0, c);
            var offset = 0;
            foreach (var c in chain)
            {
                var members = c.GetFields(Members).Cast<MemberInfo>().Concat(c.GetProperties(Members))
                    .Select(m => new { Member = m, Attribute = m.GetCustomAttribute<SerializableFieldAttribute>() })
                    .Where(m => m.Attribute != null)
                    .OrderBy(m => m.Attribute.Index)
                    .ThenBy(m => m.Member.MetadataToken);
                foreach (var m in members)
                {
                    var memberType = m.Member is PropertyInfo p ? p.PropertyType : ((FieldInfo) m.Member).FieldType;
                    info.Fields.Add(new SerializableFieldInfo { MemberInfo = m.Member, Attribute = m.Attribute, Type = memberType, Offset = offset });
                    var length = FixedLength(memberType, m.Attribute);
                    if (offset >= 0 && length >= 0) offset += length;
                    else offset = -1;
                    if (length > 0) info.MinByteLength += length;
                }
            }
            return info;
        });

        public static int GetTypeByteLength(Type type, int count = 0)
        {
            if (type.IsArray || type == typeof(string))
                return (type == typeof(string) ? 1 : GetTypeByteLength(type.GetElementType())) * count;
            return FixedLength(type, Whole);
        }

        /// <summary>Length of a member, or -1 when it takes the rest of the buffer.</summary>
        private static int FixedLength(Type type, SerializableFieldAttribute attribute)
        {
            if (type.IsEnum) type = Enum.GetUnderlyingType(type);
            if (type == typeof(bool)) return 1;
            if (type.IsPrimitive) return Marshal(type);
            if (type == typeof(string) || type.IsArray)
                return attribute.IsFixed ? GetTypeByteLength(type, attribute.Count) : -1;
            return GetInfo(type).MinByteLength;
        }

        private static int Marshal(Type type) => System.Runtime.InteropServices.Marshal.SizeOf(type);

        public static byte[] Serialize(object value)
        {
            using (var stream = new MemoryStream())
            {
                Serialize(value, stream);
                return stream.ToArray();
            }
        }

        public static void Serialize(object value, Stream stream)
        {
            using (var writer = new BinaryWriter(stream, Encoding.ASCII, true))
                WriteObject(writer, value, value.GetType());
        }

        internal static void Write(BinaryWriter writer, object value, Type type, SerializableFieldAttribute attribute)
        {
            if (value == null && type.IsValueType) value = Activator.CreateInstance(type);
            if (type.IsEnum)
            {
                type = Enum.GetUnderlyingType(type);
                value = Convert.ChangeType(value, type);
            }
            switch (value)
            {
                case bool v: writer.Write(v); return;
                case byte v: writer.Write(v); return;
                case sbyte v: writer.Write(v); return;
                case short v: writer.Write(v); return;
                case ushort v: writer.Write(v); return;
                case int v: writer.Write(v); return;
                case uint v: writer.Write(v); return;
                case long v: writer.Write(v); return;
                case ulong v: writer.Write(v); return;
                case float v: writer.Write(v); return;
                case double v: writer.Write(v); return;
            }
            if (type == typeof(string))
            {
                var bytes = Encoding.ASCII.GetBytes((string) value ?? string.Empty);
                if (attribute.IsFixed) Array.Resize(ref bytes, attribute.Count);
                writer.Write(bytes);
            }
            else if (type.IsArray)
            {
                var array = (Array) value ?? Array.CreateInstance(type.GetElementType(), 0);
                var count = attribute.IsFixed ? attribute.Count : array.Length;
                for (var i = 0; i < count; i++)
                    Write(writer, i < array.Length ? array.GetValue(i) : null, type.GetElementType(), Whole);
            }
            else
                WriteObject(writer, value ?? Create(type), type);
        }

        private static void WriteObject(BinaryWriter writer, object value, Type type)
        {
            foreach (var field in GetInfo(type).Fields)
                Write(writer, field.GetValue(value), field.Type, field.Attribute);
        }

        public static T Deserialize<T>(byte[] buffer, int offset, int length) => (T) Deserialize(buffer, offset, length, typeof(T));

        public static object Deserialize(byte[] buffer, int offset, int length, Type type)
        {
            var position = offset;
            return Read(buffer, ref position, offset + length, type, Whole);
        }

        /// <summary>Reads the fixed part of T from the stream.</summary>
        public static T Deserialize<T>(Stream stream)
        {
            var length = GetInfo<T>().MinByteLength;
            return Deserialize<T>(stream.ReadExact(length), 0, length);
        }

        internal static object Read(byte[] buffer, ref int position, int end, Type type, SerializableFieldAttribute attribute)
        {
            var valueType = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
            if (valueType.IsPrimitive)
            {
                var size = FixedLength(valueType, attribute);
                if (position + size > end) throw new InvalidLengthException();
                object value;
                if (valueType == typeof(bool)) value = buffer[position] != 0;
                else if (valueType == typeof(byte)) value = buffer[position];
                else if (valueType == typeof(sbyte)) value = (sbyte) buffer[position];
                else if (valueType == typeof(short)) value = BitConverter.ToInt16(buffer, position);
                else if (valueType == typeof(ushort)) value = BitConverter.ToUInt16(buffer, position);
                else if (valueType == typeof(int)) value = BitConverter.ToInt32(buffer, position);
                else if (valueType == typeof(uint)) value = BitConverter.ToUInt32(buffer, position);
                else if (valueType == typeof(long)) value = BitConverter.ToInt64(buffer, position);
                else if (valueType == typeof(ulong)) value = BitConverter.ToUInt64(buffer, position);
                else if (valueType == typeof(float)) value = BitConverter.ToSingle(buffer, position);
                else if (valueType == typeof(double)) value = BitConverter.ToDouble(buffer, position);
                else throw new NotSupportedException(type.ToString());
                position += size;
                return type.IsEnum ? Enum.ToObject(type, value) : value;
            }
            if (type == typeof(string) || type.IsArray)
            {
                var elementType = type == typeof(string) ? typeof(byte) : type.GetElementType();
                var elementSize = GetTypeByteLength(elementType);
                var count = attribute.IsFixed ? attribute.Count : (end - position) / Math.Max(1, elementSize);
                if (position + count * elementSize > end) throw new InvalidLengthException();
                if (type == typeof(string))
                {
                    position += count;
                    return Encoding.ASCII.GetString(buffer, position - count, count);
                }
                var array = Array.CreateInstance(elementType, count);
                for (var i = 0; i < count; i++)
                    array.SetValue(Read(buffer, ref position, end, elementType, Whole), i);
                return array;
            }
            var result = Create(type);
            foreach (var field in GetInfo(type).Fields)
            {
                // A string or array that takes the rest of the buffer reads as empty when no bytes are left.
                var takesRest = (field.Type == typeof(string) || field.Type.IsArray) && !field.Attribute.IsFixed;
                if (position >= end && !takesRest)
                {
                    if (field.Attribute.CanBeSkiped) continue;
                    throw new InvalidLengthException("Нет данных для поля " + field.MemberInfo.Name + ".");
                }
                field.SetValue(result, Read(buffer, ref position, end, field.Type, field.Attribute));
            }
            return result;
        }

        /// <summary>Made with the parameterless constructor, public or not, or uninitialised where there is none.</summary>
        private static object Create(Type type)
        {
            var constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return constructor != null ? constructor.Invoke(null) : type.IsValueType ? Activator.CreateInstance(type) : RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
