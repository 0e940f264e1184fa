namespace ZennoRix.Tools
{
    /// <summary>
    /// CRC-16 with polynomial 0x1021, start value 0xFFFF, most significant bit first, no
    /// reflection and no final XOR. A frame followed by its CRC, high byte first, checks to 0.
    /// </summary>
    public class CRCTool
    {
        public enum CRCCode
        {
            CRC_16
        }

        private const ushort polynomial = 0x1021;
        private const ushort initialValue = 0xFFFF;
        private readonly ushort[] table = new ushort[256];

        public void Init(CRCCode code)
        {
            for (int i = 0; i < table.Length; ++i)
            {
                table[i] = CalcCRCITT(new byte[] { (byte)i }, 0, 1, 0);
            }
        }

        /// <summary>
        /// Table-driven form; Init must have run.
        /// </summary>
        public ushort crctablefast(byte[] data, int offset, int len)
        {
            ushort crc = initialValue;
            for (int i = offset; i < offset + len; ++i)
            {
                crc = (ushort)((crc << 8) ^ table[(crc >> 8) ^ data[i]]);
            }
            return crc;
        }

        /// <summary>
        /// Bit-by-bit form of the same CRC.
        /// </summary>
        public ushort CalcCRCITT(byte[] data, int offset, int len)
        {
            return CalcCRCITT(data, offset, len, initialValue);
        }

        private static ushort CalcCRCITT(byte[] data, int offset, int len, ushort crc)
        {
            for (int i = offset; i < offset + len; ++i)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; ++bit)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ polynomial) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
