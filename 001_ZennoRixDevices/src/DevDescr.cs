using System;

namespace ZennoRix.Devices
{
    /// <summary>
    /// What a search found: the device type, its family, how it is reached and its firmware.
    /// </summary>
    public class DevDescr
    {
        public DevDescr(DevTypes type, DevMediaType mediaType, FlashVer version, uint serial)
        {
            Type = ToSupportedType(type);
            MediaType = mediaType;
            Version = version;
            Serial = serial;
        }

        public DevTypes Type { get; private set; }

        public DevMediaType MediaType { get; private set; }

        public FlashVer Version { get; private set; }

        public uint Serial { get; private set; }

        /// <summary>
        /// PLC001 and PLC002 belong to the PLC001 family; any other type to none.
        /// </summary>
        public DevFamily Family
        {
            get { return Type == DevTypes.PLC001 || Type == DevTypes.PLC002 ? DevFamily.PLC001 : DevFamily.Unknown; }
        }

        public string FullDescription
        {
            get { return String.Format("{0} S/N {1:X8} v{2}", Type, Serial, Version); }
        }

        /// <summary>
        /// A code that answered but names no PLC (24, 26, 28, 33 in the bootloader list) is an
        /// unsupported device; 0 stays Unknown.
        /// </summary>
        private static DevTypes ToSupportedType(DevTypes type)
        {
            if (type == DevTypes.Unknown || type == DevTypes.PLC001 || type == DevTypes.PLC002)
            {
                return type;
            }
            return DevTypes.UnsupportedDevice;
        }
    }

    /// <summary>
    /// A device on a serial port. Two descriptors are equal when type, serial and port match.
    /// </summary>
    public class UARTDevDescr : DevDescr
    {
        public UARTDevDescr(DevTypes type, DevMediaType mediaType, FlashVer version, uint serial,
                            bool bootloader, string portName, bool binary)
            : base(type, mediaType, version, serial)
        {
            Bootloader = bootloader;
            PortName = portName;
            Binary = binary;
        }

        public string PortName { get; private set; }

        /// <summary>
        /// Found through its bootloader.
        /// </summary>
        public bool Bootloader { get; private set; }

        /// <summary>
        /// Found through the binary protocol.
        /// </summary>
        public bool Binary { get; private set; }

        public override bool Equals(object obj)
        {
            UARTDevDescr other = obj as UARTDevDescr;
            return other != null && other.Type == Type && other.Serial == Serial && other.PortName == PortName;
        }

        public override int GetHashCode()
        {
            return ((int)Type * 397) ^ (int)Serial ^ (PortName == null ? 0 : PortName.GetHashCode());
        }
    }
}
