using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SOLVEREN
{
    /// <summary>
    /// Attribute packet exchanged with the engine. Wire form: the attributes back to back, each a
    /// uint32 code, a uint32 byte count and the value. The code's type byte (SBCode.GetCodeType)
    /// tells how the value is stored: DWORD 4 and LONGLONG 8 bytes little-endian, strings UTF-16LE
    /// with a terminating NUL, anything else as it is.
    /// </summary>
    internal class RawPacket
    {
        /// <summary>
        /// Kept in the order added; adding a code that is already present replaces its value.
        /// </summary>
        private readonly List<KeyValuePair<uint, byte[]>> attributes = new List<KeyValuePair<uint, byte[]>>();

        public RawPacket()
        {
        }

        public RawPacket(byte[] buffer, int offset, int length)
        {
            ParseBuffer(buffer, offset, length);
        }

        // Replaces what the packet held with the attributes in buffer[offset, offset + length)
        public void ParseBuffer(byte[] buffer, int offset, int length)
        {
            attributes.Clear();
            int end = offset + length;
            while (offset + 8 <= end)
            {
                uint code = BitConverter.ToUInt32(buffer, offset);
                int size = (int)BitConverter.ToUInt32(buffer, offset + 4);
                offset += 8;
                if (size < 0 || size > end - offset)
                {
                    throw new InvalidDataException("Attribute size exceeds the packet.");
                }
                byte[] value = new byte[size];
                Buffer.BlockCopy(buffer, offset, value, 0, size);
                SetAttribute(code, value);
                offset += size;
            }
        }

        public byte[] Serialize()
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                BinaryWriter bw = new BinaryWriter(memStream);
                foreach (var attr in attributes)
                {
                    bw.Write(attr.Key);
                    bw.Write((uint)attr.Value.Length);
                    bw.Write(attr.Value);
                }
                return memStream.ToArray();
            }
        }

        public void AddAttributeDword(uint attrId, uint attrValue)
        {
            SetAttribute(attrId, BitConverter.GetBytes(attrValue));
        }

        public void AddAttributeQword(uint attrId, ulong attrValue)
        {
            SetAttribute(attrId, BitConverter.GetBytes(attrValue));
        }

        public void AddAttributeWideString(uint attrId, string attrValue)
        {
            SetAttribute(attrId, Encoding.Unicode.GetBytes(attrValue + "\0"));
        }

        public void AddAttributeBinary(uint attrId, byte[] attrValue)
        {
            SetAttribute(attrId, (byte[])attrValue.Clone());
        }

        public void AddAllAttributesFrom(RawPacket other)
        {
            foreach (var attr in other.attributes)
            {
                SetAttribute(attr.Key, attr.Value);
            }
        }

        public void RemoveAttribute(uint attrId)
        {
            attributes.RemoveAll(attr => attr.Key == attrId);
        }

        /// <summary>
        /// Null when absent; a DWORD comes back as a boxed UInt32, a LONGLONG as UInt64, a string
        /// as string and any other type as byte[].
        /// </summary>
        public object GetAttribute(uint attrId)
        {
            byte[] value = FindValue(attrId);
            if (value == null)
            {
                return null;
            }
            switch (SBCode.GetCodeType(attrId))
            {
                case SBT.DWORD:
                    return BitConverter.ToUInt32(value, 0);
                case SBT.LONGLONG:
                    return BitConverter.ToUInt64(value, 0);
                case SBT.STRING:
                case SBT.WIDESTRING:
                    return Encoding.Unicode.GetString(value).TrimEnd('\0');
                default:
                    return value;
            }
        }

        public uint GetAttributeDword(uint attrId)
        {
            object value = GetAttribute(attrId);
            return value == null ? 0 : (uint)value;
        }

        public string GetAttributeWideString(uint attrId)
        {
            return GetAttribute(attrId) as string;
        }

        public byte[] GetAttributeBinary(uint attrId)
        {
            return FindValue(attrId);
        }

        private byte[] FindValue(uint code)
        {
            foreach (var attr in attributes)
            {
                if (attr.Key == code)
                {
                    return attr.Value;
                }
            }
            return null;
        }

        private void SetAttribute(uint code, byte[] value)
        {
            int index = attributes.FindIndex(attr => attr.Key == code);
            if (index < 0)
            {
                attributes.Add(new KeyValuePair<uint, byte[]>(code, value));
            }
            else
            {
                attributes[index] = new KeyValuePair<uint, byte[]>(code, value);
            }
        }
    }
}
