using System.Windows;

namespace PLC00xG2_Configurator.GCode
{
    /// <summary>
    /// Hands the application's string dictionary to GCodeValidationRule.
    /// </summary>
    public class ErrorMessages
    {
        public ResourceDictionary GetResourceDictionary()
        {
            return Application.Current.Resources;
        }
    }
}
