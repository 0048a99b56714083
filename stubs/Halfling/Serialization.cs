/*
 * Stand-in for the Halfling engine library's serialization: the attributes that mark a class and
 * its fields, and a binary serializer for what the server sends and reads. An enum is written as
 * its underlying value, a string as a presence flag and then its length-prefixed UTF-8 text, a
 * MachineID as its 16 GUID bytes, and a class marked [ReflectiveSerialization] as its [Serialize]
 * fields in declaration order. Reading short data throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Halfling.Platforms;

namespace Halfling.Serialization
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class ReflectiveSerializationAttribute : Attribute
    {
        /// <summary>
        /// When true, only fields marked [Serialize] are written; this stand-in supports only that.
        /// </summary>
        public bool Explicit { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeAttribute : Attribute
    {
    }
}

namespace Halfling.Serialization.Binary
{
    public class BinarySerializer
    {
        /// <summary>
        /// The flag is accepted for the callers, which pass true; this stand-in has one format.
        /// </summary>
        public BinarySerializer(bool option)
        {
        }

        public void Write(BinaryWriter writer, object value)
        {
            Write(writer, value.GetType(), value);
        }

        public T Read<T>(BinaryReader reader)
        {
            return (T)Read(reader, typeof(T));
        }

        static FieldInfo[] GetFields(Type type)
        {
            if (type.GetCustomAttribute<ReflectiveSerializationAttribute>() == null)
                throw new NotSupportedException($"Can't serialize type '{type}'.");
            return type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                       .Where(f => f.IsDefined(typeof(SerializeAttribute)))
                       .OrderBy(f => f.MetadataToken)
                       .ToArray();
        }

        void Write(BinaryWriter writer, Type type, object value)
        {
            if (type.IsEnum)
            {
                Write(writer, Enum.GetUnderlyingType(type), Convert.ChangeType(value, Enum.GetUnderlyingType(type)));
            }
            else if (type == typeof(int))
            {
                writer.Write((int)value);
            }
            else if (type == typeof(string))
            {
                writer.Write(value != null);
                if (value != null)
                    writer.Write((string)value);
            }
            else if (type == typeof(MachineID))
            {
                writer.Write(((MachineID)value).Guid.ToByteArray());
            }
            else
            {
                foreach (var field in GetFields(type))
                    Write(writer, field.FieldType, field.GetValue(value));
            }
        }

        object Read(BinaryReader reader, Type type)
        {
            if (type.IsEnum)
                return Enum.ToObject(type, Read(reader, Enum.GetUnderlyingType(type)));
            if (type == typeof(int))
                return reader.ReadInt32();
            if (type == typeof(string))
                return reader.ReadBoolean() ? reader.ReadString() : null;
            if (type == typeof(MachineID))
            {
                var bytes = reader.ReadBytes(16);
                if (bytes.Length != 16)
                    throw new EndOfStreamException();
                return new MachineID(new Guid(bytes));
            }

            // The object is made without running a constructor, as its fields are all read here.
            var fields = GetFields(type);
            var obj = RuntimeHelpers.GetUninitializedObject(type);
            foreach (var field in fields)
                field.SetValue(obj, Read(reader, field.FieldType));
            return obj;
        }
    }
}
