/*
 * Keeps a list of detected UART PLC devices, shows it to the UI through a collection view, and
 * connects to or disconnects from the device the user selects. Detection and loss events add or
 * remove list entries and then refresh the view on the UI thread. Moving the view's current item
 * sets SelectedDevice. The connect and disconnect commands drive the CoreController singleton and
 * record progress in DevConnState, which is mirrored into the shared VisualStateViewModel. After a
 * successful connect, the GCodeViewModel is told to read motion settings and G-code from the
 * device.
 */
namespace PLC00xG2_Configurator.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Threading;

    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using GalaSoft.MvvmLight.Ioc;
    using GalaSoft.MvvmLight.Threading;

    using PLC00xG2_Configurator.Core;
    using PLC00xG2_Configurator.Enums;
    using PLC00xG2_Configurator.Models;
    using PLC00xG2_Configurator.ViewModels;

    using ZennoRix.Devices;

    /// <summary>
    /// Interaction logic for PLC00xViewModel.
    /// </summary>
    public class PLC00xViewModel : ViewModelBase, IControlActionNotifier, IControlActionUpdateHandler
    {
        /// <summary>
        /// Shared visual-state object taken from the application resources; its DeviceIsBusy flag
        /// gates the connect command, and it receives the DeviceChangeForbidden flag.
        /// </summary>
        private readonly VisualStateViewModel stateViewModel;

        private ObservableDevDescr selectedDevice;
        private List<ObservableDevDescr> availableDevices;
        private DeviceConnectionState deviceConnectionState;
        private ICollectionView availableDevicesView;
        private ICommand connectCommand;
        private ICommand disconnectCommand;

        /// <summary>
        /// Initializes a new instance of the <see cref="PLC00xViewModel"/> class.
        /// </summary>
        public PLC00xViewModel()
        {
            this.PlcDeviceDetectedEventHandler = this.OnPlcDeviceDetected;
            this.PlcDeviceLostEventHandler = this.OnPlcDeviceLost;
            this.ControlActionUpdatedEventHandler = this.OnControlActionUpdated;
            // The cast throws if the "VSM" resource is missing or of another type, so the
            // resources must be loaded before this view model is built.
            this.stateViewModel = (VisualStateViewModel)System.Windows.Application.Current.Resources["VSM"];
            // Runs last so the list and view exist before any detection handler can use them.
            this.GetAvailableDevices();
        }

        public event EventHandler<TEventArgs<ControlAction>> ControlActionDone;

        protected void RaiseControlActionDone(ControlAction action)
        {
            // Raises the event only when at least one handler is attached.
            if (this.ControlActionDone != null)
                this.ControlActionDone(this, new TEventArgs<ControlAction>(action));
        }

        /// <summary>
        /// Exposes the private detection handler as a delegate so other code can attach it to a
        /// device source.
        /// </summary>
        public EventHandler<TEventArgs<DevDescr>> PlcDeviceDetectedEventHandler { get; private set; }

        public EventHandler<TEventArgs<DevDescr>> PlcDeviceLostEventHandler { get; private set; }

        /// <summary>
        /// Called when [PLC device detected].
        /// Handles the event when a PLC device is detected.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="TEventArgs"/> instance containing the event data.</param>
        private void OnPlcDeviceDetected(object sender, TEventArgs<DevDescr> e)
        {
            // A new wrapper is built from the event data, so Contains and Remove find the stored
            // entry only through ObservableDevDescr equality, not by reference.
            ObservableDevDescr dev = new ObservableDevDescr(e.Data as UARTDevDescr, false);

            if (this.availableDevices.Contains(dev))
                return;

            this.availableDevices.Add(dev);
            // The view wraps a plain List, so it does not see the Add until it is refreshed; the
            // refresh is queued on the UI thread.
            DispatcherHelper.CheckBeginInvokeOnUI(this.availableDevicesView.Refresh);

            // While a device is connected, the current selection is kept; otherwise the newly
            // detected device becomes current.
            if (this.SelectedDevice != null && this.SelectedDevice.IsConnected)
                return;

            // Moving the current item raises CurrentChanged, which sets SelectedDevice to this
            // device.
            DispatcherHelper.CheckBeginInvokeOnUI(() => this.availableDevicesView.MoveCurrentTo(dev));
        }

        /// <summary>
        /// Called when [PLC device lost].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="TEventArgs"/> instance containing the event data.</param>
        private void OnPlcDeviceLost(object sender, TEventArgs<DevDescr> e)
        {
            ObservableDevDescr dev = new ObservableDevDescr(e.Data as UARTDevDescr, false);

            if (!this.availableDevices.Contains(dev))
                return;

            // Reads IsConnected from the stored entry, because the new wrapper was built with
            // false.
            if (this.availableDevices.First(d => d.Equals(dev)).IsConnected)
                this.Disconnect();
            // Removed only after Disconnect, because Disconnect finds the device by scanning this
            // list for IsConnected.
            this.availableDevices.Remove(dev);
            DispatcherHelper.CheckBeginInvokeOnUI(this.availableDevicesView.Refresh);
        }

        public EventHandler<TEventArgs<ControlAction>> ControlActionUpdatedEventHandler { get; private set; }

        /// <summary>
        /// Control action updates are accepted but ignored.
        /// </summary>
        private void OnControlActionUpdated(object sender, TEventArgs<ControlAction> e)
        {
        }

        /// <summary>
        /// Gets or sets the selected device.
        /// </summary>
        /// <value>The selected device.</value>
        public ObservableDevDescr SelectedDevice
        {
            get { return this.selectedDevice; }
            set
            {
                if (this.selectedDevice != value)
                {
                    this.selectedDevice = value;
                    this.RaisePropertyChanged(() => this.SelectedDevice);
                }
            }
        }

        public DeviceConnectionState DevConnState
        {
            get { return this.deviceConnectionState; }
            set
            {
                if (this.deviceConnectionState != value)
                {
                    this.deviceConnectionState = value;
                    // Sets DeviceChangeForbidden to true in every state except Connected,
                    // including Connecting and Disconnecting.
                    this.stateViewModel.DeviceChangeForbidden = (value != DeviceConnectionState.Connected);
                    this.RaisePropertyChanged(() => this.DevConnState);
                }
            }
        }

        /// <summary>
        /// Gets the available devices view.
        /// </summary>
        /// <value>Available devices view.</value>
        public ICollectionView AvailableDevicesView
        {
            get { return this.availableDevicesView; }
        }

        /// <summary>
        /// Gets the connect command.
        /// </summary>
        /// <value>Connect command.</value>
        public ICommand ConnectCommand
        {
            get
            {
                // The command is created on first access and reused afterwards.
                return this.connectCommand ?? (this.connectCommand = new RelayCommand(this.Connect, this.ConnectCommandCanExecute));
            }
        }

        /// <summary>
        /// Gets the disconnect command.
        /// </summary>
        /// <value>Disconnect command.</value>
        public ICommand DisconnectCommand
        {
            get
            {
                return this.disconnectCommand ?? (this.disconnectCommand = new RelayCommand(this.Disconnect, this.DisconnectCommandCanExecute));
            }
        }

        /// <summary>
        /// Connects the specified target.
        /// </summary>
        private void Connect()
        {
            if (this.SelectedDevice == null)
                return;

            // Unknown is the state a failed connect leaves behind, so it is handled like
            // Connected. Example: a failed attempt sets Unknown, and the next Connect first calls
            // Disconnect, which changes nothing unless some list entry is marked connected.
            if (this.DevConnState == DeviceConnectionState.Connected || this.DevConnState == DeviceConnectionState.Unknown)
                this.Disconnect();

            this.DevConnState = DeviceConnectionState.Connecting;

            // The call blocks, so DevConnState stays Connecting until it returns.
            if (CoreController.GetInstance().Connect(this.SelectedDevice))
            {
                this.DevConnState = DeviceConnectionState.Connected;
                this.SelectedDevice.IsConnected = true;
                // Reading motion settings is issued before reading G-code; both go through
                // commands on the GCodeViewModel resolved from SimpleIoc.
                SimpleIoc.Default.GetInstance<GCodeViewModel>().ReadMotionSettingsFromDeviceCommand.Execute(null);
                SimpleIoc.Default.GetInstance<GCodeViewModel>().ReadGCodeFromDeviceCommand.Execute(null);
                return;
            }

            // Any failed connect ends in Unknown rather than Disconnected.
            this.DevConnState = DeviceConnectionState.Unknown;
        }

        /// <summary>
        /// Disconnects the specified target.
        /// </summary>
        private void Disconnect()
        {
            // Finds the connected device by its flag rather than by SelectedDevice, because the
            // selection may have moved since connecting.
            ObservableDevDescr dev = this.availableDevices.FirstOrDefault(d => d.IsConnected);
            // With nothing connected, DevConnState is left unchanged.
            if (dev == null)
                return;

            this.DevConnState = DeviceConnectionState.Disconnecting;
            CoreController.GetInstance().Disconnect();
            this.DevConnState = DeviceConnectionState.Disconnected;

            // The flag is cleared only after the controller disconnect returns.
            dev.IsConnected = false;
        }

        private void GetAvailableDevices()
        {
            // When the list already exists, it is emptied and the same view is reused, so bindings
            // to AvailableDevicesView stay valid.
            if (this.availableDevices != null)
            {
                this.availableDevices.Clear();
                DispatcherHelper.CheckBeginInvokeOnUI(this.availableDevicesView.Refresh);
                return;
            }

            this.availableDevices = new List<ObservableDevDescr>();
            var source = new CollectionViewSource {Source = this.availableDevices};
            // The view is held in a field, so the CollectionViewSource is not needed after this
            // point.
            this.availableDevicesView = source.View;

            this.availableDevicesView.CurrentChanged += this.AvailableDevicesViewOnSelectionChanged;
            this.availableDevicesView.Refresh();
        }

        private void AvailableDevicesViewOnSelectionChanged(object sender, EventArgs eventArgs)
        {
            // CurrentItem is null when the view has no current position, so SelectedDevice becomes
            // null in that case.
            ObservableDevDescr dev = ((ICollectionView)sender).CurrentItem as ObservableDevDescr;
            this.SelectedDevice = dev;
        }

        /// <summary>
        /// Connects the command can execute.
        /// </summary>
        /// <returns><see langword="true" /> if the connect command can execute, otherwise <see langword="false"/>.</returns>
        private bool ConnectCommandCanExecute()
        {
            // Connect stays enabled regardless of whether a device is selected; Connect itself
            // returns when SelectedDevice is null.
            return !this.stateViewModel.DeviceIsBusy;
        }

        /// <summary>
        /// Disconnects the command can execute.
        /// </summary>
        /// <returns><see langword="true" /> if the disconnect command can execute, otherwise <see langword="false"/>.</returns>
        private bool DisconnectCommandCanExecute()
        {
            // Enabled whenever a device is selected, even if nothing is connected; Disconnect then
            // returns without changing state.
            return this.SelectedDevice != null;
        }
    }
}
