using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Management;
using PLC00xG2_Configurator.Models;
using PLC00xG2_Configurator.Services;
using ZennoRix.Devices;

namespace PLC00xG2_Configurator
{
    class ConnectionService
    {
        #region Properties

        public event EventHandler<TEventArgs<string>> OnDataReceived;

        public event EventHandler<TEventArgs<DevDescr>> OnDeviceDiscovered;

        public event EventHandler<TEventArgs<string>> OnPortChanged;

        object _port;

        #endregion Properties

        #region Methods

        internal ConnectionService()
        {
        }

        internal void InitializeSerialPortService()
        {
            Helpers.Log("Initializing serial port service", Helpers.LogLevel.Debug);

            // Subscribe before the initial scan so a port added during the scan still raises an
            // event.
            SerialPortService.PortsChanged += new EventHandler<PortsChangedArgs>(HandlePortsChanged);

            // Scans the ports present at start-up, since PortsChanged reports only later changes.
            OnPortsChanged(SerialPortService.GetAvailableSerialPorts());
        }

        internal void HaveSerialPortUnregisterEvents()
        {
            Helpers.Log("Unregistering serial port events", Helpers.LogLevel.Debug);
            // A new delegate for the same method removes the existing subscription, because
            // delegates compare by target and method.
            SerialPortService.PortsChanged -= new EventHandler<PortsChangedArgs>
                (HandlePortsChanged);
            SerialPortService
                .CleanUp();
        }

        /// <param name="ports"></param>
        internal void OnPortsChanged(string[] ports)
        {
            if (ports == null)
            {
                Helpers.Log("No port specified to check for a device", Helpers.LogLevel.Warn);
                return;
            }

            try
            {
                DevDescr device = null;
                foreach (var portName in ports)
                {
                    // Each port is searched in turn; a port without a controller is only logged,
                    // so one empty port does not stop the scan.
                    device = DiscoveryPLC.Search(DevFamily.PLC001, portName);

                    if (device == null || DevType.Unknown == device.Type)
                    {
                        Helpers.Log(string.Format("No PLC0-{0}", portName), Helpers.LogLevel.Trace);
                    }
                    else
                    {
                        Helpers.Log(string.Format("PLC0-{0}", portName), Helpers.LogLevel.Trace);
                        RaiseOnDeviceDiscoveredAsync(device);
                    }
                }
            }
            catch (Win32Exception ex)
            {
                Helpers.HandleException(ex, Helpers.LogLevel.Error);
            }

            Helpers.Log("Discover device FINISHED", Helpers.LogLevel.Debug);
        }

        /// <param name="pName"></param>
        /// <returns></returns>
        internal bool Connect(string pName)
        {
            var ret = false;
            {
                // Settings fixed for the controller link: 19200 baud, 8 data bits, no parity, one
                // stop bit, no handshake. A read or write that stalls longer than 500 ms throws a
                // timeout instead of blocking.
                _port = new SerialPort(pName, 19200, Parity.None, 8, StopBits.One);
                {
                    ((SerialPort)_port).Handshake = Handshake.None;
                    ((SerialPort)_port).ReadTimeout = 500;
                    ((SerialPort)_port).WriteTimeout = 500;
                }
            }
            try
            {
                ((SerialPort)_port).Open();
                ((SerialPort)_port).DataReceived += new SerialDataReceivedEventHandler(HandleDataReceived);
                ret = true;

                Helpers.Log("Port opened: " + pName, Helpers.LogLevel.Info);
            }
            catch (Exception e)
            {
                _port = null;
                Helpers.HandleException(e, Helpers.LogLevel.Error);
            }

            return ret;
        }

        internal void Disconnect()
        {
            // Safe to call more than once: after the first call _port is null and nothing happens.
            if (_port != null)
            {
                ((SerialPort)_port).DataReceived -= HandleDataReceived;
                // Close errors are swallowed so the port is always released and _port cleared.
                try
                {
                    if (((SerialPort)_port).IsOpen)
                    {
                        ((SerialPort)_port).Close();
                    }
                }
                catch
                {
                }

                _port = null;
                Helpers.Log("Disconnect called", Helpers.LogLevel.Info);
            }
        }

