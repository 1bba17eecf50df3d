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

        // Codes are taken as long, so that callers may pass SBC codes as they are or cast to int.
        public void AddAttributeDword(long attrId, uint attrValue)
        {
            SetAttribute((uint)attrId, BitConverter.GetBytes(attrValue));
        }

        public void AddAttributeQword(long attrId, ulong attrValue)
        {
            SetAttribute((uint)attrId, BitConverter.GetBytes(attrValue));
        }

        public void AddAttributeWideString(long attrId, string attrValue)
        {
            SetAttribute((uint)attrId, Encoding.Unicode.GetBytes(attrValue + "\0"));
        }

        public void AddAttributeBinary(long attrId, byte[] attrValue)
        {
            SetAttribute((uint)attrId, (byte[])attrValue.Clone());
        }

        public void AddAllAttributesFrom(RawPacket other)
        {
            foreach (var attr in other.attributes)
            {
                SetAttribute(attr.Key, attr.Value);
            }
        }

        public void RemoveAttribute(long attrId)
        {
            attributes.RemoveAll(attr => attr.Key == (uint)attrId);
        }

        /// <summary>
        /// Null when absent; a DWORD comes back as a boxed UInt32, a LONGLONG as UInt64, a string
        /// as string and any other type as byte[].
        /// </summary>
        public object GetAttribute(long attrId)
        {
            byte[] value = FindValue((uint)attrId);
            if (value == null)
            {
                return null;
            }
            switch (SBCode.GetCodeType((uint)attrId))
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

        public uint GetAttributeDword(long attrId)
        {
            object value = GetAttribute(attrId);
            return value == null ? 0 : (uint)value;
        }

        public string GetAttributeWideString(long attrId)
        {
            return GetAttribute(attrId) as string;
        }

        public byte[] GetAttributeBinary(long attrId)
        {
            return FindValue((uint)attrId);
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
