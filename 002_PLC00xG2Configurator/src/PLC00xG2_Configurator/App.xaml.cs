/*
 * Starts the WPF application and wires its core controller to the view models. The constructor
 * hooks a domain-wide handler for unhandled exceptions and configures logging. On startup,
 * services come from SimpleIoc, the core controller is started on a separate thread and the UI
 * thread blocks until that start returns. Only then is the main window created, its Closing and
 * Closed events wired, and the PLC00x and G-code view models registered with the controller before
 * it is activated and the window shown. Two handlers log unhandled exceptions from the dispatcher
 * and from the domain, and shut down only for exceptions that IsCriticalException accepts.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Threading;
using PLC00xG2_Configurator.Core;
using PLC00xG2_Configurator.Logging;
using PLC00xG2_Configurator.Messaging;
using PLC00xG2_Configurator.View;
using PLC00xG2_Configurator.ViewModel;
using PlcConfigurator;

namespace PLC00xG2_Configurator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Resolved from SimpleIoc during startup and given the current UI culture there.
        /// </summary>
        private MessageBroadcastManager messageBroadcastManager;
        private MainWindowViewModel mainWindowViewModel;

        private App()
        {
            // The domain handler is attached before logging is configured, so exceptions thrown
            // from Configure onward reach it.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Beldalio_LogManager.Configure();
        }

        void Application_Startup(object d, StartupEventArgs e)
        {
            // Captures the dispatcher of the calling UI thread, so it must run here before
            // anything uses DispatcherHelper.
            DispatcherHelper.Initialize();

            // Resources are built on first use: the locator, which registers the view models in
            // SimpleIoc, is asked for before anything is taken from SimpleIoc.
            FindResource("Locator");

            Beldalio_LogManager.Log("       LOG START         ", Beldalio_LogManager.log_level.log_info);

            Beldalio_LogManager.Log("PLC00x Configuration Software " + Assembly.GetExecutingAssembly().GetName().Version, Beldalio_LogManager.log_level.log_info);

            Beldalio_LogManager.Log("Current culture: " + Thread.CurrentThread.CurrentUICulture, Beldalio_LogManager.log_level.log_info);

            messageBroadcastManager = SimpleIoc.Default.GetInstance<MessageBroadcastManager>();
            messageBroadcastManager.SetCulture(Thread.CurrentThread.CurrentUICulture);
            
            Beldalio_LogManager.Log("Initializing CoreStartedEventHandler", Beldalio_LogManager.log_level.log_info);
            // Starts unsignalled so that the UI thread can wait for the worker thread to finish
            // Start.
            System.Threading.ManualResetEvent coreStartedEvent = new System.Threading.ManualResetEvent(false);

            System.Threading.Thread trd = new System.Threading.Thread(
                delegate()
                {
                    CoreController.GetInstance().Start();
                    coreStartedEvent.Set();
                });

            trd.Start();
            // Blocks the UI thread until Start has returned, so the controller is started before
            // any window or handler is attached to it.
            coreStartedEvent.WaitOne();

            Beldalio_LogManager.Log("Core started", Beldalio_LogManager.log_level.log_info);

            MainWindow mainWindow = new MainWindow();

            Current.MainWindow = mainWindow;
            mainWindowViewModel = SimpleIoc.Default.GetInstance<MainWindowViewModel>();

            // Closing goes to the view model, while Closed, raised after the window has closed,
            // goes to the controller.
            mainWindow.Closing += mainWindowViewModel.MainWindowClosing;

            mainWindow.Closed += CoreController.GetInstance().MainWindowClosed;

            // Detection handlers, listeners and providers are all attached before Activate, so
            // they are in place when the controller becomes active.
            CoreController.GetInstance().AddPlcDeviceDetectedHandler(SimpleIoc.Default.GetInstance<PLC00xViewModel>().PlcDeviceDetectedEventHandler);
            CoreController.GetInstance().AddPlcDeviceLostHandler(SimpleIoc.Default.GetInstance<PLC00xViewModel>().PlcDeviceLostEventHandler);

            CoreController.GetInstance().AttachListener(SimpleIoc.Default.GetInstance<PLC00xViewModel>());
            CoreController.GetInstance().AttachListener(SimpleIoc.Default.GetInstance<GCodeViewModel>());
            CoreController.GetInstance().AttachProvider(SimpleIoc.Default.GetInstance<PLC00xViewModel>());
            CoreController.GetInstance().AttachProvider(SimpleIoc.Default.GetInstance<GCodeViewModel>());
            CoreController.GetInstance().Activate();

            // The window is shown last, after the controller has been activated.
            mainWindow.Show();
        }

        void Application_DispatcherUnhandledException(object d, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Exception ex = e.Exception;
            // Marks the exception handled so WPF does not end the process; only exceptions that
            // IsCriticalException accepts lead to shutdown below.
            e.Handled = true;

            Beldalio_LogManager.LogException(ex, Beldalio_LogManager.log_level.Error, "Unhandled exception: ");
            if (Beldalio_LogManager.IsCriticalException(ex))
            {
                try
                {
                    Beldalio_LogManager.Log("Shuting down", Beldalio_LogManager.log_level.Error);
                    Shutdown();
                }
                catch (Exception shutdownError)
                {
                    // If Shutdown itself throws, the failure is logged at fatal level and the
                    // process is killed outright.
                    Beldalio_LogManager.LogException(shutdownError, Beldalio_LogManager.log_level.log_fatal, "Unhandled exception: ");
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
            }
        }

        void CurrentDomain_UnhandledException(object d, UnhandledExceptionEventArgs e)
        {
            // The `as` cast yields null when the thrown object is not an Exception, and that null
            // is passed on to the logger.
            Exception ex = e.ExceptionObject as Exception;

            Beldalio_LogManager.LogException(ex, Beldalio_LogManager.log_level.Error, "Unhandled domain exception: ");
            // UnhandledExceptionEventArgs has no Handled flag, so this handler can only log and
            // request shutdown; it cannot keep the process alive.
            if (Beldalio_LogManager.IsCriticalException(ex))
            {
                try
                {
                    Beldalio_LogManager.Log("Shuting down", Beldalio_LogManager.log_level.Error);
                    Shutdown();
                }
                catch (Exception shutdownError)
                {
                    Beldalio_LogManager.LogException(shutdownError, Beldalio_LogManager.log_level.log_fatal, "Unhandled exception: ");
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
            }
        }
    }
}
