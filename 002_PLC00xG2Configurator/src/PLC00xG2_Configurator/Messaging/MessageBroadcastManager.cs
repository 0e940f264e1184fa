using System.Globalization;
using GalaSoft.MvvmLight;

namespace PLC00xG2_Configurator.Messaging
{
    /// <summary>
    /// Holds the message that the status bar shows, in the culture set at start-up.
    /// </summary>
    public class MessageBroadcastManager : ViewModelBase
    {
        private string statusText;

        public string StatusText
        {
            get { return statusText; }
            set
            {
                statusText = value;
                RaisePropertyChanged(() => StatusText);
            }
        }

        /// <summary>
        /// The texts that messages are made from follow this culture.
        /// </summary>
        public void SetCulture(CultureInfo culture)
        {
            Properties.Resources.Culture = culture;
        }
    }
}
