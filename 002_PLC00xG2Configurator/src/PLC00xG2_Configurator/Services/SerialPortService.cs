using System;
using System.IO.Ports;
using System.Linq;
using System.Management;
using DeviceConfigurator.Controls;

namespace PLC00xG2_Configurator.Services
{
    /// <summary>
    /// Watches devices coming and going through WMI and, when the list of serial ports changes,
    /// raises PortsChanged with the ports that came (Insertion) or went (Removal).
    /// </summary>
    internal static class SerialPortService
    {
        private static readonly object portsLock = new object();
        private static string[] serialPorts;
        private static ManagementEventWatcher arrivalWatcher;
        private static ManagementEventWatcher removalWatcher;

        public static event EventHandler<PortsChangedArgs> PortsChanged;

        static SerialPortService()
        {
            serialPorts = GetAvailableSerialPorts();
            // Win32_DeviceChangeEvent type 2 is a device arrival, type 3 a removal.
            arrivalWatcher = StartWatcher(2, EventType.Insertion);
            removalWatcher = StartWatcher(3, EventType.Removal);
        }

        public static string[] GetAvailableSerialPorts()
        {
            return SerialPort.GetPortNames();
        }

        public static void CleanUp()
        {
            arrivalWatcher.Stop();
            removalWatcher.Stop();
        }

        private static ManagementEventWatcher StartWatcher(int deviceEventType, EventType eventType)
        {
            ManagementEventWatcher watcher = new ManagementEventWatcher(
                new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = " + deviceEventType));
            watcher.EventArrived += (sender, e) => RaisePortsChanged(eventType);
            watcher.Start();
            return watcher;
        }

        private static void RaisePortsChanged(EventType eventType)
        {
            string[] changedPorts;
            lock (portsLock)
            {
                string[] availablePorts = GetAvailableSerialPorts();
                changedPorts = eventType == EventType.Insertion
                    ? availablePorts.Except(serialPorts).ToArray()
                    : serialPorts.Except(availablePorts).ToArray();
                serialPorts = availablePorts;
            }

            // Devices that are not serial ports change nothing here.
            if (changedPorts.Length > 0)
            {
                PortsChanged.Raise(null, new PortsChangedArgs(eventType, changedPorts));
            }
        }
    }
}
