using System.Windows;
using GalaSoft.MvvmLight;

namespace PLC00xG2_Configurator.ViewModel
{
    /// <summary>
    /// Hands the application's string dictionary to the number validation rules.
    /// </summary>
    public class ConfigViewModel : ViewModelBase
    {
        public ResourceDictionary Strings
        {
            get { return Application.Current.Resources; }
        }
    }
}
