// Stand-in for Gemstone.IO.Checksums.Crc32 (the Gemstone library is not served here): hands on to
// System.IO.Hashing's standard CRC-32.
namespace Gemstone.IO.Checksums
{
    public class Crc32
    {
        private readonly System.IO.Hashing.Crc32 m_crc = new System.IO.Hashing.Crc32();

        public void Update(byte[] buffer) => m_crc.Append(buffer);

        public uint Value => m_crc.GetCurrentHashAsUInt32();
    }
}
