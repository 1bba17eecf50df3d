using System;
using Xunit;

namespace SOLVEREN.Tests
{
    /// <summary>
    /// The packet form that every request to the engine rests on.
    /// </summary>
    public class RawPacketTests
    {
        [Fact]
        public void AttributesComeBackByTheTypeOfTheirCode()
        {
            RawPacket packet = new RawPacket();
            packet.AddAttributeDword(SBC.RESULT_ACTION, 8);
            packet.AddAttributeQword(SBC.FILE_SIZE, 1UL << 40);
            packet.AddAttributeWideString(attrId: SBC.FILE_NAME_ONLY, attrValue: "ä.txt");
            packet.AddAttributeBinary(SBC.RULES_STATE, new byte[] { 1, 2, 3 });
            packet.AddAttributeDword(SBC.RESULT_ACTION, 1);
            packet.RemoveAttribute(SBC.RULES_STATE);

            byte[] wire = packet.Serialize();
            // code, byte count, value: the DWORD, the QWORD, then the string with its NUL.
            Assert.Equal(12 + 16 + 8 + 12, wire.Length);
            Assert.Equal(SBC.RESULT_ACTION, BitConverter.ToUInt32(wire, 0));
            Assert.Equal(4u, BitConverter.ToUInt32(wire, 4));

            RawPacket parsed = new RawPacket(wire, 0, wire.Length);
            Assert.Equal(1u, parsed.GetAttribute(SBC.RESULT_ACTION));
            Assert.Equal(1UL << 40, parsed.GetAttribute(SBC.FILE_SIZE));
            Assert.Equal("ä.txt", parsed.GetAttributeWideString(SBC.FILE_NAME_ONLY));
            Assert.Null(parsed.GetAttribute(SBC.RULES_STATE));
            Assert.Null(parsed.GetAttributeBinary(SBC.RULES_STATE));
            Assert.Equal(0u, parsed.GetAttributeDword(SBC.ONDEMAND_COMMAND));

            parsed.ParseBuffer(wire, 12, wire.Length - 12);
            Assert.Null(parsed.GetAttribute(SBC.RESULT_ACTION));
            Assert.Throws<System.IO.InvalidDataException>(() => new RawPacket(wire, 0, wire.Length - 1));
        }
    }
}
