/*
 * Reads little-endian values of four types from a byte array at an offset through
 * BinaryPrimitives: ushort, int, ulong and float. An offset past the end, or too few bytes after
 * it, throws ArgumentOutOfRangeException.
 */
using System.Buffers.Binary;

namespace CloudClient.LorriRa
{
    /// <summary>
    /// Reads little-endian values out of a received frame at a byte offset.
    /// </summary>
    public static class LorriRaUtility
    {
        /// <summary>
        /// For example, bytes 0x34 0x12 at the offset give 0x1234, which is 4660.
        /// </summary>
        public static ushort raw_byte_to_short(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset));
        }

        public static int raw_byte_to_int(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
        }

        public static ulong raw_byte_to_long(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset));
        }

        public static float raw_byte_to_float(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(offset));
        }
    }
}
