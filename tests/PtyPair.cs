using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ZennoRix.Devices.Tests
{
    /// <summary>
    /// A socat pty pair under a fresh temp folder: Port is the end DiscoveryUART opens, DeviceEnd
    /// the other. Given a mode, the PLC device stand-in answers on DeviceEnd. Dispose stops both.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("plc-").FullName;
        private readonly Process socat;
        private readonly Process device;

        public PtyPair(string mode = null, byte type = 0, uint serial = 0, string version = null)
        {
            Port = Path.Combine(dir, "port");
            DeviceEnd = Path.Combine(dir, "device");
            socat = Start("socat", "pty,raw,echo=0,link=" + Port, "pty,raw,echo=0,link=" + DeviceEnd);
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(DeviceEnd)); ++i)
            {
                Thread.Sleep(50);
            }

            if (mode != null)
            {
                device = Start("dotnet", Path.Combine(AppContext.BaseDirectory, "PlcDevice.dll"), DeviceEnd, mode,
                               type.ToString(), serial.ToString("X8"), version);
                // The stand-in prints its one line once its end is open.
                device.StandardOutput.ReadLine();
            }
        }

        public string Port { get; private set; }

        public string DeviceEnd { get; private set; }

        public void Dispose()
        {
            Stop(device);
            Stop(socat);
            Directory.Delete(dir, true);
        }

        private static Process Start(string file, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args);
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        private static void Stop(Process process)
        {
            if (process != null)
            {
                process.Kill(true);
                process.WaitForExit();
                process.Dispose();
            }
        }
    }
}
