using System.Windows;
using ZennoRix.Devices;

namespace PLC00xG2_Configurator.Models
{
    /// <summary>
    /// Carries the selected device's type into a validation rule, which is outside the visual
    /// tree and cannot be bound itself.
    /// </summary>
    public class DevTypeBindableWrapper : DependencyObject
    {
        public static readonly DependencyProperty DevTypeProperty =
            DependencyProperty.Register("DevType", typeof(DevTypes), typeof(DevTypeBindableWrapper), new PropertyMetadata(DevTypes.Unknown));

        public DevTypes DevType
        {
            get { return (DevTypes)GetValue(DevTypeProperty); }
            set { SetValue(DevTypeProperty, value); }
        }
    }
}
