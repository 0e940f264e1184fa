/*
 * Wraps a UART device description so that a UI can bind to it. The constructor copies the given
 * device's fields into the base type and records its connection state. The IsConnected setter
 * raises PropertyChanged only when the value actually changes. Display strings are built from
 * entries fetched by numeric id.
 */
namespace PLC00xG2_Configurator.Models
{
    using MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL;

    using System.ComponentModel;

    using ZennoRix.Devices;

    public class ObservableDevDescr : UARTDevDescr, INotifyPropertyChanged
    {
        public ObservableDevDescr(UARTDevDescr device, bool isConnected)
            : base(device.Type, device.MediaType, device.Version, device.Serial, device.Bootloader, device.PortName, device.Binary)
        {
            this.isConnected = isConnected;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public string MediaTypeUART
        {
            get
            {
                // Joins the media type and the port name, with a string looked up by id placed
                // between them.
                return this.MediaType + GetString(3100) + this.PortName;
            }
        }

        public string DispayImage
        {
            get
            {
                return GetString(5452);
            }
        }

        private bool isConnected;
        public bool IsConnected
        {
            get
            {
                return isConnected;
            }

            set
            {
                // Returning on an equal value keeps subscribers from getting a notification when
                // nothing changed.
                if (this.IsConnected == value)
                {
                    return;
                }
                isConnected = value;
                this.RaisePropertyChanged(GetString(5632));
            }
        }

        private static string GetString(int id)
        {
            return (string)OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(id);
        }
    }
}
