// A stand-in for the real PLC device, for the tests and the example; it is no device firmware.
// On one end of a socat pty pair it answers the requests of ZennoRix.Devices.DiscoveryUART in the
// one mode chosen at start (bootloader, text or binary), with the type, serial and version it was
// started with. The serial's top byte must be the type, as on the device.
// Usage: PlcDevice <pty path> <bootloader|text|binary> <type> <serial hex> <version a.b.c.d>
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace PlcDevice
{
    public static class Program
    {
        private const byte CMD_SET_VAR_INT = 0x02;
        private const byte CMD_GET_VERSION = 0x0e;
        private const byte CMD_GET_SERIAL = 0x0f;
        private static readonly byte[] sync = new byte[] { 0x8e, 0xf1, 0xa5, 0xb3 };

        private static string mode;
        private static byte type;
        private static uint serial;
        private static uint version;
        private static string versionText;
        private static SerialPort port;

        public static int Main(string[] args)
        {
            string error = ReadArguments(args);
            if (error != null)
            {
                Console.Error.WriteLine(error);
                Console.Error.WriteLine("usage: PlcDevice <pty path> <bootloader|text|binary> <type> <serial hex> <version a.b.c.d>");
                return 2;
            }

            port = new SerialPort(args[0], 57600, Parity.None, 8, StopBits.One);
            port.Open();
            Console.WriteLine("PLC device stand-in on {0}: {1} mode, type {2}, serial {3:X8}, version {4}",
                              args[0], mode, type, serial, versionText);

            List<byte> input = new List<byte>();
            byte[] buffer = new byte[1024];
            while (true)
            {
                int n = port.Read(buffer, 0, buffer.Length);
                for (int i = 0; i < n; ++i)
                {
                    input.Add(buffer[i]);
                }

                if (mode == "bootloader")
                {
                    AnswerBootloader(input);
                }
                else if (mode == "text")
                {
                    AnswerText(input);
                }
                else
                {
                    AnswerBinary(input);
                }
            }
        }

        private static string ReadArguments(string[] args)
        {
            if (args.Length != 5)
            {
                return "five arguments expected";
            }
            mode = args[1];
            if (mode != "bootloader" && mode != "text" && mode != "binary")
            {
                return "unknown mode " + mode;
            }
            if (!byte.TryParse(args[2], out type) || type == 0)
            {
                return "the type is a number from 1 to 255, e.g. 12";
            }
            if (!uint.TryParse(args[3], System.Globalization.NumberStyles.HexNumber, null, out serial) || serial >> 24 != type)
            {
                return String.Format("the serial is eight hex digits whose first two are the type ({0:X2}), e.g. {0:X2}345678", type);
            }
            string[] parts = args[4].Split('.');
            byte part = 0;
            for (int i = 0; i < parts.Length; ++i)
            {
                if (parts.Length != 4 || !byte.TryParse(parts[i], out part))
                {
                    return "the version is four numbers from 0 to 255, e.g. 1.2.3.4";
                }
                version = (version << 8) | part;
            }
            versionText = args[4];
            return null;
        }

        /// <summary>
        /// Query frames are {1, 0, 0, type, 8, 0, 0, 0}; only the frame with its own type gets the
        /// 12-byte reply: serial little-endian (byte 3 is the type), four zero bytes, version
        /// little-endian.
        /// </summary>
        private static void AnswerBootloader(List<byte> input)
        {
            while (input.Count >= 8)
            {
                if (input[0] != 1 || input[1] != 0 || input[2] != 0 || input[4] != 8
                    || input[5] != 0 || input[6] != 0 || input[7] != 0)
                {
                    input.RemoveAt(0);
                    continue;
                }
                if (input[3] == type)
                {
                    byte[] reply = new byte[12];
                    BitConverter.GetBytes(serial).CopyTo(reply, 0);
                    BitConverter.GetBytes(version).CopyTo(reply, 8);
                    port.Write(reply, 0, reply.Length);
                }
                input.RemoveRange(0, 8);
            }
        }

        /// <summary>
        /// Lines end with CR or LF; "serial" and "ver" are answered, any other line is not.
        /// </summary>
        private static void AnswerText(List<byte> input)
        {
            int end;
            while ((end = input.FindIndex(b => b == '\r' || b == '\n')) >= 0)
            {
                string line = Encoding.ASCII.GetString(input.GetRange(0, end).ToArray());
                input.RemoveRange(0, end + 1);
                if (line == "serial")
                {
                    port.Write(String.Format("0x{0:X8}\r\n", serial));
                }
                else if (line == "ver")
                {
                    port.Write("version: v" + versionText + "\r\n");
                }
            }
        }

        /// <summary>
        /// Frames: sync, length (bytes after the sync), command, optional index and value, CRC high
        /// byte first. The set command is echoed; serial and version are answered big-endian. A
        /// frame whose CRC does not check is skipped, and the search for sync goes on after its
        /// first byte.
        /// </summary>
        private static void AnswerBinary(List<byte> input)
        {
            while (input.Count > sync.Length)
            {
                if (input[0] != sync[0] || input[1] != sync[1] || input[2] != sync[2] || input[3] != sync[3])
                {
                    input.RemoveAt(0);
                    continue;
                }
                int length = input[sync.Length];
                if (input.Count < sync.Length + length)
                {
                    return;
                }
                byte[] frame = input.GetRange(0, sync.Length + length).ToArray();
                if (length < 4 || Crc(frame, sync.Length, length) != 0)
                {
                    input.RemoveAt(0);
                    continue;
                }
                input.RemoveRange(0, frame.Length);

                byte cmd = frame[sync.Length + 1];
                if (cmd == CMD_SET_VAR_INT)
                {
                    port.Write(frame, 0, frame.Length);
                }
                else if (cmd == CMD_GET_SERIAL || cmd == CMD_GET_VERSION)
                {
                    uint value = cmd == CMD_GET_SERIAL ? serial : version;
                    byte[] reply = new byte[] { sync[0], sync[1], sync[2], sync[3], 8, cmd,
                        (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value, 0, 0 };
                    ushort crc = Crc(reply, sync.Length, 6);
                    reply[10] = (byte)(crc >> 8);
                    reply[11] = (byte)crc;
                    port.Write(reply, 0, reply.Length);
                }
            }
        }

        /// <summary>
        /// CRC-16: polynomial 0x1021, start 0xFFFF, most significant bit first, no reflection, no
        /// final XOR. Data followed by its CRC, high byte first, gives 0.
        /// </summary>
        private static ushort Crc(byte[] data, int offset, int len)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + len; ++i)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; ++bit)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
