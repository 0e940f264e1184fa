using System.Windows;
using GalaSoft.MvvmLight.Ioc;
using PLC00xG2_Configurator.ViewModel;

namespace PLC00xG2_Configurator.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Set before the XAML builds GCodeViewModel, which takes the main view model from
            // the main window's DataContext.
            DataContext = SimpleIoc.Default.GetInstance<MainWindowViewModel>();
            InitializeComponent();
        }
    }
}
