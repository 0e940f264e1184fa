/*
 * Runs a single coordinator between a serial port watcher and the UI layer. Start creates the
 * ConnectionService and subscribes to its discovery and port-change events, so it must run before
 * Activate, Connect, Disconnect or AttachProvider can do useful work. Discovered UART descriptors
 * are kept in a list and passed on as device-connected events; a port-change whose name matches a
 * listed device raises device-disconnected and drops that device. After a successful Connect,
 * received text is wrapped in a ControlAction and pushed to listeners, and ControlActionDone from
 * attached providers writes the action's SData back to the port. MainWindowClosed tears down the
 * watcher and shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceConfigurator.Controls;
using PLC00xG2_Configurator.Models;
using PLC00xG2_Configurator.ViewModels;
using PlcConfigurator;
using ZennoRix.Devices;

namespace PLC00xG2_Configurator.Core
{
  internal sealed class CoreController
  {
    /// <summary>
    /// Lazy with a factory and no mode argument uses thread-safe initialization, so concurrent
    /// first calls to GetInstance still build only one controller.
    /// </summary>
    private static readonly Lazy<CoreController> instance = new Lazy<CoreController>(() => new CoreController());
    private EventHandler<TEventArgs<DevDescr>> deviceConnected;
    private EventHandler<TEventArgs<DevDescr>> deviceDisconnected;
    private EventHandler<TEventArgs<ControlAction>> controlActionUpdated;
    /// <summary>
    /// Holds one handler, set by Start, rather than a list of subscribers. Keeping the same
    /// delegate instance lets DetachProvider remove exactly what AttachProvider added.
    /// </summary>
    private EventHandler<TEventArgs<ControlAction>> controlActionDone;
    /// <summary>
    /// Never reset, so Start can succeed only once per process, even after MainWindowClosed.
    /// </summary>
    private bool isStarted;
    private ConnectionService portWatcher;
    /// <summary>
    /// Stays null until Start, which is why HandleDeviceRemoved checks for null.
    /// </summary>
    private List<UARTDevDescr> devices;

    public static CoreController GetInstance() => CoreController.instance.Value;

    private CoreController()
    {
    }

    /// <summary>
    /// Adds the handler without a lock. The loop reads the field, builds a new combined delegate,
    /// and swaps it in only if the field still holds the value read. If another thread changed the
    /// field first, CompareExchange returns that newer value and the loop retries with it.
    /// </summary>
    public void AddPlcDeviceDetectedHandler(EventHandler<TEventArgs<DevDescr>> value)
    {
      EventHandler<TEventArgs<DevDescr>> eventHandler = this.deviceConnected;
      EventHandler<TEventArgs<DevDescr>> comparand;
      do
      {
        comparand = eventHandler;
        EventHandler<TEventArgs<DevDescr>> eventHandler2 = (EventHandler<TEventArgs<DevDescr>>) Delegate.Combine(comparand, value);
        eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<TEventArgs<DevDescr>>>(ref this.deviceConnected, eventHandler2, comparand);
      }
      while (eventHandler != comparand);
    }

    /// <summary>
    /// Uses the same retry loop as the add. If the handler is not present, Delegate.Remove returns
    /// the list unchanged and the swap succeeds with no effect. Removing the last handler leaves
    /// the field null.
    /// </summary>
    public void RemovePlcDeviceDetectedHandler(EventHandler<TEventArgs<DevDescr>> value)
    {
      EventHandler<TEventArgs<DevDescr>> eventHandler = this.deviceConnected;
      EventHandler<TEventArgs<DevDescr>> comparand;
      do
      {
        comparand = eventHandler;
        EventHandler<TEventArgs<DevDescr>> eventHandler2 = (EventHandler<TEventArgs<DevDescr>>) Delegate.Remove(comparand, value);
        eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<TEventArgs<DevDescr>>>(ref this.deviceConnected, eventHandler2, comparand);
      }
      while (eventHandler != comparand);
    }

    private void RaiseDeviceConnected(DevDescr d)
    {
      // Raise reads the handler field once, so another thread removing the last handler cannot
      // make the call get null.
      this.deviceConnected.Raise(this, new TEventArgs<DevDescr>(d));
    }

    /// <summary>
    /// Uses the same lock-free add as the detected handler, but on the disconnected field.
    /// </summary>
    public void AddPlcDeviceLostHandler(EventHandler<TEventArgs<DevDescr>> value)
    {
      EventHandler<TEventArgs<DevDescr>> eventHandler = this.deviceDisconnected;
      EventHandler<TEventArgs<DevDescr>> comparand;
      do
      {
        comparand = eventHandler;
        EventHandler<TEventArgs<DevDescr>> eventHandler2 = (EventHandler<TEventArgs<DevDescr>>) Delegate.Combine(comparand, value);
        eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<TEventArgs<DevDescr>>>(ref this.deviceDisconnected, eventHandler2, comparand);
      }
      while (eventHandler != comparand);
    }

    public void RemovePlcDeviceLostHandler(EventHandler<TEventArgs<DevDescr>> value)
    {
      EventHandler<TEventArgs<DevDescr>> eventHandler = this.deviceDisconnected;
      EventHandler<TEventArgs<DevDescr>> comparand;
      do
      {
        comparand = eventHandler;
        EventHandler<TEventArgs<DevDescr>> eventHandler2 = (EventHandler<TEventArgs<DevDescr>>) Delegate.Remove(comparand, value);
        eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<TEventArgs<DevDescr>>>(ref this.deviceDisconnected, eventHandler2, comparand);
      }
      while (eventHandler != comparand);
    }

    private void RaiseDeviceDisconnected(DevDescr d)
    {
      this.deviceDisconnected.Raise(this, new TEventArgs<DevDescr>(d));
    }

    /// <summary>
    /// Uses the same lock-free add, on the field that receives ControlActions built from port data.
    /// </summary>
    public void AddControlActionUpdatedHandler(EventHandler<TEventArgs<ControlAction>> value)
    {
      EventHandler<TEventArgs<ControlAction>> eventHandler = this.controlActionUpdated;
      EventHandler<TEventArgs<ControlAction>> comparand;
      do
      {
        comparand = eventHandler;
        EventHandler<TEventArgs<ControlAction>> eventHandler2 = (EventHandler<TEventArgs<ControlAction>>) Delegate.Combine(comparand, value);
        eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<TEventArgs<ControlAction>>>(ref this.controlActionUpdated, eventHandler2, comparand);
      }
      while (eventHandler != comparand);
    }

    public void RemoveControlActionUpdatedHandler(EventHandler<TEventArgs<ControlAction>> value)
    {
      EventHandler<TEventArgs<ControlAction>> eventHandler = this.controlActionUpdated;
      EventHandler<TEventArgs<ControlAction>> comparand;
      do
      {
        comparand = eventHandler;
        EventHandler<TEventArgs<ControlAction>> eventHandler2 = (EventHandler<TEventArgs<ControlAction>>) Delegate.Remove(comparand, value);
        eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<TEventArgs<ControlAction>>>(ref this.controlActionUpdated, eventHandler2, comparand);
      }
      while (eventHandler != comparand);
    }

    private void RaiseControlActionUpdated(ControlAction d)
    {
      this.controlActionUpdated.Raise(this, new TEventArgs<ControlAction>(d));
    }

    /// <summary>
    /// Returns null before Start, so attach and detach calls made earlier pass null and change
    /// nothing.
    /// </summary>
    public EventHandler<TEventArgs<ControlAction>> GetControlActionDone() => this.controlActionDone;

    private void SetControlActionDone(EventHandler<TEventArgs<ControlAction>> value) => this.controlActionDone = value;

    /// <summary>
    /// Sends a finished action's SData string to the open port. After MainWindowClosed clears the
    /// watcher, calls return without writing.
    /// </summary>
    private void HandleControlActionDone(
      object d,
      TEventArgs<ControlAction> e)
    {
      if (e == null || this.portWatcher == null)
        return;
      this.portWatcher.Write(e.Data.SData);
    }

    private void HandleDeviceArrived(object d, TEventArgs<DevDescr> e)
    {
      UARTDevDescr data;
      // The type check skips descriptors that are not UART ones. Contains avoids adding the same
      // device twice when the watcher reports it again; it uses UARTDevDescr equality, which
      // compares type, serial and port.
      if ((data = e.Data as UARTDevDescr) == null || this.devices.Contains(data))
        return;
      this.devices.Add(data);
      // Logs the device's full description and its port name at debug level.
      Beldalio_LogManager.Log(string.Format(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(8268), data.FullDescription + MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(3100) + data.PortName), Beldalio_LogManager.log_level.log_debug, "");
      this.RaiseDeviceConnected(data);
    }

    /// <summary>
    /// A port-change event carries only a port name, and only a name matching a listed device
    /// counts as a removal. For example, with devices on COM3 and COM5, the event "COM5" removes
    /// the second entry, while "COM7" matches nothing and returns. The match uses string.Equals,
    /// which is ordinal and case-sensitive.
    /// </summary>
    private void HandleDeviceRemoved(object d, TEventArgs<string> e)
    {
      if (this.devices == null)
        return;
      UARTDevDescr data = this.devices.FirstOrDefault(device => device.PortName.Equals(e.Data));
      if (data == null)
        return;
      // The event is raised before the Remove call, so handlers run while the descriptor is still
      // in the list.
      this.RaiseDeviceDisconnected(data);
      this.devices.Remove(data);
      Beldalio_LogManager.Log(string.Format(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(8338), data.FullDescription + MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(3100) + data.PortName), Beldalio_LogManager.log_level.log_debug, "");
    }

    /// <summary>
    /// Wraps each received string in a new ControlAction and forwards it to every listener added
    /// through AttachListener.
    /// </summary>
    private void HandleDataReceived(object d, TEventArgs<string> e) => this.RaiseControlActionUpdated(new ControlAction(e.Data));

    /// <summary>
    /// Subscribes to the watcher here but leaves its serial port initialization to Activate, so
    /// callers must call Start and then Activate.
    /// </summary>
    public void Start()
    {
      if (this.isStarted)
        throw new InvalidOperationException(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(8404));
      this.portWatcher = new ConnectionService();
      this.portWatcher.OnDeviceDiscovered += new EventHandler<TEventArgs<DevDescr>>(this.HandleDeviceArrived);
      this.portWatcher.OnPortChanged += new EventHandler<TEventArgs<string>>(this.HandleDeviceRemoved);
      this.SetControlActionDone(new EventHandler<TEventArgs<ControlAction>>(this.HandleControlActionDone));
      this.devices = new List<UARTDevDescr>();
      this.isStarted = true;
    }

    /// <summary>
    /// Called before Start, or after MainWindowClosed, this throws NullReferenceException because
    /// the watcher is null.
    /// </summary>
    public void Activate() => this.portWatcher.InitializeSerialPortService();

    public void AttachProvider(IControlActionNotifier d)
    {
      if (d == null)
        return;
      // Wires the stored done handler to the given source. If start has not run yet, the getter
      // returns null and nothing is attached. DetachProvider uses the same stored delegate, so
      // it removes the one added here.
      d.ControlActionDone += this.GetControlActionDone();
    }

    public void DetachProvider(IControlActionNotifier d)
    {
      if (d == null)
        return;
      d.ControlActionDone -= this.GetControlActionDone();
    }

    /// <summary>
    /// Adds the listener with the lock-free loop. Attaching the same listener twice means it is
    /// called twice for each ControlAction, and a single DetachListener removes only one copy.
    /// </summary>
    public void AttachListener(IControlActionUpdateHandler d)
    {
      if (d == null)
        return;
      this.AddControlActionUpdatedHandler(d.ControlActionUpdatedEventHandler);
    }

    public void DetachListener(IControlActionUpdateHandler d)
    {
      if (d == null)
        return;
      this.RemoveControlActionUpdatedHandler(d.ControlActionUpdatedEventHandler);
    }

    /// <summary>
    /// A null descriptor returns false without touching the watcher. A failed Connect leaves the
    /// data subscription as it was.
    /// </summary>
    public bool Connect(UARTDevDescr d)
    {
      bool flag;
      if (d != null)
      {
        flag = this.portWatcher.Connect(d.PortName);
        if (flag)
        {
          // Removing before adding keeps exactly one HandleDataReceived subscription across
          // repeated successful connects. Delegates for the same method on the same target compare
          // equal, so the removal matches the earlier add.
          this.portWatcher.OnDataReceived -= new EventHandler<TEventArgs<string>>(this.HandleDataReceived);
          this.portWatcher.OnDataReceived += new EventHandler<TEventArgs<string>>(this.HandleDataReceived);
        }
      }
      else
        flag = false;
      return flag;
    }

    public void Disconnect()
    {
      // Stops forwarding received data first, then closes the port.
      this.portWatcher.OnDataReceived -= new EventHandler<TEventArgs<string>>(this.HandleDataReceived);
      this.portWatcher.Disconnect();
    }

    public void MainWindowClosed(object d, EventArgs e)
    {
      if (this.portWatcher != null)
      {
        // Unregisters the port events and disconnects before detaching the controller's own
        // handlers.
        this.portWatcher.HaveSerialPortUnregisterEvents();
        this.portWatcher.Disconnect();
        this.portWatcher.OnDataReceived -= new EventHandler<TEventArgs<string>>(this.HandleDataReceived);
        this.portWatcher.OnDeviceDiscovered -= new EventHandler<TEventArgs<DevDescr>>(this.HandleDeviceArrived);
        this.portWatcher.OnPortChanged -= new EventHandler<TEventArgs<string>>(this.HandleDeviceRemoved);
        // Clearing the field makes a second call skip the teardown. It also makes
        // HandleControlActionDone ignore commands that arrive after exit. Activate, Connect or
        // Disconnect called after this point would fail on the null watcher.
        this.portWatcher = null;
      }
      // If Shutdown throws, for example because Application.Current is null, the error is logged
      // and the process is killed so it does not stay running after the window has closed.
      try
      {
        Beldalio_LogManager.Log(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(392), Beldalio_LogManager.log_level.log_info, "");
        System.Windows.Application.Current.Shutdown();
      }
      catch (Exception ex)
      {
        Beldalio_LogManager.LogException(ex, Beldalio_LogManager.log_level.Error, "");
        System.Diagnostics.Process.GetCurrentProcess().Kill();
      }
    }
  }
}