        internal void Write(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Helpers.Log("No valid character to write, string is NULL or empty", Helpers.LogLevel.Warn);
                return;
            }

            if (_port == null)
            {
                Helpers.Log("serial port not open", Helpers.LogLevel.Warn);
                return;
            }

            if (!((SerialPort)_port).IsOpen)
            {
                Helpers.Log(string.Format("Serial port {0} is closed", ((SerialPort)_port).PortName), Helpers.LogLevel.Warn);
                return;
            }

            try
            {
                // Serializes writes from different threads on the same port object.
                lock (_port)
                {
                    ((SerialPort)_port).Write(data);
                }
            }
            catch (IOException ex)
            {
                Helpers.HandleException(ex, Helpers.LogLevel.Warn);
                // A failed write is reported as a port change so listeners can treat the port as
                // gone.
                RaisePortChanged(((SerialPort)_port).PortName);
            }

            // Logged even when the write failed and was handled above.
            Helpers.Log("Bytes sent: " + data.Length, Helpers.LogLevel.Info);
            Helpers.Log("Data sent: " + data, Helpers.LogLevel.Debug);
        }

        #endregion Methods

        #region Handlers

        private void HandlePortsChanged(object sender, PortsChangedArgs e)
        {
            Helpers.Log("Serial ports changed: " + e.EventType.ToString(), Helpers.LogLevel.Info);

            switch (e.EventType)
            {
                case PLC00xG2_Configurator.Services.EventType.ConfigurationChanged:
                    OnPortsChanged(e.SerialPorts);
                    break;
                // On removal only a port-changed notice is raised per port; no search is done.
                case PLC00xG2_Configurator.Services.EventType.Removal:
                    var s = e.SerialPorts;
                    foreach (var p in s)
                    {
                        RaisePortChanged(p);
                    }

                    break;
                case PLC00xG2_Configurator.Services.EventType.Insertion:
                    OnPortsChanged(e.SerialPorts);
                    break;
                // Other event types are ignored.
                default:
                    return;
            }
        }

        /// <summary>
        /// Raised by SerialPort on a worker thread, so OnDataReceived subscribers are not on the UI
        /// thread. ReadExisting returns only what has arrived so far, so one message may come in
        /// several pieces.
        /// </summary>
        private void HandleDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = sender as SerialPort;
            if (sp == null)
            {
                Helpers.Log("Sender is not a serial port", Helpers.LogLevel.Warn);
                return;
            }

            string s = sp.ReadExisting();
            if (s == null)
            {
                Helpers.Log("String returened is NULL or empty", Helpers.LogLevel.Warn);
                return;
            }

            Helpers.Log("Bytes received: " + s.Length, Helpers.LogLevel.Info);
            Helpers.Log("Data received: " + s, Helpers.LogLevel.Debug);

            RaiseCanICharacter(s);
        }

        #endregion Handlers

        #region Events

        protected void RaiseCanICharacter(string d)
        {
            EventHandler<TEventArgs<string>> handler = OnDataReceived;
            if (handler != null) handler(this, new TEventArgs<string>(d));
        }

        protected void RaisePortChanged(string d)
        {
            EventHandler<TEventArgs<string>> handler = OnPortChanged;
            if (handler != null) handler(this, new TEventArgs<string>(d));
        }

        /// <param name="d"></param>
        protected void RaiseOnDeviceDiscoveredAsync(DevDescr d)
        {
            EventHandler<TEventArgs<DevDescr>> handler = OnDeviceDiscovered;
            // BeginInvoke runs the handler on a thread-pool thread, so discovery does not wait for
            // subscribers and they must marshal to the UI thread themselves. With more than one
            // subscriber, delegate BeginInvoke throws on .NET Framework.
            if (handler != null) handler.BeginInvoke(this, new TEventArgs<DevDescr>(d), null, null);
        }

        #endregion Events
    }
}
