using GalaSoft.MvvmLight.Ioc;
using PLC00xG2_Configurator.GCode;
using PLC00xG2_Configurator.Messaging;

namespace PLC00xG2_Configurator.ViewModel
{
    /// <summary>
    /// Registers in SimpleIoc every type the configurator takes from it, and hands the view models
    /// to the views. Built once, as the resource "Locator" of App.xaml.
    /// </summary>
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            SimpleIoc.Default.Register<MessageBroadcastManager>();
            SimpleIoc.Default.Register<MainWindowViewModel>();
            SimpleIoc.Default.Register<PLC00xViewModel>();
            SimpleIoc.Default.Register<GCodeViewModel>();
            SimpleIoc.Default.Register<ConfigViewModel>();
            SimpleIoc.Default.Register<ErrorMessages>();
        }

        public MainWindowViewModel Main
        {
            get { return SimpleIoc.Default.GetInstance<MainWindowViewModel>(); }
        }

        public PLC00xViewModel PLC00x
        {
            get { return SimpleIoc.Default.GetInstance<PLC00xViewModel>(); }
        }

        public GCodeViewModel GCode
        {
            get { return SimpleIoc.Default.GetInstance<GCodeViewModel>(); }
        }

        public MessageBroadcastManager MessageBroadcast
        {
            get { return SimpleIoc.Default.GetInstance<MessageBroadcastManager>(); }
        }
    }
}
