/*
 * Finds out which device sits on a serial port and builds a UARTDevDescr for it, using one of
 * three wire protocols. Search first sends bootloader query frames for every listed type code at
 * 57600 baud; if anything answers, it reads type, serial and version from the raw reply, and
 * otherwise it falls back to text commands at 19200 baud. SearchBinary instead sends CRC-framed
 * binary commands at 921600 baud: it first sets a stream variable to 0, then asks for serial and
 * version. Every request opens the port, writes, waits a fixed delay, reads and closes the port
 * again, so no port stays open between calls. Both searches filter the result by device family in
 * the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using ZennoRix.Tools;

namespace ZennoRix.Devices
{
    public class DiscoveryUART
    {
        private const int bootloaderBaudRate = 57600;
        private const int oldDeviceBaudRate = 19200;
        private const int newDeviceBaudRate = 921600;
        /// <summary>
        /// Milliseconds that ReadBytesFromPort and ReadCharsFromPort wait for the first reply byte;
        /// after it arrives, only 20 ms are allowed for the rest.
        /// </summary>
        private const int readTimeout = 1000;

        /// <summary>
        /// Command codes placed at cmdOffset of a binary frame; CMD_SET_VAR_INT is the only one
        /// sent here with a variable index and a value.
        /// </summary>
        private enum BinaryCommands : byte
        {
            CMD_SET_VAR_INT    = 0x02,
            CMD_GET_VERSION    = 0x0e,
            CMD_GET_SERIAL     = 0x0f,
            
        }

        /// <summary>
        /// Type codes probed in bootloader mode; GetBootloaderVersion writes one query frame per
        /// entry, in this order, before it reads any reply.
        /// </summary>
        private static readonly byte[] devices = new byte[]
        {
            12,
            23,
            24,
            26,
            33,
            28,
        };

        /// <summary>
        /// Four-byte preamble copied to the start of every binary frame; it is counted neither in
        /// the length byte nor in the CRC.
        /// </summary>
        private static readonly byte[] syncCmd = new byte[] { 0x8e, 0xf1, 0xa5, 0xb3 };
        /// <summary>
        /// Variable index that StreamDataDisableRequest sets to 0 before SearchBinary asks for
        /// serial and version.
        /// </summary>
        private static byte streamDataVarIntIdx = 15;
        private static readonly CRCTool crc;

        /// <summary>
        /// Frame layout: sync at bytes 0-3, length at 4, command at 5, optional variable index at
        /// 6, optional 16-bit value at 7-8, then a two-byte CRC; the lengths here and the offsets
        /// below must change together.
        /// </summary>
        private static readonly int syncCmdLen  = syncCmd.Length;
        private static readonly int lenCmdLen    = 1;
        private static readonly int binaryCmdLen = 1;
        private static readonly int binaryVarIdxLen = 1;
        private static readonly int binaryVarIndValLen = 2;
        private static readonly int crc16Len = 2;

        private static readonly int syncCmdOffset = 0;
        private static readonly int lenCmdOffset = 4;
        private static readonly int cmdOffset = 5;
        private static readonly int varIdxOffset = 6;
        private static readonly int varValueOffset = 7;

        /// <summary>
        /// Creates the single shared CRCTool before any member runs; CreateBinaryCommand and every
        /// binary reply check use it.
        /// </summary>
        static DiscoveryUART()
        {
            crc = new CRCTool();
            crc.Init(CRCTool.CRCCode.CRC_16);
        }
      
        // Функция делает поиск устройства
        // port_name - Имя com-порта, если поиск будет выполняться по COM-порту
        public static UARTDevDescr Search( DevFamily family, string a_port_name)
        {
            FlashVer version = new FlashVer(0);
            UInt32 serial = 0;
            byte type = 0;
            bool bootloader_mode = false;

            // ищем устройство в загрузчике
            RequestError err = RequestError.Ok;
            // Queries every type in devices in one go; any non-empty reply with err Ok is taken as
            // a bootloader answer.
            byte[] boot_info = GetBootloaderVersion( devices, a_port_name, out err);
            
            // ответил только один разработчик
            if (boot_info.Length != 0 && err == RequestError.Ok)
            {
                bootloader_mode = true;
                if (boot_info.Length != 0 && err == RequestError.Ok)
                {
                    // Bytes 0-3 are read as the serial with BitConverter, which uses machine byte
                    // order, and byte 3 doubles as the type code; a reply of one to three bytes
                    // leaves type 0 and serial 0.
                    if (boot_info.Length > 3)
                    {
                        type = boot_info[3];
                        serial = BitConverter.ToUInt32(boot_info, 0);   
                    }

                    // After a 100 ms pause a second query goes only to the found type, and a reply
                    // of at least 12 bytes carries the version in bytes 8-11.
                    Thread.Sleep(100);
                    boot_info = GetBootloaderVersion(new byte[] { type }, a_port_name, out err);
                    if (err == RequestError.Ok)
                    {
                        if (boot_info.Length > 11)
                        {
                            version = new FlashVer(BitConverter.ToUInt32(boot_info, 8));
                        }
                    }
                }
            }
            else
            {
                bool ok = false;
                byte[] serial_arr = SerialNumASCIIRequest(a_port_name, oldDeviceBaudRate, out ok);
                if (ok)
                {
                    // The first parsed byte is the type code. Example: reply "0x1A2B3C4D" gives
                    // bytes 1A 2B 3C 4D and type 0x1A; after the reversal, BitConverter on a
                    // little-endian machine yields serial 0x1A2B3C4D.
                    type = serial_arr[0];
                    
                    Array.Reverse(serial_arr);
                    serial = BitConverter.ToUInt32(serial_arr, 0);

                    bool ok_ver = false;
                    string ver_str = VersionASCIIRequest(a_port_name, oldDeviceBaudRate, out ok_ver);
                    if (ok_ver)
                    {
                        version = new FlashVer(ver_str);
                    }
                }
            }

            UARTDevDescr dev_descr = new UARTDevDescr((DevTypes)type, DevMediaType.UART,
                                               version, serial, bootloader_mode, a_port_name, false);

            // Filtering: an unknown type gives null, a matching family or a request for
            // DevFamily.Unknown returns the descriptor, an UnsupportedDevice is still returned,
            // and any other device gives null.
            if (dev_descr == null || dev_descr.Type == DevTypes.Unknown)
            {
                return null;
            }
            
            // девайс тот который нужно.
            if (dev_descr.Family == family || family == DevFamily.Unknown)
            {
                return dev_descr;
            }
            
            // не наше устройство
            if (dev_descr.Type == DevTypes.UnsupportedDevice)
            {
                return dev_descr;
            }           

            // чужое устройство - пропускаем
            return null;
        }

        /// <summary>
        /// Opens the port once at the bootloader rate, writes one 8-byte query per type code with a
        /// pause before each (150 ms for type 12, 30 ms otherwise), then reads one reply after 150
        /// ms and closes the port. Returns an empty array if opening or a write fails; an empty
        /// array with err Ok means no reply came.
        /// </summary>
        private static byte[] GetBootloaderVersion(byte[] dev_types, string port_name, out RequestError err)
        {
            byte[] bverr = new byte[0];
            SerialPort port = OpenPort(port_name, bootloaderBaudRate, out err);
            // Busy is the only failure OpenPort reports.
            if (err == RequestError.Busy)
                return bverr;

            byte[] cmd = null;
            for(int i = 0; i < dev_types.Length; ++i)
            {
                if(dev_types[i] == 12)
                {
                    Thread.Sleep(150);
                }
                else
                {
                    Thread.Sleep(30);
                }
                // The type code sits at byte 3 of the query; the other bytes are the same for
                // every type.
                cmd = new byte[] { 1, 0, 0, dev_types[i], 8, 0, 0, 0 };
                WriteToPort(port, cmd, out err);
                if (err != RequestError.Ok)
                {
                    ClosePort(port);
                    return bverr;
                }
            }

            Thread.Sleep(150);
            bverr = ReadBytesFromPort(port, readTimeout, out err);
            ClosePort(port);
            return bverr;
        }
              

        // Читает версию ПО по ASCII протоколу
        private static string VersionASCIIRequest(string port_name, int device_baudrate, out bool ok)
        {
            // Example reply "version: v1.2.3\r\n": start_idx is 0, the search for 'v' starts at
            // index 8 and finds 9, and the text from index 10 up to the CR, "1.2.3", is returned
            // with ok set.
            string version = "";
            ok = false;
            RequestError err = RequestError.Ok;
            string str = SyncASCIIRequest(port_name, device_baudrate, readTimeout, "ver\r\n", out err);

            if (str.Length > 0 && err == RequestError.Ok)
            {
                int start_idx = str.IndexOf("version:");
                if (start_idx != -1)
                {
                    int s1 = str.IndexOf("v", start_idx + 8);
                    // The end is the first CR or LF after that 'v', so lines before the marker,
                    // such as an echo of the command, are skipped.
                    int len = s1 != -1 ? SubStrLen(str, s1 + 1) : -1;
                    // ok stays false when the marker, the following 'v' or a line end after it is
                    // missing.
                    if (len >= 0)
                    {
                        version = str.Substring(s1 + 1, len);
                        ok = true;
                    }
                }
            }
            return version;    
        }

        // Читает серийный номер по ASCII протоколу, работает с любой вресий ПО.
        private static byte[] SerialNumASCIIRequest(string port_name, int device_baudrate, out bool ok) 
        {
            ok = false;
            byte[] serial = new byte[0];
            RequestError err = RequestError.Ok;

            // Подставляем еще один символ конца, что бы прошлая очередь обработалась
            string answ = SyncASCIIRequest(port_name, device_baudrate, readTimeout, "\r\n", out err);

            // Only the answer to this command is used; the first request's answer and err are
            // overwritten.
            answ = SyncASCIIRequest (port_name, device_baudrate, readTimeout, "serial\r\n", out err);

            if (err == RequestError.Ok && answ != "")
            {
                int idx = answ.IndexOf("0x");

                // Needs the eight characters after "0x"; they are parsed as four hex bytes in
                // reading order.
                if (idx != -1 && answ.Length >= idx + 10)
                {
                    byte[] serial_arr = StringToByteArray(answ.Substring(idx + 2, 8));
                    if (serial_arr.Length == 4)
                    {
                        serial = serial_arr;
                        ok = true;
                    }
                }
            }

            return serial;
            
        }
        
        /// <summary>
        /// Opens the port, sends the text, waits 200 ms, reads the characters that arrive and
        /// closes the port, returning them as a string. On failure the result is "" or the
        /// characters read so far, with err set.
        /// </summary>
        protected static string SyncASCIIRequest(string port_name, int baudrate, int read_timeout, string command, out  RequestError err)
        {
            err = RequestError.Ok;
            char[] str = new char[0];
            SerialPort port = null;

            port = OpenPort(port_name, baudrate, out err);
            if (err == RequestError.Ok)
            {
                WriteToPort(port, command, out err);
                Thread.Sleep(200);

                if (err == RequestError.Ok)
                {
                    str = ReadCharsFromPort(port, read_timeout, out err);
                }
            }

            // OpenPort returns a port object even when Open fails, so this runs in every case;
            // ClosePort only closes a port that is open.
            ClosePort(port);
            string res = "";
            for (int i = 0; i < str.Length; ++i)
            {
                res += str[i];
            }
            return res;
         }


        public static UARTDevDescr SearchBinary(DevFamily family, string port) 
        {
            UInt32 serial = 0;
            DevTypes type = DevTypes.Unknown;
            FlashVer version = new FlashVer(0);

            bool ok = false;
            // The outcome is ignored: the serial and version requests are sent whether or not the
            // device acknowledged.
            StreamDataDisableRequest(port, out ok);

            byte[] serial_arr = SerialNumBinaryRequest(port, out ok);
            
            if (ok && serial_arr.Length >= 4)
            {
                // Same byte order as the ASCII path: byte 0 is the type, and the array is reversed
                // before Convertor.ToUInt32.
                type = (DevTypes)serial_arr[0];
                Array.Reverse(serial_arr);
                serial = Convertor.ToUInt32(serial_arr, 0);
                
                byte[] ver_arr = VersionBinaryRequest(port, out ok);
                if (ok && ver_arr.Length >= 4)
                {
                    Array.Reverse(ver_arr);
                    version = new FlashVer(Convertor.ToUInt32(ver_arr, 0));
                }

            }

            // A binary search never reports bootloader mode.
            UARTDevDescr dev_descr = new UARTDevDescr(type, DevMediaType.UART,
                                                version, serial, false, port, true);

            if (dev_descr == null || dev_descr.Type == DevTypes.Unknown)
            {
                return null;
            }

            // девайс тот который нужно.
            if (dev_descr.Family == family || family == DevFamily.Unknown)
            {
                return dev_descr;
            }

            // не наше устройство
            if (dev_descr.Type == DevTypes.UnsupportedDevice)
            {
                return dev_descr;
            }

            // чужое устройство - пропускаем
            return null;
                        
        }


        /// <summary>
        /// Binary counterpart of SyncASCIIRequest: fixed 921600 baud and a 100 ms pause before
        /// reading.
        /// </summary>
        private static byte[] SyncBinaryRequest(string port_name, byte[] cmd, out RequestError err)
        {
            err = RequestError.Ok;
            byte[] ans = new byte[0];

            SerialPort port = OpenPort(port_name, newDeviceBaudRate, out err);
            if (err == RequestError.Ok)
            {
                WriteToPort(port, cmd, out err);
                Thread.Sleep(100);
                if (err == RequestError.Ok)
                {
                    ans = ReadBytesFromPort(port, readTimeout, out err);
                }
            }

            ClosePort(port);
            return ans;
        }
                      
        private static byte[] VersionBinaryRequest(string portName, out bool ok) 
        {
            byte[] ver = new byte[0];
            ok = false;
            RequestError err = RequestError.Ok;
            byte[] ans = SyncBinaryRequest(portName, CreateBinaryCommand(BinaryCommands.CMD_GET_VERSION), out err);
     
            // The frame must hold the four value bytes, and the length byte must stay within the
            // received bytes.
            if (err == RequestError.Ok && ans.Length >= cmdOffset + 1 + 4 && lenCmdOffset + ans[lenCmdOffset] <= ans.Length)
            {
                // CalcCRCITT runs over the length byte, command, payload and received CRC, and a
                // result of zero is taken as a valid frame. Example: a 12-byte reply with length
                // byte 8 is checked over bytes 4-11, and the value is bytes 6-9 in received order.
                ushort crc_calc_value = crc.CalcCRCITT(ans, lenCmdOffset, ans[lenCmdOffset]);

                if (crc_calc_value == 0)
                {
                    ver = new byte[4];
                    Array.Copy(ans, cmdOffset + 1, ver, 0, 4);
                    ok = true;
                }           
            }
            
            return ver;
        }
       

        private static byte[] SerialNumBinaryRequest(string port_name, out bool ok)
        {
            ok = false;
            byte[] serial = new byte[0];
            RequestError err = RequestError.Ok;

            byte[] ans = SyncBinaryRequest(port_name, CreateBinaryCommand(BinaryCommands.CMD_GET_SERIAL), out err);

            // Same frame checks as VersionBinaryRequest.
            if (err == RequestError.Ok && ans.Length >= cmdOffset + 1 + 4 && lenCmdOffset + ans[lenCmdOffset] <= ans.Length)
            {
                ushort crc_calc_value = crc.CalcCRCITT(ans, lenCmdOffset, ans[lenCmdOffset]);
                if (crc_calc_value == 0)
                {
                    serial = new byte[4];
                    // Copied in received order; SearchBinary reverses them before it converts.
                    Array.Copy(ans, cmdOffset + 1, serial, 0, 4);
                    ok = true;
                }
            }

            return serial;
        }

        /// <summary>
        /// Sends CMD_SET_VAR_INT with index streamDataVarIntIdx and value 0. ok is set only when
        /// the reply passes the CRC check and equals the sent frame byte for byte, so the device
        /// has to echo the command.
        /// </summary>
        private static void StreamDataDisableRequest(string port_name, out bool ok)
        {
            ok = false;
            RequestError err = RequestError.Ok;

            byte[] cmd = CreateBinaryCommand(BinaryCommands.CMD_SET_VAR_INT, streamDataVarIntIdx, 0);
            byte[] ans = SyncBinaryRequest(port_name, cmd, out err);
            // Requiring more than syncCmdLen bytes makes sure the length byte at offset 4 exists
            // before it is read.
            if (err == RequestError.Ok && ans.Length > syncCmdLen && lenCmdOffset + ans[lenCmdOffset] <= ans.Length)
            {
                ushort crc_calc_value = crc.CalcCRCITT(ans, lenCmdOffset, ans[lenCmdOffset]);

                if(crc_calc_value == 0 && cmd.SequenceEqual(ans))                
                {
                    ok = true;
                }
            }
        }

        /// <summary>
        /// Builds a frame of 8, 9 or 11 bytes: no index, index only, or index plus value. A value
        /// given without an index is ignored.
        /// </summary>
        private static byte[] CreateBinaryCommand(BinaryCommands cmd, byte? idx = null, ushort? value = null)
        {
            byte[] arr;
            if (idx != null)
            {
                if(value != null)                
                {
                    arr = new byte[syncCmdLen + lenCmdLen + binaryCmdLen + binaryVarIdxLen + binaryVarIndValLen + crc16Len];

                    // The length byte counts everything after the sync bytes, itself and the CRC
                    // included; for the 11-byte set-variable frame it is 7.
                    arr[lenCmdOffset] = (byte)(arr.Length - syncCmdLen);
                    arr[cmdOffset] = (byte)cmd;
                    arr[varIdxOffset] = (byte)idx;
                    // The value is stored high byte first.
                    arr[varValueOffset] = (byte)(value >> 8);
                    arr[varValueOffset + 1] = (byte)(value);
                }
                else
                {
                    arr = new byte[syncCmdLen + lenCmdLen + binaryCmdLen + binaryVarIdxLen + crc16Len];

                    arr[lenCmdOffset] = (byte)(arr.Length - syncCmdLen);
                    arr[cmdOffset] = (byte)cmd;
                    arr[varIdxOffset] = (byte)idx;
                }
            
            }
            else
            {
                arr = new byte[syncCmdLen + lenCmdLen + binaryCmdLen + crc16Len];

                arr[lenCmdOffset] = (byte)(arr.Length - syncCmdLen);
                arr[cmdOffset] = (byte)cmd;            
            }

            syncCmd.CopyTo(arr, syncCmdOffset);

            // считаем CRC
            ulong crc_value = crc.crctablefast(arr, lenCmdOffset, arr.Length - syncCmdLen - crc16Len);
            // The CRC covers arr.Length - 6 bytes from offset 4 (length byte, command and payload)
            // and is stored high byte first in the last two bytes; for an 8-byte frame that is
            // bytes 4-5.
            arr[arr.Length - crc16Len] = (byte)(crc_value >> 8);
            arr[arr.Length - 1] = (byte)(crc_value);

            return arr;
        }

        /// <summary>
        /// A null port, or any exception from Write, becomes RequestError.ReadWrite; nothing is
        /// thrown to the caller.
        /// </summary>
        protected static void WriteToPort(SerialPort port, byte[] data, out RequestError err)
        {
            if (port == null)
            {
                err = RequestError.ReadWrite;
                return;
            }

            err = RequestError.Ok;
            try
            {
                port.Write(data, 0, data.Length);
            }
            catch
            {
                err = RequestError.ReadWrite;
            }
        }

        /// <summary>
        /// Text overload with the same error mapping as the byte overload.
        /// </summary>
        protected static void WriteToPort(SerialPort port, string data, out RequestError err)
        {
            if (port == null)
            {
                err = RequestError.ReadWrite;
                return;
            }

            err = RequestError.Ok;
            try
            {
                port.Write(data);
            }
            catch
            {
                err = RequestError.ReadWrite;
            }
        } 

        /// <summary>
        /// Closes only a port that is open and swallows any exception, so it can take a null or
        /// never-opened port.
        /// </summary>
        protected static void ClosePort(SerialPort port)
        {

            try
            {
                if (port != null)
                {
                    if (port.IsOpen == true)
                    {
                        port.Close();
                    }
                }
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Sets 8 data bits, no parity, one stop bit and no handshake. Any exception from Open is
        /// reported as Busy, and the unopened port object is still returned, so callers check err
        /// and still pass the port to ClosePort.
        /// </summary>
        protected static SerialPort OpenPort(string port_name, int boundrate, out RequestError err)
        {
            err = RequestError.Ok;
            SerialPort port = null;

            port = new SerialPort(port_name, boundrate, Parity.None, 8, StopBits.One);
            port.Handshake = Handshake.None;
            // The read helpers replace this 500 ms value before each read.
            port.ReadTimeout = 500;
            try
            {
                port.Open();
            }
            catch
            {
                err = RequestError.Busy;
            }
            return port;
        }
        /// <summary>
        /// Waits up to read_timeout for the first byte, then gives one Read call 20 ms to take
        /// more, up to the 1024-byte buffer. A timeout is not an error: with no first byte the
        /// result is empty and err stays Ok. Any other exception sets ReadWrite and returns the
        /// bytes read so far.
        /// </summary>
        protected static byte[] ReadBytesFromPort(SerialPort port, int read_timeout, out RequestError err)
        {
            if (port == null)
            {
                err = RequestError.ReadWrite;
                return new byte[0];
            }

            err = RequestError.Ok;
            byte[] data_read = new byte[1024];
            int readed = 0;

            try
            {
                port.ReadTimeout = read_timeout;
                data_read[readed] = (byte)port.ReadByte();
                readed++;
                port.ReadTimeout = 20;
                // Only one Read call is made, so bytes that arrive after it returns are not
                // included in the result.
                readed += port.Read(data_read, readed, data_read.Length - readed);
            }
            catch (TimeoutException)
            {
            }
            catch
            {
                err = RequestError.ReadWrite;
            }

            byte[] res = new byte[readed];
            Array.Copy(data_read, res, readed);
            return res;
        }

        /// <summary>
        /// Same timing and error rules as ReadBytesFromPort, with characters decoded by the port's
        /// encoding.
        /// </summary>
        protected static char[] ReadCharsFromPort(SerialPort port, int read_timeout, out RequestError err)
        {
            if (port == null)
            {
                err = RequestError.ReadWrite;
                return new char[0];
            }

            err = RequestError.Ok;
            char[] data_read = new char[1024];
            int readed = 0;

            try
            {
                port.ReadTimeout = read_timeout;
                data_read[readed] = (char)port.ReadChar();
                readed++;
                port.ReadTimeout = 20;
                readed += port.Read(data_read, readed, data_read.Length - readed);
            }
            catch (TimeoutException)
            {
            }
            catch
            {
                err = RequestError.ReadWrite;
            }

            char[] res = new char[readed];
            Array.Copy(data_read, res, readed);
            return res;
        }

        /// <summary>
        /// Parses two hex digits per byte, in order: "1A2B" gives 0x1A, 0x2B.
        /// </summary>
        protected static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
        }
        /// <summary>
        /// Distance from start to the first CR or LF. A negative result means neither was found.
        /// </summary>
        private static int SubStrLen(string str, int start)
        {
            int n = str.IndexOf('\n', start);
            int r = str.IndexOf('\r', start);
            // Example: for "1.2.3\r\n" from 0, n is 6 and r is 5, so 5 is returned; if neither is
            // found, -1 - start is negative.
            if (n == -1)
                return r - start;
            if (r == -1)
                return n - start;
            if (n < r)
                return n - start;
            return r - start;
        }
        
    }
}
