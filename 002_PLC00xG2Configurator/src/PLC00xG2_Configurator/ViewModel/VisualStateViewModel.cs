/*
 * Holds layout values and device state for WPF bindings and a command that moves keyboard focus to
 * a clicked element. Each setter notifies only when the value actually changes: a difference above
 * 0.001 for doubles, or any change for flags. The DPI scale setters also notify the minimum main
 * window size derived from them. The constructor writes font and margin sizes straight into their
 * fields and sets device changes to forbidden.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;

namespace PLC00xG2_Configurator.ViewModel
{
    /// <summary>
    /// Sichtbarkeit von Buttons und Maskierungen
    /// Visual state of Buttons and Masking
    /// </summary>
    public class VisualStateViewModel : ViewModelBase
    {
        public VisualStateViewModel()
        {
            DetermineFontAndMarginSize();
        }

        private double _dpiScaleX;
        public double DPIScaleX
        {
            get { return _dpiScaleX; }
            set
            {
                // Writes and notifies only when the change exceeds 0.001, so float noise causes no
                // rebinding; MinMainWindowWidth is also notified because it is computed from this
                // scale.
                if (Math.Abs(_dpiScaleX - value) > 0.001)
                {
                    _dpiScaleX = value;
                    RaisePropertyChanged(() => DPIScaleX);
                    RaisePropertyChanged(() => MinMainWindowWidth);
                }
            }
        }
        private double _dpiScaleY;
        public double DPIScaleY
        {
            get { return _dpiScaleY; }
            set
            {
                if (Math.Abs(_dpiScaleY - value) > 0.001)
                {
                    _dpiScaleY = value;
                    RaisePropertyChanged(() => DPIScaleY);
                    RaisePropertyChanged(() => MinMainWindowHeight);
                }
            }
        }
        public double MinMainWindowHeight
        {
            // Derived from the scale: DPIScaleY 1.5 gives 975. The scale starts at 0, so this
            // reads 0 until DPIScaleY is set.
            get { return 650.0 * _dpiScaleY; }
            // The assigned value is discarded; setting this only re-raises the notification, and
            // the height still comes from DPIScaleY.
            set { RaisePropertyChanged(() => MinMainWindowHeight); }
        }
        public double MinMainWindowWidth
        {
            // For example, DPIScaleX 1.25 gives 1250.
            get { return 1000.0 * _dpiScaleX; }
            set { RaisePropertyChanged(() => MinMainWindowWidth); }
        }
        private double _fontSize;
        public double FontSize
        {
            get { return _fontSize; }
            set 
            { 
                if (Math.Abs(_fontSize - value) > 0.001)
                {
                    _fontSize = value; 
                    RaisePropertyChanged(() => FontSize); 
                }
            }
        }
        private double _marginsize;
        public double MarginSize
        {
            get { return _marginsize; }
            set 
            { 
                if (Math.Abs(_marginsize - value) > 0.001)
                {
                    _marginsize = value; 
                    RaisePropertyChanged(() => MarginSize); 
                }
            }
        }
        private bool _DeviceChangeForbidden;
        public bool DeviceChangeForbidden
        {
            get { return _DeviceChangeForbidden; }
            set 
            {
                if (_DeviceChangeForbidden != value)
                {
                    _DeviceChangeForbidden = value; 
                    RaisePropertyChanged(() => DeviceChangeForbidden); 
                }
            }
        }
        private bool _DeviceIsBusy;
        public bool DeviceIsBusy
        {
            get { return _DeviceIsBusy; }
            set 
            {
                if (_DeviceIsBusy != value)
                {
                    _DeviceIsBusy = value; 
                    RaisePropertyChanged(() => DeviceIsBusy); 
                }
            }
        }

        private void DetermineFontAndMarginSize()
        {
            // Writing the fields skips change notifications; the flag is set through its property,
            // which notifies because it changes from false.
            _fontSize = 15.0;
            _marginsize = 8.0;
            DeviceChangeForbidden = true;
        }


        private ICommand _HandleBackgroundMouseDownCommand;
        public ICommand HandleBackgroundMouseDownCommand
        {
            // Created on first read and cached, so bindings share one command instance.
            get { return _HandleBackgroundMouseDownCommand ?? (_HandleBackgroundMouseDownCommand = new RelayCommand<object>(HandleBackgroundMouseDown)); }
        }

        void HandleBackgroundMouseDown(object param)
        {
            // A null or non-FrameworkElement parameter does nothing, and focus is requested only
            // if the element accepts focus.
            var dc = param as FrameworkElement;
            if (dc != null)
                if (dc.Focusable)
                    dc.Focus();
        }
    }
}
