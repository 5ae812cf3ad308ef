using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MediaCore
{
    /// <summary>
    /// Base for packets built from public fields: GetBinaryData writes every field marked with
    /// <see cref="FieldOrderAttribute"/>, sorted by group and then by order. A byte array is written
    /// as it is (null writes nothing), a byte as one byte and a UInt32 big-endian (network order).
    /// </summary>
    public abstract class BinarySerializable
    {
        [AttributeUsage(AttributeTargets.Field)]
        public class FieldOrderAttribute : Attribute
        {
            public FieldOrderAttribute(int group, int order)
            {
                Group = group;
                Order = order;
            }

            public int Group { get; private set; }
            public int Order { get; private set; }
        }

        public byte[] GetBinaryData()
        {
            var fields = new List<KeyValuePair<FieldOrderAttribute, FieldInfo>>();
            foreach (FieldInfo field in GetType().GetFields())
                foreach (FieldOrderAttribute order in field.GetCustomAttributes(typeof(FieldOrderAttribute), true))
                    fields.Add(new KeyValuePair<FieldOrderAttribute, FieldInfo>(order, field));
            fields.Sort((a, b) => a.Key.Group != b.Key.Group ? a.Key.Group.CompareTo(b.Key.Group) : a.Key.Order.CompareTo(b.Key.Order));

            using (var stream = new MemoryStream())
            {
                foreach (var field in fields)
                {
                    object value = field.Value.GetValue(this);
                    if (value is byte[])
                        stream.Write((byte[])value, 0, ((byte[])value).Length);
                    else if (value is byte)
                        stream.WriteByte((byte)value);
                    else if (value is uint)
                    {
                        uint u = (uint)value;
                        stream.Write(new byte[] { (byte)(u >> 24), (byte)(u >> 16), (byte)(u >> 8), (byte)u }, 0, 4);
                    }
                    else if (value != null)
                        throw new NotSupportedException("BinarySerializable: " + field.Value.Name + " is a " + value.GetType().Name);
                }
                return stream.ToArray();
            }
        }
    }
}
