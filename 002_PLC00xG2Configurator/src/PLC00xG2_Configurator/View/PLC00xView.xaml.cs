using System.Windows;
using System.Windows.Controls;

namespace PLC00xG2_Configurator.View
{
    /// <summary>
    /// Interaction logic for PLC00xView.xaml
    /// </summary>
    public partial class PLC00xView : UserControl
    {
        /// <summary>
        /// Builds the named list and button slot from the XAML before use.
        /// </summary>
        public PLC00xView()
        {
            InitializeComponent();
        }
    }
}
