using System;

namespace ZennoRix.Devices
{
    /// <summary>
    /// Firmware version: four parts, one byte each, the first in the most significant byte.
    /// 0 means no version.
    /// </summary>
    public class FlashVer
    {
        private readonly uint value;

        public FlashVer(uint value)
        {
            this.value = value;
        }

        /// <summary>
        /// Reads a dotted version such as "1.2.3"; missing parts are 0.
        /// </summary>
        public FlashVer(string text)
        {
            string[] parts = text.Trim().Split('.');
            for (int i = 0; i < 4; ++i)
            {
                byte part = 0;
                if (i < parts.Length)
                {
                    byte.TryParse(parts[i], out part);
                }
                value = (value << 8) | part;
            }
        }

        public override string ToString()
        {
            return String.Format("{0}.{1}.{2}.{3}", value >> 24, (value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
        }
    }
}
