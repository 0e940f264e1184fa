// Looks for a PLC device on the serial port named on the command line: first with
// DiscoveryUART.Search (bootloader query, then the text commands), then with
// DiscoveryUART.SearchBinary (the framed binary protocol), and prints what each finds.
// Usage: Discovery <port>
using System;
using ZennoRix.Devices;

namespace Discovery
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Discovery <port>");
                return 2;
            }

            Print("Search", DiscoveryUART.Search(DevFamily.Unknown, args[0]));
            Print("SearchBinary", DiscoveryUART.SearchBinary(DevFamily.Unknown, args[0]));
            return 0;
        }

        private static void Print(string search, UARTDevDescr device)
        {
            if (device == null)
            {
                Console.WriteLine("{0}: nothing answered", search);
            }
            else
            {
                Console.WriteLine("{0}: {1} (bootloader {2}, binary {3})",
                                  search, device.FullDescription, device.Bootloader, device.Binary);
            }
        }
    }
}
