using System;

namespace PLC00xG2_Configurator.Services
{
    /// <summary>
    /// The serial ports that came or went.
    /// </summary>
    public class PortsChangedArgs : EventArgs
    {
        public PortsChangedArgs(EventType eventType, string[] serialPorts)
        {
            EventType = eventType;
            SerialPorts = serialPorts;
        }

        public EventType EventType { get; private set; }

        public string[] SerialPorts { get; private set; }
    }
}
