/*
 * Edits a numbered GCode program and a set of motion settings, and exchanges both with a device by
 * raising ControlActionDone with command strings built from Constants.MessageSchema(). Device
 * replies come back through HandleControlUpdated. Reading resets the device-side state and sends
 * one request per slot, spaced by Constants.ReadDelay. Each reply is parsed by resource-defined
 * regexes into StepsPer, Velocity, Accel, Axis or a slot of _deviceGCodeStringList, whose slots
 * are rejoined into DeviceGCodeStrings. Gaps in the slot numbers are kept in OnLostItemsSet and
 * requested again once the last slot arrives. Writing splits EditorGCodeStrings into exactly
 * Constants.MaxValueOfONSetting lines, sends each with Constants.WriteDelay between them and then
 * reads the program back.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using PLC00xG2_Configurator.Models;
using PLC00xG2_Configurator.Enums;
using PLC00xG2_Configurator.ViewModels;
using PLC00xG2_Configurator.Logging;
using PLC00xG2_Configurator.Helpers;
using PLC00xG2_Configurator.Common;
using System.Diagnostics.CodeAnalysis;
using LogLevel = PLC00xG2_Configurator.Logging.Logger.LogLevel;

namespace PLC00xG2_Configurator.ViewModel
{
    /// <summary>
    /// Outgoing commands leave only through ControlActionDone, and incoming replies enter only
    /// through the delegate held in ControlActionUpdatedEventHandler; no method here writes to a
    /// port directly.
    /// </summary>
    public class GCodeViewModel : ViewModelBase, IControlActionNotifier, IControlActionUpdateHandler
    {

        #region Events
        /// <summary>
        /// Each command string is wrapped in a ControlAction and passed as the event data; whoever
        /// subscribes is responsible for sending it.
        /// </summary>
        public event EventHandler<TEventArgs<ControlAction>> ControlActionDone;
        /// <summary>
        /// Set once in the constructor to HandleControlUpdated so the side that receives device
        /// replies can invoke it; the private setter keeps other code from replacing it.
        /// </summary>
        public EventHandler<TEventArgs<ControlAction>> ControlActionUpdatedEventHandler { get; private set; }
        #endregion

        #region Methods

        /// <summary>
        /// With no subscriber the command is dropped, and nothing reports that it was not sent.
        /// </summary>
        protected void RaiseControlActionDone(ControlAction action)
        {
            if (ControlActionDone != null)
            {
                ControlActionDone(this, new TEventArgs<ControlAction>(action));
            }
        }

        /// <summary>
        /// Runs every regex over the whole reply in a fixed order (steps, velocity, acceleration,
        /// axis, program line), so one reply may update several values. A reply with empty SData is
        /// ignored. Any exception from parsing or from the property setters is logged and
        /// swallowed, so one bad reply does not stop later ones from being handled.
        /// </summary>
        protected void HandleControlUpdated(object sender, TEventArgs<ControlAction> e)
        {
            if (string.IsNullOrEmpty(e.Data.SData))
            {
                return;
            }
            var action = e.Data.SData;
            // Parse and translate control responses to UI updates
            try
            {
                // Matches returns every occurrence; when several are found, each overwrites the
                // same property, so the last one processed wins.
                var matches = _regExReadMotionSettingsSteps.Matches(action);
                if (matches.Count > 0)
                {
                    foreach (Match match in matches)
                    {
                        Logger.LogAndShowOnStatusBar(String.Format(Properties.Resources.GCodeViewModel_HandleControlUpdated_, match.Value), LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                        // Group 2 holds the numeric value; if it cannot be parsed,
                        // Constants.MinStepsPer is used, so a bad reply sets the minimum rather
                        // than keeping the old value.
                        StepsPer = UiHelper.ParseInt(match.Groups[2].Value, Constants.MinStepsPer);
                        Logger.LogAndShowOnStatusBar(string.Format(Properties.Resources.GCodeViewModel_HandleControlUpdated_10, _stepsPer), LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                    }
                }
                matches = _regExReadMotionSettingsVel.Matches(action);
                if (matches.Count > 0)
                {
                    foreach (Match match in matches)
                    {
                        Logger.LogAndShowOnStatusBar(String.Format(Properties.Resources.GCodeViewModel_HandleControlUpdated_11, match.Value), LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                        // Same fallback rule as steps: an unparsable value becomes
                        // Constants.MinVelocity.
                        Velocity = UiHelper.ParseInt(match.Groups[2].Value, Constants.MinVelocity);
                        Logger.LogAndShowOnStatusBar(string.Format(Properties.Resources.GCodeViewModel_HandleControlUpdated_12, _velocity), LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                    }
                }
                matches = _regExReadMotionSettingsAccel.Matches(action);
                if (matches.Count > 0)
                {
                    foreach (Match match in matches)
                    {
                        Logger.LogAndShowOnStatusBar(String.Format(Properties.Resources.GCodeViewModel_HandleControlUpdated_3, match.Value), LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                        // An unparsable value becomes Constants.MinAccel.
                        Accel = UiHelper.ParseInt(match.Groups[2].Value, Constants.MinAccel);
                        Logger.LogAndShowOnStatusBar(string.Format(Properties.Resources.GCodeViewModel_HandleControlUpdated_13, _accel), LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                    }
                }
                // Axis is parsed after steps, velocity and acceleration. When those came in the
                // same reply, a write-back triggered below therefore sends the values just read
                // rather than older ones.
                matches = _regExReadMotionSettingsAxis.Matches(action);
                if (matches.Count > 0)
                {
                    foreach (Match match in matches)
                    {
                        Logger.LogAndShowOnStatusBar(String.Format(Properties.Resources.GCodeViewModel_HandleControlUpdated_4, match.Value), LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                        // Axis takes the raw group 2 text with no parsing. The check below is an
                        // ordinal, case-sensitive comparison with Constants.DefaultAxis.
                        Axis = match.Groups[2].Value;
                        Logger.LogAndShowOnStatusBar(string.Format(Properties.Resources.GCodeViewModel_HandleControlUpdated_5, Axis), LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                        // An axis that is empty or differs from Constants.DefaultAxis is replaced
                        // by the default, shown on the screen and written straight back to the
                        // device.
                        if (String.IsNullOrEmpty(Axis) || !Axis.Equals(Constants.DefaultAxis))
                        {
                            Axis = Constants.DefaultAxis;
                            // This runs on whatever thread delivered the reply and blocks it for
                            // Constants.WriteDelay.
                            WriteMotionSettingsToDevice();
                            Logger.LogAndShowOnStatusBar(string.Format(Properties.Resources.GCodeViewModel_HandleControlUpdated_14, Constants.DefaultAxis), LogLevel.Warning, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                        }
                    }
                }
                // Program-line replies. An unparsable slot number becomes -1 and is then
                // range-checked like any other value.
                matches = _regExReadGCodeIndex.Matches(action);
                if (matches.Count > 0)
                {
                    foreach (Match match in matches)
                    {
                        int index;
                        string line;
                        Logger.LogAndShowOnStatusBar(String.Format(Properties.Resources.GCodeViewModel_HandleControlUpdated_6, match.Value), LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                        index = UiHelper.ParseInt(match.Groups[1].Value, -1);

                        // Only numbers inside the slot range change any state; anything else falls
                        // through to the warning in the else branch.
                        if ((index >= Constants.MinValueOfONSetting) && (index <= Constants.MaxValueOfONSetting))
                        {
                            line = match.Groups[2].Value;

                            //detect if lost any response, then try to read it again!!
                            if (OnLostItemsSet.Contains(index))
                            {
                                // Uses the same lock as the snapshot in
                                // ReadAllItemsOfONSettingAgain, so removing a recovered slot does
                                // not collide with that copy being taken.
                                lock (OnLostItemsSet)
                                {
                                    OnLostItemsSet.Remove(index);
                                }
                            }
                            else if (index != (_index + 1))
                            {
                                // Every slot between the last accepted number and this one is
                                // marked lost. Example: _index is 3 and slot 6 arrives, so 4 and 5
                                // are added; when slot 4 later arrives, it is found in the set and
                                // removed. A reply numbered at or below _index adds nothing,
                                // because the loop condition fails at once.
                                for (var i = (_index + 1); i < index; ++i)
                                {
                                    if (!OnLostItemsSet.Contains(i))
                                    {
                                        OnLostItemsSet.Add(i);
                                        Logger.LogAndShowOnStatusBar(string.Format(Properties.Resources.GCodeViewModel_HandleControlUpdated_7, i), LogLevel.Warning, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                                    }
                                }
                            }

                            //if index number is the last index, strip the index marker from the string and flag for it!!
                            if (index == Constants.MaxValueOfONSetting)
                            {
                                // _lastLineReceived stays true only while the most recent accepted
                                // reply was the last slot; any other slot clears it again.
                                _lastLineReceived = true;
                                line = Regex.Replace(line, Properties.Resources.GCodeViewModel_HandleControlUpdated_8, String.Empty);
                            }
                            else
                            {
                                _lastLineReceived = false;
                            }

                            // A repeated reply overwrites the earlier text for its slot. _index
                            // then follows this reply, even when it is a retried slot arriving out
                            // of order.
                            _deviceGCodeStringList[index] = line;
                            _index = index;

                            //update DeviceGCodeStrings
                            StringBuilder workArea = new StringBuilder();
                            // The whole device text is rebuilt from all slots in slot order on
                            // every reply. Stored lines are appended with no separator added. A
                            // slot with no reply yet contributes the
                            // GCodeViewModel_HandleControlUpdated_9 resource instead, which
                            // CopyGCodeToEditor later uses as a split point.
                            for (var i = Constants.MinValueOfONSetting; i <= Constants.MaxValueOfONSetting; ++i)
                            {
                                if (_deviceGCodeStringList.ContainsKey(i))
                                {
                                    workArea.Append(_deviceGCodeStringList[i]);
                                }
                                else
                                {
                                    workArea.Append(Properties.Resources.GCodeViewModel_HandleControlUpdated_9);
                                }
                            }
                            // The setter raises PropertyChanged only when the rebuilt text differs
                            // from the current one.
                            DeviceGCodeStrings = workArea.ToString();

                            // A retry round starts only when the reply just processed was the last
                            // slot and gaps remain. Replies to retried slots set _lastLineReceived
                            // back to false. A slot lost again during a retry therefore stays in
                            // OnLostItemsSet until the last slot is read again.
                            if (_lastLineReceived && OnLostItemsSet.Count > 0)
                            {
                                //stuff for reading lost items of Onxx
                                UiHelper.RunInBackground(() => ReadAllItemsOfONSettingAgain(), null);
                            }
                        }
                        else
                        {
                            // Out-of-range numbers, including the -1 fallback when it is outside
                            // the range, are only logged.
                            Logger.LogAndShowOnStatusBar(string.Format(Properties.Resources.GCodeViewModel_HandleControlUpdated__1__index_is_not_valid_, index), LogLevel.Warning, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                //Catch and log any other error that may have occurred.
                Logger.LogAndShowException(ex, LogLevel.Error, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
            }
        }
        #endregion

        #region fields

        /// <summary>
        /// Patterns come from the application resources. Singleline lets '.' match line breaks, so
        /// one match can span several lines of a reply. The four motion-setting patterns take their
        /// value from group 2; the program-line pattern uses group 1 for the slot number and group
        /// 2 for the text.
        /// </summary>
        private readonly Regex _regExReadMotionSettingsSteps = new Regex(Properties.Resources.GCodeViewModel__regExReadMotionSettingsSteps, RegexOptions.Singleline);
        private readonly Regex _regExReadMotionSettingsAccel = new Regex(Properties.Resources.GCodeViewModel__regExReadMotionSettingsAccel, RegexOptions.Singleline);
        private readonly Regex _regExReadMotionSettingsVel = new Regex(Properties.Resources.GCodeViewModel__regExReadMotionSettingsVel, RegexOptions.Singleline);
        private readonly Regex _regExReadMotionSettingsAxis = new Regex(Properties.Resources.GCodeViewModel__regExReadMotionSettingsAxis, RegexOptions.Singleline);
        private readonly Regex _regExReadGCodeIndex = new Regex(Properties.Resources.GCodeViewModel__regExReadGCodeIndex, RegexOptions.Singleline);

        /// <summary>
        /// Resolved in the constructor. MVM validates a text box before a lost-focus write, and VSM
        /// carries the DeviceIsBusy flag that the device loops set and clear.
        /// </summary>
        private readonly MainWindowViewModel MVM;
        private readonly VisualStateViewModel VSM;
        /// <summary>
        /// Application resource dictionary, read for file dialog filter text and message box
        /// strings.
        /// </summary>
        private readonly ResourceDictionary _resources;

        /// <summary>
        /// The user-editable text; it is what gets written to the device and saved to disk.
        /// </summary>
        private string _editorGCodeStrings;
        /// <summary>
        /// Built only from device replies; the user reaches it in the editor through
        /// CopyGCodeToEditor.
        /// </summary>
        private string _deviceGCodeStrings;

        /// <summary>
        /// Hold the current motion settings, whether typed by the user or parsed from a reply; both
        /// write paths send these values.
        /// </summary>
        private int _stepsPer;
        private int _velocity;
        private int _accel;
        private string _axis;
        /// <summary>
        /// Device program lines keyed by line number, from Constants.MinValueOfONSetting to
        /// Constants.MaxValueOfONSetting.
        /// </summary>
        private readonly Dictionary<int, string> _deviceGCodeStringList;
        /// <summary>
        /// Together with a non-empty OnLostItemsSet, this flag starts a retry round in
        /// HandleControlUpdated.
        /// </summary>
        private bool _lastLineReceived = false;

        /// <summary>
        /// Number of the slot last accepted from the device; gap detection expects the next reply
        /// to be _index + 1. ReadGCodeFromDevice resets it to 0, so slot 1 is expected first.
        /// </summary>
        private int _index = 0;
        /// <summary>
        /// Slot numbers skipped in the reply sequence and not yet received. HandleControlUpdated
        /// adds and removes entries, and ReadAllItemsOfONSettingAgain copies the set under its
        /// lock.
        /// </summary>
        private readonly HashSet<int> OnLostItemsSet;
        #endregion

        #region properties
        /// <summary>
        /// Unlike the other properties here, this one raises PropertyChanged on every set, even
        /// when the text is unchanged.
        /// </summary>
        public string EditorGCodeStrings
        {
            get { return _editorGCodeStrings; }
            set
            {
                _editorGCodeStrings = value;
                base.RaisePropertyChanged(() => EditorGCodeStrings);
            }
        }

        public string DeviceGCodeStrings
        {
            get { return _deviceGCodeStrings; }
            set
            {
                if (_deviceGCodeStrings != value)
                {
                    _deviceGCodeStrings = value;
                    base.RaisePropertyChanged(() => DeviceGCodeStrings);
                }
            }
        }

        /// <summary>
        /// Replies write these properties too, so a value read from the device replaces whatever
        /// the user had typed.
        /// </summary>
        public int StepsPer
        {
            get { return _stepsPer; }
            set
            {
                if (_stepsPer != value)
                {
                    _stepsPer = value;
                    base.RaisePropertyChanged(() => StepsPer);
                }
            }
        }

        public int Velocity
        {
            get { return _velocity; }
            set
            {
                {
                    if (_velocity != value)
                    {
                        _velocity = value;
                        base.RaisePropertyChanged(() => Velocity);
                    }
                }
            }
        }

        public int Accel
        {
            get { return _accel; }
            set
            {
                if (_accel != value)
                {
                    _accel = value;
                    base.RaisePropertyChanged(() => Accel);
                }
            }
        }

        /// <summary>
        /// The static String.Equals accepts null on either side, so replacing null with null raises
        /// nothing.
        /// </summary>
        public string Axis
        {
            get { return _axis; }
            set
            {
                if (!String.Equals(_axis, value))
                {
                    _axis = value;
                    base.RaisePropertyChanged(() => Axis);
                }
            }
        }
        #endregion

        #region command properties
        /// <summary>
        /// Each command is created on first access and then cached. No CanExecute delegate is
        /// given, so RelayCommand reports every command as always executable.
        /// </summary>
        private ICommand _readGCodeFromDeviceCommand;
        public ICommand ReadGCodeFromDeviceCommand
        {
            get
            {
                return _readGCodeFromDeviceCommand
                        ?? (_readGCodeFromDeviceCommand = new RelayCommand(
            () => ReadGCodeFromDevice()));
            }
        }

        private ICommand _readMotionSettingsFromDeviceCommand;
        public ICommand ReadMotionSettingsFromDeviceCommand
        {
            get
            {
                return _readMotionSettingsFromDeviceCommand
                        ?? (_readMotionSettingsFromDeviceCommand = new RelayCommand(
            () => ReadMotionSettingsFromDevice()));
            }
        }

        private ICommand _writeGCodeToDeviceCommand;
        public ICommand WriteGCodeToDeviceCommand
        {
            get
            {
                return _writeGCodeToDeviceCommand
                        ?? (_writeGCodeToDeviceCommand = new RelayCommand(
            () => WriteGCodeToDevice()));
            }
        }

        private ICommand _writeMotionSettingsToDeviceCommand;
        public ICommand WriteMotionSettingsToDeviceCommand
        {
            get
            {
                return _writeMotionSettingsToDeviceCommand
                        ?? (_writeMotionSettingsToDeviceCommand = new RelayCommand(
            () => WriteMotionSettingsToDevice()));
            }
        }

        /// <summary>
        /// Receives the routed event of the control that lost focus; its Source is what MVM
        /// validates.
        /// </summary>
        private ICommand _writeMotionSettingsOnLostFocusCommand;
        public ICommand WriteMotionSettingsOnLostFocusCommand
        {
            get
            {
                return _writeMotionSettingsOnLostFocusCommand
                        ?? (_writeMotionSettingsOnLostFocusCommand = new RelayCommand<RoutedEventArgs>(
            (e) => WriteMotionSettingsOnLostFocus(e)));
            }
        }

        private ICommand _copyGCodeToEditorCommand;
        public ICommand CopyGCodeToEditorCommand
        {
            get
            {
                return _copyGCodeToEditorCommand
                        ?? (_copyGCodeToEditorCommand = new RelayCommand(
            () => CopyGCodeToEditor()));
            }
        }

        private ICommand _loadGCodeFromFileCommand;
        public ICommand LoadGCodeFromFileCommand
        {
            get
            {
                return _loadGCodeFromFileCommand
                        ?? (_loadGCodeFromFileCommand = new RelayCommand(
            () => LoadGCodeFromFile()));
            }
        }

        private ICommand _saveGCodeToFileCommand;
        public ICommand SaveGCodeToFileCommand
        {
            get
            {
                return _saveGCodeToFileCommand
                        ?? (_saveGCodeToFileCommand = new RelayCommand(
            () => SaveGCodeToFile()));
            }
        }
        #endregion //command properties

        #region Constructor

        /// <summary>Initializes a new instance of the GCodeViewModel class.</summary>
        public GCodeViewModel()
        {
            _deviceGCodeStringList = new Dictionary<int, string>();
            OnLostItemsSet = new HashSet<int>();
            //set a few helper variables for focus and navigation and stuff
            MVM = (MainWindowViewModel)((App)Application.Current).MainWindow.DataContext; //main app view model
            VSM = (VisualStateViewModel)((App)Application.Current).Resources["VSM"]; //resource visual state view model
            _resources = Application.Current.Resources;
            // Device replies are processed only after the delivering side attaches this delegate.
            ControlActionUpdatedEventHandler = HandleControlUpdated;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Builds one command from the current field values, raises it, then waits
        /// Constants.WriteDelay so that consecutive writes are spaced apart. Called from its
        /// command and from HandleControlUpdated when the axis is reset, in both cases without the
        /// MVM validation that WriteMotionSettingsOnLostFocus applies.
        /// </summary>
        private void WriteMotionSettingsToDevice()
        {
            // Steps, velocity, acceleration and axis, as WriteMotionSettingsOnLostFocus passes them.
            string cmdString = String.Format(Constants.MessageSchema()[DeviceCommands.WriteMotionSettings], _stepsPer, _velocity, _accel, _axis);
            Logger.LogAndShowOnStatusBar(Properties.Resources.GCodeViewModel_WriteMotionSettingsToDevice_ + cmdString, LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
            RaiseControlActionDone(new ControlAction(cmdString));
            Thread.Sleep(Constants.WriteDelay);
        }

        /// <summary>
        /// Clears all device-side read state before a new read, so gap detection starts afresh and
        /// the device text view is emptied. The requests are sent by ReadAllGCodeItemsFromDevice
        /// through UiHelper.RunInBackground, so this returns before any reply arrives.
        /// </summary>
        private void ReadGCodeFromDevice()
        {
            Logger.LogAndShowOnStatusBar(Properties.Resources.GCodeViewModel_ReadGCodeFromDevice_readGCodeFromDevice_ + EditorGCodeStrings, LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
            _deviceGCodeStringList.Clear();
            OnLostItemsSet.Clear();
            _index = 0;
            _lastLineReceived = false;
            DeviceGCodeStrings = string.Empty;
            UiHelper.RunInBackground(() => ReadAllGCodeItemsFromDevice(), null);

        }

        /// <summary>
        /// Only sends the request; the line itself arrives later through HandleControlUpdated.
        /// </summary>
        private void ReadSpecificGCodeStringFromDevice(int index)
        {
            var cmdString = String.Format(Constants.MessageSchema()[DeviceCommands.ReadGCodeString], index);
            RaiseControlActionDone(new ControlAction(cmdString));
        }

        /// <summary>
        /// The device answer is handled by the motion-setting regexes in HandleControlUpdated.
        /// </summary>
        private void ReadMotionSettingsFromDevice()
        {
            Logger.LogAndShowOnStatusBar(Properties.Resources.GCodeViewModel_ReadMotionSettingsFromDevice_, LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
            RaiseControlActionDone(new ControlAction(Constants.MessageSchema()[DeviceCommands.ReadMotionSettings]));
            // Blocks the calling thread for Constants.ReadDelay after sending.
            Thread.Sleep(Constants.ReadDelay);
        }

        /// <summary>
        /// Sends the editor's GCode to the device
        /// </summary>
        private void WriteGCodeToDevice()
        {
            Logger.LogAndShowOnStatusBar("[m_strTextOnNow2]=" + EditorGCodeStrings, LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
            // Sending is handed to UiHelper.RunInBackground because the write loop sleeps
            // Constants.WriteDelay for every line.
            UiHelper.RunInBackground(() => WriteAllGCodeItemsToDevice(), null);
        }

        private void LoadGCodeFromFile()
        {
            Logger.LogAndShowOnStatusBar(Properties.Resources.GCodeViewModel_LoadGCodeFromFile_, LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".gcode";
            dlg.Filter = getGCodeFilesFilter();
            dlg.RestoreDirectory = true;

            Nullable<bool> result = dlg.ShowDialog();

            // ShowDialog returns null or false when nothing was chosen; only a true result loads a
            // file.
            if (result.HasValue)
            {
                if (result.Value)
                {
                    // The file is read inside UiHelper.RunInBackground; dlg is captured, and its
                    // FileName is read there.
                    UiHelper.RunInBackground(() =>
                    {
                        Logger.LogAndShowOnStatusBar("[_openGCodeFileNameStr]=" + dlg.FileName, LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                        var success = LoadGCodeFileFromDisk(dlg.FileName);
                        Logger.LogAndShowOnStatusBar(Properties.Resources.GCodeViewModel_LoadGCodeFromFile_2 + (success ? Properties.Resources.GCodeViewModel_Result_Success : Properties.Resources.GCodeViewModel_Result_Failure), LogLevel.Debug, "");
                    }, null);
                }
            }
        }

        private void SaveGCodeToFile()
        {
            Logger.LogAndShowOnStatusBar(Properties.Resources.GCodeViewModel_SaveGCodeToFile_, LogLevel.Debug, "");
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            // Presets a suggested file name taken from a resource.
            dlg.FileName = Properties.Resources.GCodeViewModel_SaveGCodeToFile_2;
            dlg.DefaultExt = ".gcode";
            dlg.Filter = getGCodeFilesFilter();

            Nullable<bool> result = dlg.ShowDialog();

            // Only a confirmed dialog saves. The editor text is read when the background work
            // runs, not when the dialog closes.
            if (result.HasValue && result.Value)
            {
                UiHelper.RunInBackground(() =>
                {
                    Logger.LogAndShowOnStatusBar("[_openGCodeFileNameStr]=" + dlg.FileName, LogLevel.Debug, "");
                    var success = WriteGCodeToDisk(dlg.FileName);
                    Logger.LogAndShowOnStatusBar(Properties.Resources.GCodeViewModel_SaveGCodeToFile_3 + (success ? Properties.Resources.GCodeViewModel_Result_Success : Properties.Resources.GCodeViewModel_Result_Failure), LogLevel.Debug, "");
                }, null);
            }
        }

        /// <summary>
        /// Joins two application resources around a separator resource to form the dialog Filter
        /// string. A missing resource yields null and is appended as nothing. The result must
        /// follow the file dialog description|pattern format, or assigning Filter throws.
        /// </summary>
        private string getGCodeFilesFilter()
        {
            StringBuilder sb = new StringBuilder(_resources["Gcode_filesname"] as string);
            sb.Append(Properties.Resources.GCodeViewModel_getGCodeFilesFilter_);
            sb.Append(_resources["itrDescription"] as string);
            return sb.ToString();
        }

        /// <summary>
        /// Returns true when the editor text was replaced. Returns false when the file exceeds
        /// Constants.BufferSize, decodes to an empty string, or any exception occurs. An empty
        /// fileName returns true without reading anything.
        /// </summary>
        private bool LoadGCodeFileFromDisk(string fileName)
        {
            var buffReadBytes = 0;
            bool success = true;
            try
            {
                if (!String.IsNullOrEmpty(fileName))
                {
                    using (FileStream fileReader = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        // Files larger than Constants.BufferSize are refused before anything is
                        // read, and the editor keeps its text.
                        if (fileReader.Length > Constants.BufferSize)
                        {
                            success = false;
                            Logger.LogAndShowOnStatusBar(string.Format(Properties.Resources.GCodeViewModel_LoadGCodeFileFromDisk___size_of_file_to_read_is_1_but_is_expected_to_realize_only_size_was_2_, fileReader.Length, Constants.BufferSize), LogLevel.Warning, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                            MessageBox.Show(_resources["Sentence_of_result_that_overwrite_text_on_GCode_editor"] as string
                                            , _resources["Title_of_result_that_overwrite_text_on_GCode_editor"] as string
                                            , MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return success;
                        }

                        var bytes = new byte[fileReader.Length];
                        // Read may return fewer bytes than requested, so the loop advances the
                        // offset buffReadBytes and shrinks bytesToRead until every byte is in or
                        // Read returns 0. Example: a 5000-byte file read as 4096 and then 904
                        // bytes ends with bytesToRead at 0.
                        for (int readBytes = 0, bytesToRead = (int)fileReader.Length; bytesToRead > 0; bytesToRead -= readBytes)
                        {
                            readBytes = fileReader.Read(bytes, buffReadBytes, bytesToRead);
                            if (readBytes == 0)
                                break;
                            buffReadBytes += readBytes;
                        }

                        String textFromFile = Encoding.UTF8.GetString(bytes);
                        // A zero-length file decodes to an empty string and counts as failure; the
                        // editor keeps its text.
                        if (String.IsNullOrEmpty(textFromFile))
                        {
                            success = false;
                            Logger.LogAndShowOnStatusBar(Properties.Resources.GCodeViewModel_LoadGCodeFileFromDisk_2, LogLevel.Warning, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                        }
                        else
                        {
                            // Set through UiHelper.RunOnUiThread because this method runs from the
                            // background work started in LoadGCodeFromFile.
                            UiHelper.RunOnUiThread(() => EditorGCodeStrings = textFromFile, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                Logger.LogAndShowException(ex, LogLevel.Error, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
            }
            return success;
        }

        /// <summary>
        /// FileMode.Create replaces any existing content. Encoding.UTF8.GetBytes adds no byte-order
        /// mark. A null EditorGCodeStrings throws inside the try and returns false. An empty
        /// fileName returns true and writes nothing.
        /// </summary>
        private bool WriteGCodeToDisk(string fileName)
        {
            bool success = true;
            try
            {
                if (!String.IsNullOrEmpty(fileName))
                {
                    using (FileStream fileStream = new FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        byte[] array = Encoding.UTF8.GetBytes(EditorGCodeStrings);
                        fileStream.Write(array, 0, array.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                Logger.LogAndShowException(ex, LogLevel.Error, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
            }
            return success;
        }


        /// <summary>
        /// Sends the editor text as exactly Constants.MaxValueOfONSetting numbered lines, starting
        /// at 1. Extra lines are dropped, and missing or empty lines are sent as empty strings so
        /// old device lines are cleared. For example, with 25 slots and 3 editor lines, lines 4 to
        /// 25 are written empty.
        /// </summary>
        private void WriteAllGCodeItemsToDevice()
        {
            // Marks the device busy while the lines are being sent.
            VSM.DeviceIsBusy = true;
            try
            {
                // StringSplitOptions.None keeps empty pieces, so a blank editor line keeps its own
                // slot and the lines after it keep their numbers. A null EditorGCodeStrings throws
                // here and is caught below.
                var gCodeStrings = EditorGCodeStrings.Split(Constants.LineSeparators, StringSplitOptions.None);

                if (gCodeStrings != null)
                {
                    var filtedStrings = new string[Constants.MaxValueOfONSetting];
                    // Copies at most Constants.MaxValueOfONSetting pieces; any slots past the
                    // copied count are left null.
                    Array.Copy(gCodeStrings, 0, filtedStrings, 0, gCodeStrings.Length > Constants.MaxValueOfONSetting ? Constants.MaxValueOfONSetting : gCodeStrings.Length);

                    // Turns the null slots left by Array.Copy into empty strings, so every slot is
                    // sent and blanks the matching device line.
                    for (int i = 0; i < Constants.MaxValueOfONSetting; ++i)
                    {
                        if (string.IsNullOrEmpty(filtedStrings[i]))
                        {
                            filtedStrings[i] = "";
                        }
                    }
                    gCodeStrings = filtedStrings;
                    Logger.LogAndShowOnStatusBar(String.Concat("filtedStrings:", gCodeStrings.Length), LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
                }

                //actual writing of the text in editor to the device.
                for (int indexOfGcodeStrings = 0; indexOfGcodeStrings < gCodeStrings.Length; ++indexOfGcodeStrings)
                {
                    // Slot numbers are 1-based: array position 0 is sent as slot 1.
                    var action = String.Format(Constants.MessageSchema()[DeviceCommands.WriteGCodeString], (indexOfGcodeStrings + 1), gCodeStrings[indexOfGcodeStrings]);
                    RaiseControlActionDone(new ControlAction(action));
                    // Nothing here waits for the device to acknowledge a write, so this pause is
                    // the only spacing between commands.
                    Thread.Sleep(Constants.WriteDelay);
                }
            }
            catch (Exception ex)
            {
                //log any exception
                Logger.LogAndShowException(ex, LogLevel.Error, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
            }

            //read back from the device to update the data
            ReadGCodeFromDevice();
            VSM.DeviceIsBusy = false;
        }

        /// <summary>
        /// Sends a read request for every slot from Constants.MinValueOfONSetting to
        /// Constants.MaxValueOfONSetting without waiting for replies. The Constants.ReadDelay pause
        /// is the only pacing, and replies that never arrive show up as gaps in
        /// HandleControlUpdated.
        /// </summary>
        private void ReadAllGCodeItemsFromDevice()
        {
            for (var index = Constants.MinValueOfONSetting; index <= Constants.MaxValueOfONSetting; ++index)
            {
                VSM.DeviceIsBusy = true;
                ReadSpecificGCodeStringFromDevice(index);
                Thread.Sleep(Constants.ReadDelay);
            }
            VSM.DeviceIsBusy = false;
        }

        /// <summary>
        /// Works on a copy taken under the lock, because HandleControlUpdated removes slots from
        /// OnLostItemsSet as their replies arrive while this loop is still running. Each lost slot
        /// is requested once per call.
        /// </summary>
        private void ReadAllItemsOfONSettingAgain()
        {
            HashSet<int> tempHashSet;
            lock (OnLostItemsSet)
            {
                tempHashSet = new HashSet<int>(OnLostItemsSet);
            }

            if (tempHashSet != null)
            {
                foreach (var index in tempHashSet)
                {
                    VSM.DeviceIsBusy = true;
                    ReadSpecificGCodeStringFromDevice(index);
                    Thread.Sleep(Constants.ReadDelay);
                }
            }
            VSM.DeviceIsBusy = false;
        }

        /// <summary>
        /// Splits the device text on three resource separators, one of them the placeholder used
        /// for empty slots. It trims each piece and joins them with Environment.NewLine into the
        /// editor. Nothing is sent to the device, and empty device text leaves the editor
        /// unchanged.
        /// </summary>
        private void CopyGCodeToEditor()
        {
            if (String.IsNullOrEmpty(DeviceGCodeStrings))
            {
                return;
            }
            string[] gCodeStrings = DeviceGCodeStrings.Split(new string[] { Properties.Resources.GCodeViewModel_CopyGCodeToEditor_, Properties.Resources.GCodeViewModel_HandleControlUpdated_9, Properties.Resources.GCodeViewModel_CopyGCodeToEditor_2 }, StringSplitOptions.None);
            var filteredGCodeStrings = gCodeStrings.Select(s => s.Trim()).ToArray();
            EditorGCodeStrings = String.Join(Environment.NewLine, filteredGCodeStrings);
            Logger.LogAndShowOnStatusBar(Properties.Resources.GCodeViewModel_CopyGCodeToEditor_3, LogLevel.Info, Properties.Resources.GCodeViewModel_HandleControlUpdated_2);
        }

        /// <summary>
        /// Sends the current settings only when MVM.ValidateAndUpdateTextBox accepts the control
        /// that lost focus. Unlike WriteMotionSettingsToDevice, it reads the properties and does
        /// not wait Constants.WriteDelay afterward.
        /// </summary>
        private void WriteMotionSettingsOnLostFocus(RoutedEventArgs e)
        {
            if (MVM.ValidateAndUpdateTextBox(e.Source))
            {
                var strAction = String.Format(Constants.MessageSchema()[DeviceCommands.WriteMotionSettings]
                                             , StepsPer, Velocity, Accel, Axis);

                RaiseControlActionDone(new ControlAction(strAction));
            }
        }
        #endregion
    }
}
