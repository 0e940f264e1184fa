/*
 * Tests for DiscoveryUART.Search and SearchBinary, run over a PtyPair, whose Port is handed to the
 * search and whose DeviceEnd a test can drive by hand. In most tests PtyPair plays the device,
 * built from a mode, a type number, a serial and a version, and the test checks the descriptor
 * that comes back. Some tests instead let SearchWithDevice answer on DeviceEnd with chosen bytes,
 * to see how bad CRCs, short binary frames and echoed text lines are handled. Every search must
 * give null when nothing usable answers.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using ZennoRix.Tools;

namespace ZennoRix.Devices.Tests
{
    public class DiscoveryUARTTests
    {
        [Fact]
        public void SearchFindsDeviceInBootloader()
        {
            // The type number chooses the expected DevTypes: 12 gives PLC001 here, 23 gives PLC002
            // and 24 gives UnsupportedDevice in the tests below.
            using (PtyPair pair = new PtyPair("bootloader", 12, 0x0C345678, "1.2.3.4"))
            {
                UARTDevDescr dev = DiscoveryUART.Search(DevFamily.PLC001, pair.Port);

                Assert.Equal(DevTypes.PLC001, dev.Type);
                Assert.Equal(0x0C345678u, dev.Serial);
                Assert.Equal("1.2.3.4", dev.Version.ToString());
                Assert.True(dev.Bootloader);
                Assert.False(dev.Binary);
                Assert.Equal(pair.Port, dev.PortName);
            }
        }

        [Fact]
        public void SearchFindsDeviceWithTextFirmware()
        {
            using (PtyPair pair = new PtyPair("text", 23, 0x170000A5, "2.10.0.7"))
            {
                // The search asks for family PLC001, yet a type 23 device is still taken, and Type
                // comes back as PLC002.
                UARTDevDescr dev = DiscoveryUART.Search(DevFamily.PLC001, pair.Port);

                Assert.Equal(DevTypes.PLC002, dev.Type);
                Assert.Equal(0x170000A5u, dev.Serial);
                Assert.Equal("2.10.0.7", dev.Version.ToString());
                Assert.False(dev.Bootloader);
                Assert.False(dev.Binary);
            }
        }

        [Fact]
        public void SearchBinaryFindsDevice()
        {
            using (PtyPair pair = new PtyPair("binary", 12, 0x0C00BEEF, "3.1.4.1"))
            {
                UARTDevDescr dev = DiscoveryUART.SearchBinary(DevFamily.PLC001, pair.Port);

                Assert.Equal(DevTypes.PLC001, dev.Type);
                Assert.Equal(0x0C00BEEFu, dev.Serial);
                Assert.Equal("3.1.4.1", dev.Version.ToString());
                Assert.True(dev.Binary);
                Assert.False(dev.Bootloader);
            }
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(true, true)]
        [InlineData(false, false)]
        [InlineData(false, true)]
        public void NothingAnsweringOrNoPortGivesNull(bool portExists, bool binary)
        {
            using (PtyPair pair = new PtyPair())
            {
                // Adding a suffix names a port that does not exist, so the search must return null
                // rather than throw.
                string port = portExists ? pair.Port : pair.Port + "-missing";
                // PtyPair() is built with no device arguments, so nothing answers on the real port
                // either.
                UARTDevDescr dev = binary ? DiscoveryUART.SearchBinary(DevFamily.Unknown, port)
                                          : DiscoveryUART.Search(DevFamily.Unknown, port);

                Assert.Null(dev);
            }
        }

        [Theory]
        [InlineData("bootloader")]
        [InlineData("binary")]
        public void UnsupportedDeviceIsReturnedWhateverFamily(string mode)
        {
            using (PtyPair pair = new PtyPair(mode, 24, 0x18000001, "1.0.0.0"))
            {
                UARTDevDescr dev = mode == "binary" ? DiscoveryUART.SearchBinary(DevFamily.PLC001, pair.Port)
                                                    : DiscoveryUART.Search(DevFamily.PLC001, pair.Port);

                // The device is returned even though its type lies outside the requested family,
                // with Type marking it as unsupported.
                Assert.Equal(DevTypes.UnsupportedDevice, dev.Type);
                Assert.Equal(0x18000001u, dev.Serial);
            }
        }

        [Fact]
        public void FamilyUnknownFindsAnyDevice()
        {
            using (PtyPair pair = new PtyPair("bootloader", 23, 0x17123456, "1.0.0.2"))
            {
                UARTDevDescr dev = DiscoveryUART.Search(DevFamily.Unknown, pair.Port);

                Assert.Equal(DevTypes.PLC002, dev.Type);
                Assert.Equal(0x17123456u, dev.Serial);
            }
        }

        [Fact]
        public void ReplyWhoseCrcDoesNotCheckIsNotTaken()
        {
            // Every request gets a serial reply that would be taken if its CRC were right.
            byte[] reply = new byte[] { 0x8e, 0xf1, 0xa5, 0xb3, 8, 0x0f, 0x0C, 0x34, 0x56, 0x78, 0, 0 };
            // XOR with 1 flips only the lowest bit, so the CRC is off by one bit while the length,
            // the marker and the serial bytes stay as in a good reply.
            ushort wrong = (ushort)(Crc(reply, 4, 6) ^ 1);
            // The CRC covers the six bytes from offset 4, the length byte through the last serial
            // byte, and is stored high byte first in the last two bytes.
            reply[10] = (byte)(wrong >> 8);
            reply[11] = (byte)wrong;

            Assert.Null(SearchWithDevice(true, request => reply));
        }

        [Theory]
        [InlineData(8)]
        [InlineData(4)]
        public void TruncatedBinaryReplyFindsNothing(byte length)
        {
            // Eight bytes whose length byte goes past them, or a whole frame too short for a value.
            byte[] reply = new byte[] { 0x8e, 0xf1, 0xa5, 0xb3, length, 0x0f, 0, 0 };
            // Here the CRC covers only the length byte and 0x0f, so the frame checks yet carries
            // no value bytes.
            ushort crc = Crc(reply, 4, 2);
            reply[6] = (byte)(crc >> 8);
            reply[7] = (byte)crc;

            Assert.Null(SearchWithDevice(true, request => reply));
        }

        [Fact]
        public void TextVersionAfterAnEchoedLineIsRead()
        {
            // Each reply first echoes the command line, so the search has to skip that line and
            // read the value on the next one, and the version text has a "version: v" prefix that
            // must not reach the parsed Version.
            UARTDevDescr dev = SearchWithDevice(false, request =>
                request.Contains("serial") ? Encoding.ASCII.GetBytes("serial\r\n0x17000042\r\n")
                : request.Contains("ver") ? Encoding.ASCII.GetBytes("ver\r\nversion: v4.3.2.1\r\n") : null);

            Assert.Equal(0x17000042u, dev.Serial);
            Assert.Equal("4.3.2.1", dev.Version.ToString());
        }

        private static ushort Crc(byte[] data, int offset, int len)
        {
            // The same CRC the tests write into frames: CRCTool set up for CRC_16, then CalcCRCITT
            // over len bytes from offset.
            CRCTool crc = new CRCTool();
            crc.Init(CRCTool.CRCCode.CRC_16);
            return crc.CalcCRCITT(data, offset, len);
        }

        /// <summary>
        /// Runs Search or SearchBinary while the device end answers each request it reads with what
        /// answer gives for it, and with nothing for null.
        /// </summary>
        private static UARTDevDescr SearchWithDevice(bool binary, Func<string, byte[]> answer)
        {
            using (PtyPair pair = new PtyPair())
            using (SerialPort device = new SerialPort(pair.DeviceEnd))
            {
                device.Open();
                // Without this timeout Read would block for good, and the loop could never see
                // done once the search is over.
                device.ReadTimeout = 100;
                bool done = false;
                Task answering = Task.Run(() =>
                {
                    byte[] request = new byte[64];
                    while (!done)
                    {
                        try
                        {
                            // Only the bytes Read returned are decoded, so a request that arrives
                            // in pieces is answered once for each piece.
                            byte[] reply = answer(Encoding.ASCII.GetString(request, 0, device.Read(request, 0, request.Length)));
                            if (reply != null)
                            {
                                device.Write(reply, 0, reply.Length);
                            }
                        }
                        catch (TimeoutException)
                        {
                        }
                    }
                });

                try
                {
                    return binary ? DiscoveryUART.SearchBinary(DevFamily.Unknown, pair.Port)
                                  : DiscoveryUART.Search(DevFamily.Unknown, pair.Port);
                }
                finally
                {
                    // finally runs after the search result is worked out, and waiting for the task
                    // stops it from touching the device port after the using block has disposed
                    // it.
                    done = true;
                    answering.Wait();
                }
            }
        }
    }
}
