/*
 * Turns main-window and text-box events, bound as commands, into focus handling and text
 * validation. Each command is built on first read and wraps one handler method. Loading reads the
 * window's default focus element and brings the window forward. Deactivation saves the focused
 * element and raises LostFocus on it. Reactivation raises GotFocus on that saved element, or
 * focuses the default element if none was saved. Text boxes validate on every change and hand
 * their text to UiHelper.UpdateTextSource on lost focus or Enter, and the false result of that
 * call decides the fallback.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using PLC00xG2_Configurator.Infrastructure;
using PLC00xG2_Configurator.Helpers;
using NLog;
using PLC00xG2_Configurator.View;

namespace PLC00xG2_Configurator.ViewModel
{
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Element read from the window's DefaultFocusedElementProperty at load; it is focused on
        /// activation only when no element was saved at deactivation.
        /// </summary>
        FrameworkElement _storedFocus = null;
        /// <summary>
        /// Element that held focus when the window was deactivated; the next activation uses it and
        /// clears it.
        /// </summary>
        IInputElement _storedMousefocus = null;

        // LOCATION CHANGED
        void MainWindowLocationChangedExecute()
        {
            // Trace Information
            LogManager.GetCurrentClassLogger().Trace("Executing 'MainWindowLocationChangedExecute'");
        }

        // CLOSE MAIN WINDOW
        void MainWindowCloseExecute()
        {
            LogManager.GetCurrentClassLogger().Debug("Executing 'MainWindowCloseExecute'");
        }

        // OPEN SETTINGS
        void OpenSettingsExecute()
        {
            LogManager.GetCurrentClassLogger().Debug("Executing 'OpenSettingsExecute'");
        }

        private ICommand _MainWindowLoadedCommand;
        public ICommand MainWindowLoadedCommand
        {
            get
            {
                // The command is created once and the same instance is returned on every later
                // read; the other command properties follow this pattern.
                return _MainWindowLoadedCommand ?? (_MainWindowLoadedCommand = new RelayCommand<RoutedEventArgs>(MainWindowLoadedExecute));
            }
        }
        private ICommand _MainWindowActivatedCommand;
        public ICommand MainWindowActivatedCommand
        {
            get
            {
                return _MainWindowActivatedCommand ?? (_MainWindowActivatedCommand = new RelayCommand(MainWindowActivatedExecute));
            }
        }
        private ICommand _MainWindowDeactivatedCommand;
        public ICommand MainWindowDeactivatedCommand
        {
            get
            {
                return _MainWindowDeactivatedCommand ?? (_MainWindowDeactivatedCommand = new RelayCommand(MainWindowDeactivatedExecute));
            }
        }
        private ICommand _MainWindowLocationChangedCommand;
        public ICommand MainWindowLocationChangedCommand
        {
            get
            {
                return _MainWindowLocationChangedCommand ?? (_MainWindowLocationChangedCommand = new RelayCommand(MainWindowLocationChangedExecute));
            }
        }
        private ICommand _MainWindowCloseCommand;
        public ICommand MainWindowCloseCommand
        {
            get
            {
                return _MainWindowCloseCommand ?? (_MainWindowCloseCommand = new RelayCommand(MainWindowCloseExecute));
            }
        }
        private ICommand _OpenSettingsCommand;
        public ICommand OpenSettingsCommand
        {
            get
            {
                return _OpenSettingsCommand ?? (_OpenSettingsCommand = new RelayCommand(OpenSettingsExecute));
            }
        }
        private ICommand _ControlGotFocusCommand;
        public ICommand ControlGotFocusCommand
        {
            get
            {
                return _ControlGotFocusCommand ?? (_ControlGotFocusCommand = new RelayCommand(ControlGotFocusExecute));
            }
        }
        private ICommand _TextBoxTextChangedCommand;
        public ICommand TextBoxTextChangedCommand
        {
            get
            {
                // The command parameter is the event args, and the handler reads the TextBox from
                // their Source.
                return _TextBoxTextChangedCommand ?? (_TextBoxTextChangedCommand = new RelayCommand<RoutedEventArgs>(TextBoxTextChangedExecute));
            }
        }
        private ICommand _ControlLostFocusCommand;
        public ICommand ControlLostFocusCommand
        {
            get
            {
                return _ControlLostFocusCommand ?? (_ControlLostFocusCommand = new RelayCommand<RoutedEventArgs>(ControlLostFocusExecute));
            }
        }
        private ICommand _TextBoxValueEnteredCommand;
        public ICommand TextBoxValueEnteredCommand
        {
            get
            {
                // The command parameter here is the TextBox itself, not event args.
                return _TextBoxValueEnteredCommand ?? (_TextBoxValueEnteredCommand = new RelayCommand<TextBox>(TextBoxValueEnteredExecute));
            }
        }
        private ICommand _TextEditorTextChangedCommand;
        public ICommand TextEditorTextChangedCommand
        {
            get
            {
                return _TextEditorTextChangedCommand ?? (_TextEditorTextChangedCommand = new RelayCommand<object>(TextEditorTextChangedExecute));
            }
        }
        void MainWindowLoadedExecute(RoutedEventArgs d)
        {
            // Trace Information
            LogManager.GetCurrentClassLogger().Trace("Executing 'MainWindowLoadedExecute'");

            var w = d.Source as Window;
            // Keeps the window's default focus element so later activations can return focus to
            // it.
            _storedFocus = w.GetValue(Attachable_Properties.DefaultFocusedElementProperty) as FrameworkElement;

            if (w != null)
            {
                w.Activate();
                // Setting Topmost to true and then back to false lifts the window above others
                // once without leaving it always on top.
                w.Topmost = true;
                w.Topmost = false;
                w.Focus();
            }
        }

        void MainWindowActivatedExecute()
        {
            // Trace Information
            LogManager.GetCurrentClassLogger().Trace("Executing 'MainWindowActivatedExecute'");

            // A saved element takes precedence, and GotFocus is raised on it to pair with the
            // LostFocus raised at deactivation. Clearing it means the next activation falls back
            // to _storedFocus unless another deactivation saves an element.
            if (_storedMousefocus != null)
            {
                _storedMousefocus.RaiseEvent(new RoutedEventArgs(UIElement.GotFocusEvent));
                _storedMousefocus = null;
            }
            else
            {
                if (_storedFocus != null)
                    _storedFocus.Focus();
            }
        }
        void ControlGotFocusExecute()
        {
        }
        void MainWindowDeactivatedExecute()
        {
            // Trace Information
            LogManager.GetCurrentClassLogger().Trace("Executing 'MainWindowDeactivedExecute'");

            // Takes the logical focus of the main window's focus scope, then raises a LostFocus
            // event on that element so lost-focus handlers run when the user switches away.
            _storedMousefocus = FocusManager.GetFocusedElement(Application.Current.MainWindow);
            if (_storedMousefocus != null)
                _storedMousefocus.RaiseEvent(new RoutedEventArgs(UIElement.LostFocusEvent));
        }

        void TextBoxTextChangedExecute(RoutedEventArgs e)
        {
            var d = e.Source as TextBox;
            System.Windows.Data.BindingExpression be = d.GetBindingExpression(TextBox.TextProperty);
            // Runs the binding's validation rules on the current text without writing to the
            // source, so errors show while the user types.
            be.ValidateWithoutUpdate();
        }

        void ControlLostFocusExecute(RoutedEventArgs e)
        {
            // Only text boxes are checked; other controls losing focus are ignored.
            if (e.Source is TextBox)
            {
                ValidateAndUpdateTextBox(e.Source);
            }
        }
        void TextBoxValueEnteredExecute(TextBox d)
        {
            if (!UiHelper.UpdateTextSource(d))
            {
                // When the update is rejected, all text is selected so the user can retype.
                // BeginInvoke queues the selection on the dispatcher to run after the current
                // input handling.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => d.SelectAll()), new object[0]);
            }
            else
            {
                bool focusMoved = false;
                // On success, focus moves to the preferred element, or to the default element if
                // the preferred one did not take focus.
                UiHelper.FocusPreferredElement(d, out focusMoved);
                if (!focusMoved)
                    UiHelper.FocusDefaultElement(d, out focusMoved);
            }
        }
        void TextEditorTextChangedExecute(object d)
        {
        }
        /// <summary>
        /// Returns true when UiHelper.UpdateTextSource accepts the box's text. Otherwise
        /// UpdateTarget reloads the displayed text from the bound source, dropping the rejected
        /// entry, and the method returns false. Input that is not a TextBox also returns false.
        /// </summary>
        public bool ValidateAndUpdateTextBox(Object tb)
        {
            TextBox tb2 = tb as TextBox;
            if (tb2 != null)
            {
                if (UiHelper.UpdateTextSource(tb2))
                    return true;

                System.Windows.Data.BindingExpression be =
                    tb2.GetBindingExpression(TextBox.TextProperty);
                be.UpdateTarget();
            }
            return false;
        }
        public void MainWindowClosing(Object sender, CancelEventArgs e)
        {
            MainWindow window = sender as MainWindow;
            // A window that closes while minimized is first set back to Normal state.
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
        }
    }
}
