/*
 * Manages one serial connection to a PLC device and reports port, device and data activity through
 * three events. Port hot-plug notifications from SerialPortService reach HandlePortsChanged, which
 * either probes the listed ports for a device or reports removed ports. Connect opens the port and
 * subscribes to incoming data, Write sends text, and Disconnect tears the connection down. These
 * calls share the _port field, so Write does nothing until Connect has succeeded.
 * HaveSerialPortUnregisterEvents undoes the subscription made by InitializeSerialPortService and
 * then calls CleanUp.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Management;
using PLC00xG2_Configurator.Models;
using PLC00xG2_Configurator.Services;
using PlcConfigurator;
using ZennoRix.Devices;

namespace PLC00xG2_Configurator
{
    class ConnectionService
    {
        #region Properties

        /// <summary>
        /// Raised from the serial port's DataReceived callback, which runs on a secondary thread
        /// rather than the caller's thread, with whatever text ReadExisting returned.
        /// </summary>
        public event EventHandler<TEventArgs<string>> OnDataReceived;

        /// <summary>
        /// Raised through BeginInvoke, so subscribers run on a thread-pool thread and may still be
        /// running after the discovery loop has finished.
        /// </summary>
        public event EventHandler<TEventArgs<DevDescr>> OnDeviceDiscovered;

        /// <summary>
        /// Carries a port name, raised once for each removed port and also when a write fails with
        /// an IOException.
        /// </summary>
        public event EventHandler<TEventArgs<string>> OnPortChanged;

        /// <summary>
        /// Null until Connect succeeds, and set back to null by Disconnect or by a failed open.
        /// </summary>
        SerialPort _port;

        #endregion Properties

        #region Methods

        internal ConnectionService()
        {
        }

        internal void InitializeSerialPortService()
        {
            Beldalio_LogManager.Log("Initializing serial port service", Beldalio_LogManager.log_level.log_debug);

            // Subscribing first and then scanning the ports already present means devices plugged
            // in before startup are also found.
            SerialPortService.PortsChanged += new EventHandler<PortsChangedArgs>(HandlePortsChanged);

            OnPortsChanged(SerialPortService.GetAvailableSerialPorts());
        }

        internal void HaveSerialPortUnregisterEvents()
        {
            Beldalio_LogManager.Log("Unregistering serial port events", Beldalio_LogManager.log_level.log_debug);
            // Removing with a new delegate instance works because delegate equality compares the
            // target and the method.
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
                Beldalio_LogManager.Log("No port specified to check for a device", Beldalio_LogManager.log_level.log_warning);
                return;
            }

            try
            {
                DevDescr device = null;
                // Each port is probed synchronously in turn, and only a known device type raises
                // the event; a Win32Exception on one port ends the loop, so the remaining ports
                // are not probed.
                foreach (var portName in ports)
                {
                    device = DiscoveryUART.Search(DevFamily.PLC001, portName);

                    if (device == null || DevTypes.Unknown == device.Type)
                    {
                        Beldalio_LogManager.Log(string.Format("No PLC0-{0}", portName), Beldalio_LogManager.log_level.log_trace);
                    }
                    else
                    {
                        Beldalio_LogManager.Log(string.Format("PLC0-{0}", portName), Beldalio_LogManager.log_level.log_trace);
                        RaiseOnDeviceDiscoveredAsync(device);
                    }
                }
            }
            catch (Win32Exception ex)
            {
                Beldalio_LogManager.LogException(ex, Beldalio_LogManager.log_level.Error);
            }

            Beldalio_LogManager.Log("Discover device FINISHED", Beldalio_LogManager.log_level.log_debug);
        }

        /// <param name="pName"></param>
        /// <returns></returns>
        internal bool Connect(string pName)
        {
            var ret = false;
            {
                // Fixed link settings of 19200 baud, 8 data bits, no parity and one stop bit; each
                // call creates a new SerialPort and overwrites _port.
                _port = new SerialPort(pName, 19200, Parity.None, 8, StopBits.One);
                {
                    _port.Handshake = Handshake.None;
                    // Reads or writes that stall for more than 500 ms throw TimeoutException.
                    _port.ReadTimeout = 500;
                    _port.WriteTimeout = 500;
                }
            }
            try
            {
                _port.Open();
                // The handler is attached only after Open succeeds, so a failed open leaves
                // nothing subscribed and sets _port back to null.
                _port.DataReceived += new SerialDataReceivedEventHandler(HandleDataReceived);
                ret = true;

                Beldalio_LogManager.Log("Port opened: " + pName, Beldalio_LogManager.log_level.log_info);
            }
            catch (Exception e)
            {
                _port = null;
                Beldalio_LogManager.LogException(e, Beldalio_LogManager.log_level.Error);
            }

            return ret;
        }

        internal void Disconnect()
        {
            if (_port != null)
            {
                // Detaching before closing stops further data events, and exceptions from Close
                // are swallowed so _port is always cleared.
                _port.DataReceived -= HandleDataReceived;
                try
                {
                    if (_port.IsOpen)
                    {
                        _port.Close();
                    }
                }
                catch
                {
                }

                _port = null;
                Beldalio_LogManager.Log("Disconnect called", Beldalio_LogManager.log_level.log_info);
            }
        }

        internal void Write(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Beldalio_LogManager.Log("No valid character to write, string is NULL or empty", Beldalio_LogManager.log_level.log_warning);
                return;
            }

            if (_port == null)
            {
                Beldalio_LogManager.Log("serial port not open", Beldalio_LogManager.log_level.log_warning);
                return;
            }

            if (!_port.IsOpen)
            {
                Beldalio_LogManager.Log(string.Format("Serial port {0} is closed", _port.PortName), Beldalio_LogManager.log_level.log_warning);
                return;
            }

            try
            {
                // Locking on the port object serializes writes coming from different threads.
                lock (_port)
                {
                    _port.Write(data);
                }
            }
            catch (IOException ex)
            {
                Beldalio_LogManager.LogException(ex, Beldalio_LogManager.log_level.log_warning);
                // An IOException is reported as a port change and the write is abandoned, but the
                // lines below still log the data; other exception types propagate to the caller.
                RaisePortChanged(_port.PortName);
            }

            // The logged count is the string's character count.
            Beldalio_LogManager.Log("Bytes sent: " + data.Length, Beldalio_LogManager.log_level.log_info);
            Beldalio_LogManager.Log("Data sent: " + data, Beldalio_LogManager.log_level.log_debug);
        }

        #endregion Methods

        #region Handlers

        private void HandlePortsChanged(object sender, PortsChangedArgs e)
        {
            Beldalio_LogManager.Log("Serial ports changed: " + e.EventType.ToString(), Beldalio_LogManager.log_level.log_info);

            switch (e.EventType)
            {
                // Configuration changes and insertions both rescan the supplied port list,
                // removals only report each port name without probing, and any other event type is
                // ignored.
                case PLC00xG2_Configurator.Services.EventType.ConfigurationChanged:
                    OnPortsChanged(e.SerialPorts);
                    break;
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
                default:
                    return;
            }
        }

        private void HandleDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = sender as SerialPort;
            if (sp == null)
            {
                Beldalio_LogManager.Log("Sender is not a serial port", Beldalio_LogManager.log_level.log_warning);
                return;
            }

            // ReadExisting returns only what is currently buffered, so one message may arrive
            // split across several events, or several messages may arrive in one.
            string s = sp.ReadExisting();
            if (s == null)
            {
                Beldalio_LogManager.Log("String returened is NULL or empty", Beldalio_LogManager.log_level.log_warning);
                return;
            }

            Beldalio_LogManager.Log("Bytes received: " + s.Length, Beldalio_LogManager.log_level.log_info);
            Beldalio_LogManager.Log("Data received: " + s, Beldalio_LogManager.log_level.log_debug);

            RaiseDataReceived(s);
        }

        #endregion Handlers

        #region Events

        protected void RaiseDataReceived(string d)
        {
            // Copying the delegate to a local before the null check prevents a concurrent
            // unsubscribe from nulling it between the check and the call.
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
            if (handler != null) handler.BeginInvoke(this, new TEventArgs<DevDescr>(d), null, null);
        }

        #endregion Events
    }
}
