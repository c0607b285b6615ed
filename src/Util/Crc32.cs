/*
 * Computes a table-driven CRC-32 over a byte range: the static constructor fills a 256-entry table
 * once, and each overload funnels into the three-argument form, which folds every byte into a
 * running register and inverts it at the end.
 */
#pragma warning disable 1591
namespace RallaRia.Core.Util
{
    public static class Crc32
    {
        private static readonly uint[] LookupTable;

        static Crc32()
        {
            LookupTable = new uint[0x100];
            for (var i = 0; i < LookupTable.Length; i++)
            {
                var value = (uint) i;
                // Eight right shifts consume each bit of the index, XOR-ing in the polynomial
                // whenever a 1 bit drops out.
                for (var j = 8; j > 0; j--)
                {
                    if ((value & 1) == 1)
                        value = ((value >> 1) ^ 0xEDB88320);
                    else
                        value >>= 1;
                }
                LookupTable[i] = value;
            }
        }

        [System.CLSCompliant(false)]
        public static uint ComputeChecksum(byte[] bytes)
        {
            return ComputeChecksum(bytes, 0, bytes.Length);
        }

        [System.CLSCompliant(false)]
		public static uint ComputeChecksum(byte[] bytes, int index)
        {
            return ComputeChecksum(bytes, index, bytes.Length - index);
        }

        [System.CLSCompliant(false)]
		public static uint ComputeChecksum(byte[] bytes, int index, int length)
        {
            uint crc = uint.MaxValue; // preset to -1
            // An empty range skips the loop, so the all-ones preset inverts to 0.
            for (var i = index; i < length + index; i++)
            {
                Compute(bytes[i], ref crc);
            }
            crc = ~crc; // Negate
            return crc;
        }

        private static void Compute(byte b, ref uint crc)
        {
            // Because & binds tighter than ^, the low byte of crc is XOR-ed with b to select the
            // table entry.
            crc = (crc >> 8) ^ LookupTable[b ^ crc & 0xff];
        }

    }
}
