/*
 * Packs a type into the top 8 bits of a uint and an id into the low 24 bits, then reads the type
 * back out.
 */
namespace SOLVEREN
{
    internal class SBCode
    {
        public static uint MakeCode(SBT type, uint id)
        {
            return ((uint)type << 24) | (0x00FFFFFFu & id);
        }

        public static SBT GetCodeType(uint code)
        {
            return (SBT)((code & 0xFF000000u) >> 24);
        }
    }
}
