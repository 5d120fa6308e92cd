/*
 * Computes a 32-bit hash of a whole byte array in one pass: four bytes at a time, then the one to
 * three leftover bytes, then a final scramble.
 */
namespace MediaMonkey_Remote_Library.Tools
{
    /// <summary>
    /// The 32-bit MurmurHash2 of a byte array, with a fixed seed.
    /// </summary>
    public class MurmurHash2
    {
        private const uint Seed = 0xc58f1a7b;
        private const uint M = 0x5bd1e995;
        private const int R = 24;

        public uint Hash(byte[] data)
        {
            var length = data.Length;
            uint h = Seed ^ (uint)length;
            var i = 0;
            for (; length - i >= 4; i += 4)
            {
                // Little-endian read: the bytes 01 02 03 04 give 0x04030201.
                uint k = (uint)(data[i] | data[i + 1] << 8 | data[i + 2] << 16 | data[i + 3] << 24);
                k *= M;
                k ^= k >> R;
                k *= M;
                h *= M;
                h ^= k;
            }
            // An empty array skips the loop and this switch, so its hash comes from Seed alone
            // through the final mix below.
            switch (length - i)
            {
                case 3:
                    h ^= (uint)(data[i] | data[i + 1] << 8 | data[i + 2] << 16);
                    h *= M;
                    break;
                case 2:
                    h ^= (uint)(data[i] | data[i + 1] << 8);
                    h *= M;
                    break;
                case 1:
                    h ^= data[i];
                    h *= M;
                    break;
            }
            h ^= h >> 13;
            h *= M;
            h ^= h >> 15;
            return h;
        }
    }
}
