/*
 * Finds paired Bluetooth LE pulse oximeters exposing one GATT service, enables notifications on
 * one characteristic and turns each 16-byte notification into a live reading or a stored memory
 * record, depending on the mode chosen at startup. Notifications are copied, dispatched to the UI
 * thread, aligned and checksummed, then parsed into shared fields that the UI update methods read
 * to show values and build CSV rows. Rows stay in memory until a save, or until memory export sees
 * record number 1. A ten-second timer rewrites the descriptor as a liveness check, and Set_Default
 * tears down the connection and resets counters, lists and controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Windows.Storage.Provider;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using Windows.UI.ViewManagement;
using Windows.ApplicationModel;
using Windows.UI;
using Windows.UI.Xaml.Media;
using System.Runtime.InteropServices;
using Windows.System;

namespace Pulse_Oximeter_Bluetooth_Connect_2
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// True while the last descriptor write succeeded. Ping_Device compares against it so the
        /// controls are locked or unlocked only when reachability changes, not on every tick.
        /// </summary>
        private bool deviceConnectionState;
        /// <summary>
        /// False after choosing SA300 and true after SA310. Besides choosing the CSV columns, it
        /// drives the model check in both parse methods, which compares the frame's ACT byte
        /// against the chosen model.
        /// </summary>
        private bool device_model;
        /// <summary>
        /// False, the default, stamps live readings with the PC clock; true takes date and time
        /// from bytes 1 to 6 of each measurement frame. Memory records ignore this and always use
        /// the frame's own time.
        /// </summary>
        private bool time_source;
        /// <summary>
        /// False for real-time measurement, true for memory export. The dispatched handler in
        /// valueChanged reads it for every frame to choose which parser runs.
        /// </summary>
        private bool function_select;
        /// <summary>
        /// Set by the parse methods just before they call a UI update method, which reads it to
        /// choose between the record path and the error-count path.
        /// </summary>
        private bool isCorrect;
        /// <summary>
        /// Stays true until the first valid memory frame has stored its record number in
        /// Memory_NO_First; Set_Default makes it true again for the next session.
        /// </summary>
        private bool isFirst;
        /// <summary>
        /// Blocks a second memory save once one has started, because frames numbered 1 can keep
        /// arriving and re-trigger Memory_DataAsync while the file is being written.
        /// </summary>
        private bool isSaved;
        private bool worng_model;
        /// <summary>
        /// The CSV file chosen in the save picker. Set_Default clears only the text box showing its
        /// name, so this reference survives a reset, but BtnConnect_Click still demands a new file
        /// because it checks the text box.
        /// </summary>
        private StorageFile file;
        /// <summary>
        /// Hyphen-separated hex of the last notification, as produced by BitConverter.ToString.
        /// </summary>
        private string hexString;
        private DateTime DateTime_PC;
        /// <summary>
        /// The date and time fields hold raw byte values. The year is two digits and gets "20" put
        /// in front of it when shown or written.
        /// </summary>
        private byte year_data;
        private byte month_data;
        private byte day_data;
        private byte hour_data;
        private byte mintue_data;
        private byte second_data;
        private string date_str;
        private string time_str;
        /// <summary>
        /// SpO2 and heart rate each come from a single frame byte, so they range from 0 to 255 even
        /// though the type is ushort.
        /// </summary>
        private ushort spo2_data;
        private ushort hr_data;
        private byte act_data;
        /// <summary>
        /// Bit 0 marks SpO2 low, bit 1 heart rate high and bit 2 heart rate low, as the cases in
        /// Measure_UI_Update spell out; only values 0 to 5 get their own case.
        /// </summary>
        private ushort alarm_flag;
        /// <summary>
        /// Keeps one record out of every save_cycle valid readings; cycle_count counts the readings
        /// since the last kept one.
        /// </summary>
        private byte save_cycle;
        private byte cycle_count;
        /// <summary>
        /// Counts consecutive bad frames for each mode. Ten in a row reset the session, and any
        /// valid frame sets the count back to zero.
        /// </summary>
        private int measure_error_count;
        /// <summary>
        /// Record number of the latest memory frame, computed as msb * 32 + lsb. Memory_NO_First
        /// keeps the number from the first valid frame, which Memory_Data_List treats as the total
        /// to expect.
        /// </summary>
        private int Memory_NO;
        private int Memory_NO_First;
        private int memory_error_count;
        /// <summary>
        /// Rows waiting to be saved. In memory mode dataList is rebuilt from the distinct rows of
        /// dataList_Temp, which keeps every received row including repeats.
        /// </summary>
        private List<string> dataList;
        private List<string> dataList_Temp;
        /// <summary>
        /// Devices are listed by the service GUID, and notifications come from the characteristic
        /// GUID; both are set in the constructor.
        /// </summary>
        private Guid RMserviceGuid;
        private Guid RMMeasurement;
        /// <summary>
        /// Index into the characteristics that match RMMeasurement; only the first match is used.
        /// </summary>
        private const int CHARACTERISTIC_INDEX = 0;
        private const GattClientCharacteristicConfigurationDescriptorValue CHARACTERISTIC_NOTIFICATION_TYPE = GattClientCharacteristicConfigurationDescriptorValue.Notify;
        private GattDeviceService RMservice;
        private GattCharacteristic RMreader;
        /// <summary>
        /// Null whenever no liveness timer is running. Every teardown path stops it and sets it to
        /// null, and the catch in Ping_Device checks for null so the loss dialog appears at most
        /// once.
        /// </summary>
        private DispatcherTimer dispatcherTimer;

        /// <summary>
        /// Sets the starting state that Set_Default later restores, with save_cycle at 1 so every
        /// valid reading is kept until another cycle is chosen.
        /// </summary>
        public MainPage()
        {
            isFirst = true;
            save_cycle = 1;
            dataList = new List<string>();
            dataList_Temp = new List<string>();
            RMserviceGuid = new Guid("0000F680-0000-1000-8000-00805F9B34FB");
            RMMeasurement = new Guid("0000F682-0000-1000-8000-00805F9B34FB");
            InitializeComponent();

            //Call this after InitializeComponent()
            Windows.UI.Xaml.Window.Current.VisibilityChanged += new WindowVisibilityChangedEventHandler(Visibility_Changed);

            // The mode dialog, counter reset and title update are queued on the UI dispatcher
            // instead of running inline, so they run after construction has finished and the page
            // is in place. The returned operation is not awaited.
            var ignored = CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
            CoreDispatcherPriority.Normal,
            new DispatchedHandler(() =>
            {
                Function_Select();
                TextBox_Count.Text = "0";
                Show_Version();
            })
            );
        }

        /// <summary>
        /// Shows a toast each time the window stops being visible, such as when it is minimized;
        /// becoming visible again does nothing.
        /// </summary>
        private void Visibility_Changed(object sender, VisibilityChangedEventArgs e)
        {
            if (!e.Visible)
            {
                // ToastText02 has two text elements, filled here as title and body.
                XmlDocument notificationContent = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);
                var toast = notificationContent.GetElementsByTagName("text");
                toast[0].AppendChild(notificationContent.CreateTextNode("Warning"));
                toast[1].AppendChild(notificationContent.CreateTextNode("Please do not minimize the window."));
                var toastNotification = new ToastNotification(notificationContent);
                ToastNotificationManager.CreateToastNotifier().Show(toastNotification);
            }
        }

        private void Show_Version()
        {
            var view = ApplicationView.GetForCurrentView();
            string packageVersion = $"{Package.Current.Id.Version.Major}.{Package.Current.Id.Version.Minor}.{Package.Current.Id.Version.Build}";
            view.Title = "V" + packageVersion;
        }


        /// <summary>
        /// Asks for the operating mode. Both buttons route to the same handler, which tells them
        /// apart by label; escape picks the second button, memory export.
        /// </summary>
        async void Function_Select()
        {
            MessageDialog message = new MessageDialog("Select a mode you want to operate.", "Please select a mode");
            message.Commands.Add(new UICommand("Real Time Measure", Function_Select_CommandInvokedHandler));
            message.Commands.Add(new UICommand("Memory Data Export", Function_Select_CommandInvokedHandler));
            // Set the command that will be invoked by default
            message.DefaultCommandIndex = 0;
            // Set the command to be invoked when escape is pressed
            message.CancelCommandIndex = 1;
            await message.ShowAsync();
        }

        /// <summary>
        /// Sets the mode flag and shows or hides the real-time panels. PairedDevices is async void
        /// and returns at its first await, so the controls below are changed before the device list
        /// is filled.
        /// </summary>
        private void Function_Select_CommandInvokedHandler(IUICommand command)
        {
            if (command.Label == "Real Time Measure")
            {
                PairedDevices();
                function_select = false;
                TextBox_Mode.Text = "Real Time Measure";
                ComboBox_Time_Source.Visibility = Visibility.Visible;
                ComboBox_Save_Cycle.Visibility = Visibility.Visible;
                Date_Time_SP.Visibility = Visibility.Visible;
                SpO2_SP.Visibility = Visibility.Visible;
                Heart_Rata_SP.Visibility = Visibility.Visible;
                SpO2_Alarm_SP.Visibility = Visibility.Visible;
                HR_Alarm_SP.Visibility = Visibility.Visible;
                SaveButton.Visibility = Visibility.Visible;
                ACT_SP.Visibility = Visibility.Visible;
            }
            else if (command.Label == "Memory Data Export")
            {
                PairedDevices();
                function_select = true;
                TextBox_Mode.Text = "Memory Data Export";
                ComboBox_Time_Source.Visibility = Visibility.Collapsed;
                ComboBox_Save_Cycle.Visibility = Visibility.Collapsed;
                Date_Time_SP.Visibility = Visibility.Collapsed;
                SpO2_SP.Visibility = Visibility.Collapsed;
                Heart_Rata_SP.Visibility = Visibility.Collapsed;
                SpO2_Alarm_SP.Visibility = Visibility.Collapsed;
                HR_Alarm_SP.Visibility = Visibility.Collapsed;
                SaveButton.Visibility = Visibility.Collapsed;
                ACT_SP.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Any other label is handled the same way as real-time measurement.
                PairedDevices();
                function_select = false;
                TextBox_Mode.Text = "Real Time Measure";
                ComboBox_Time_Source.Visibility = Visibility.Visible;
                ComboBox_Save_Cycle.Visibility = Visibility.Visible;
                Date_Time_SP.Visibility = Visibility.Visible;
                SpO2_SP.Visibility = Visibility.Visible;
                Heart_Rata_SP.Visibility = Visibility.Visible;
                SpO2_Alarm_SP.Visibility = Visibility.Visible;
                HR_Alarm_SP.Visibility = Visibility.Visible;
                SaveButton.Visibility = Visibility.Visible;
                ACT_SP.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Waits half a second, zooms both scroll viewers to 1.5, then lists the devices that
        /// expose the service GUID. An empty result opens NoPaired_Devices, whose buttons call
        /// Set_Default, which runs this method again.
        /// </summary>
        async void PairedDevices()
        {
            await Task.Delay(TimeSpan.FromMilliseconds(500));
            SV_1.ChangeView(null, null, 1.5f);
            SV_2.ChangeView(null, null, 1.5f);
            // Query for extra properties you want returned
            string[] requestedProperties = { "System.Devices.ContainerId" };

            // The selector limits results to devices exposing RMserviceGuid; ContainerId is
            // requested as an extra property.
            var devices = await DeviceInformation.FindAllAsync(GattDeviceService.GetDeviceSelectorFromUuid(RMserviceGuid), requestedProperties);
            // Cleared after the query, so repeated calls replace the list instead of adding
            // duplicates.
            DevicesListBox.Items.Clear();
            // Show all paired devices
            if (devices.Count > 0)
            {
                foreach (DeviceInformation device in devices)
                {
                    DevicesListBox.Items.Add(device);
                }
                Log_List("Showing all paired bluetooth devices");
                Log_List("Please create a new file then select your device to connect");
            }
            else
            {
                NoPaired_Devices();
            }
        }

        /// <summary>
        /// Both buttons lead to Set_Default, which calls PairedDevices again, so "Refresh" repeats
        /// the search; escape counts as Refresh.
        /// </summary>
        private async void NoPaired_Devices()
        {
            MessageDialog message = new MessageDialog("Could not find any Pulse Oximeter devices. Please check your device is paired or bluetooth is turned on.", "No paired devices found");
            message.Commands.Add(new UICommand("Open settings", NoPaired_Devices_CommandInvokedHandler));
            message.Commands.Add(new UICommand("Refresh", NoPaired_Devices_CommandInvokedHandler));
            // Set the command that will be invoked by default
            message.DefaultCommandIndex = 0;
            // Set the command to be invoked when escape is pressed
            message.CancelCommandIndex = 1;
            await message.ShowAsync();
        }

        private async void NoPaired_Devices_CommandInvokedHandler(IUICommand command)
        {
            if (command.Label == "Open settings")
            {
                // LaunchUriAsync completes once the settings app has been launched, so Set_Default
                // starts the new search without waiting for the user to return.
                await Launcher.LaunchUriAsync(new Uri("ms-settings:bluetooth"));
                Set_Default();
            }
            else
            {
                Set_Default();
            }
        }

        /// <summary>
        /// Opens the GATT service for the selected device and, when that succeeds, hands over to
        /// ConfigureServiceForNotificationsAsync. A null service and a thrown exception get
        /// different dialogs, and neither changes any connection state.
        /// </summary>
        public async void InitializeServiceAsync(DeviceInformation device)
        {
            try
            {
                RMservice = await GattDeviceService.FromIdAsync(device.Id);
                if (RMservice != null)
                {
                    // Async void, so this method finishes without waiting for the descriptor
                    // write.
                    ConfigureServiceForNotificationsAsync();
                }
                else
                {
                    await new MessageDialog(
                    "The application was not granted access, or the device is currently in use by another application.",
                    "Unable to access device").ShowAsync();
                }
            }
            catch (Exception ex)
            {
                // If the user does not grant explicitly the application capability
                // or in case the package hasn't the capabilities specified in the manifest
                // we enter this catch path.
                // Handle the error or explain it to the user that the package requires
                // the DeviceCapability to access the device.
                Log_List(ex.Message);
                await new MessageDialog("Chosen device does not support, choose another one.", "Device not support").ShowAsync();
            }
        }

        /// <summary>
        /// Configure the service to generate event notifications when the value of the 
        /// characteristic changes.
        /// </summary>
        private async void ConfigureServiceForNotificationsAsync()
        {
            // Enables notifications and, on success, locks the session controls and starts
            // reading. If no characteristic matches, the indexer throws and the outer catch shows
            // the access-denied dialog.
            try
            {
                // Obtain the characteristic for which notifications are to be received
                RMreader = RMservice.GetCharacteristics(RMMeasurement)[CHARACTERISTIC_INDEX];

                // Starts as Unreachable, so when the write below throws, status keeps that value
                // and the Unreachable dialog follows once the first dialog is closed.
                GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
                Log_List("Now connecting...");
                try
                {
                    status = await RMreader.WriteClientCharacteristicConfigurationDescriptorAsync(CHARACTERISTIC_NOTIFICATION_TYPE);
                }
                catch (Exception ex)
                {
                    Log_List(ex.Message);
                    await new MessageDialog("Please check your device settings", "Unable to establish connection").ShowAsync();
                }

                if (status == GattCommunicationStatus.Success)
                {
                    Log_List("Device connected successfully");
                    Log_List("Now reading...");
                    // From here the controls for device, file, mode and settings are locked for
                    // the session; only Set_Default and a failing Ping_Device unlock them.
                    deviceConnectionState = true;
                    BtnConnect.IsEnabled = false;
                    BluetoothButton.IsEnabled = false;
                    Button_Switch.IsEnabled = false;
                    Button_Picker.IsEnabled = false;
                    ComboBox_Device_Model.IsEnabled = false;
                    ComboBox_Time_Source.IsEnabled = false;
                    ComboBox_Save_Cycle.IsEnabled = false;
                    // The liveness timer starts before the ValueChanged handler is attached; the
                    // handler then receives every notification.
                    DispatcherTimerSetup();
                    Read();
                }
                else if (status == GattCommunicationStatus.Unreachable)
                {
                    await new MessageDialog("Please check your device settings.", "Device is unreachable").ShowAsync();
                }
                else
                {
                    await new MessageDialog("An unknown error occurred.", "Error").ShowAsync();
                }
            }
            catch (Exception ex)
            {
                Log_List(ex.Message);
                await new MessageDialog("Please check your device settings", "Device access denied").ShowAsync();
            }
        }

        /// <summary>
        /// Set value of characteristic
        /// </summary>
        private void Read()
        {
            // Attaches valueChanged to the current RMreader. It runs only after a successful
            // descriptor write, once per connection.
            RMreader.ValueChanged += new TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>(valueChanged);
        }

        /// <summary>
        /// DispatcherTimer Setup
        /// </summary>
        private void DispatcherTimerSetup()
        {
            // A DispatcherTimer ticks on the UI thread, so Ping_Device can touch controls
            // directly; ticks come every ten seconds.
            dispatcherTimer = new Windows.UI.Xaml.DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 10);
            dispatcherTimer.Start();
        }

        /// <summary>
        /// dispatcherTimer Tick
        /// </summary>
        private void dispatcherTimer_Tick(object sender, object e)
        {
            Ping_Device();
        }

        /// <summary>
        /// Ping device every ten seconds
        /// </summary>
        private async void Ping_Device()
        {
            // Rewriting the notification descriptor serves as the liveness check. A thrown
            // exception counts as a lost connection; that path also clears deviceConnectionState,
            // so the else-if below does nothing on the same tick.
            GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
            try
            {
                status = await RMreader.WriteClientCharacteristicConfigurationDescriptorAsync(CHARACTERISTIC_NOTIFICATION_TYPE);
            }
            catch
            {
                // Acts only while a timer is still referenced, so once a teardown has set it to
                // null the lost-connection dialog is not shown.
                if (dispatcherTimer != null)
                {
                    ShowButtonGray();
                    ResetButton.IsEnabled = true;
                    deviceConnectionState = false;
                    dispatcherTimer.Stop();
                    dispatcherTimer = null;
                    await new MessageDialog("Please check your device is powered on or bluetooth is turned on.", "Device connection lost").ShowAsync();
                }
            }

            // A status returned without an exception toggles the controls: success after an
            // earlier failure locks them again, and failure while connected unlocks them and
            // clears the readings. The timer keeps ticking, so the device can come back.
            if (status == GattCommunicationStatus.Success)
            {
                // Reached only when an earlier tick returned a non-success status and marked the
                // device unreachable.
                if (!deviceConnectionState)
                {
                    deviceConnectionState = true;
                    BtnConnect.IsEnabled = false;
                    BluetoothButton.IsEnabled = false;
                    Button_Switch.IsEnabled = false;
                    Button_Picker.IsEnabled = false;
                    ComboBox_Device_Model.IsEnabled = false;
                    ComboBox_Time_Source.IsEnabled = false;
                    ComboBox_Save_Cycle.IsEnabled = false;
                    Log_List("Device now reachable");
                }
            }
            else if (deviceConnectionState)
            {
                deviceConnectionState = false;
                BtnConnect.IsEnabled = true;
                BluetoothButton.IsEnabled = true;
                Button_Switch.IsEnabled = true;
                Button_Picker.IsEnabled = true;
                ComboBox_Device_Model.IsEnabled = true;
                ComboBox_Time_Source.IsEnabled = true;
                ComboBox_Save_Cycle.IsEnabled = true;
                Log_List("Error - Device unreachable");
                Clear_UI();
            }
        }

        /// <summary>
        /// Value changed tigger
        /// </summary>
        private void valueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // The event can be raised off the UI thread, so the payload is copied into an array
            // here and all parsing runs on the UI dispatcher, where the shared fields and controls
            // are used. function_select is read when the queued handler runs, not when the
            // notification arrived.
            byte[] rmData = new byte[args.CharacteristicValue.Length];
            DataReader.FromBuffer(args.CharacteristicValue).ReadBytes(rmData);
            var ignored = CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
            CoreDispatcherPriority.Normal,
            new DispatchedHandler(() =>
            {
                if (!function_select)
                    ProcessData_Measure(rmData);
                else
                    ProcessData_Memory(rmData);
            })
            );
        }

        /// <summary>
        /// Parse received data
        /// </summary>
        private void ProcessData_Measure(byte[] bytes)
        {
            // A frame is 16 bytes starting with 0xFC and ending with 0xFE. BitConverter.ToString
            // gives uppercase pairs such as "FC-18-03", so the split yields one two-character
            // string per byte. A notification shorter than 16 bytes throws on the index 15 check
            // and the catch counts it as a bad frame.
            try
            {
                bool frame_found = false;
                string[] out_str;
                hexString = BitConverter.ToString(bytes);
                out_str = hexString.Split('-');
                // An aligned frame goes straight to the parser.
                if(out_str[0] == "FC" && out_str[15] == "FE")
                {
                    Measure_Data_Parse(out_str);
                }
                else
                {
                    // Otherwise the search runs from the end for an FE followed by an FC, taking
                    // that FC as the frame start. Rotating right by 16 - i moves index i to 0: for
                    // i = 5, with FE at 4 and FC at 5, a shift of 11 puts FC at index 0 and FE at
                    // 15.
                    for (int i = 15; i >= 1; i--)
                    {
                        if (out_str[i-1] == "FE" && out_str[i] == "FC")
                        {
                            Measure_Data_Parse(RotateArrayRight(out_str, 16-i));
                            frame_found = true;
                            break;
                        }

                    }
                    // No frame boundary anywhere: counted as a bad frame.
                    if (!frame_found)
                    {
                        isCorrect = false;
                        Measure_UI_Update();
                    }
                }
            }
            catch
            {
                // Any parse or index error is treated as a bad frame rather than escaping the
                // dispatched handler.
                isCorrect = false;
                Measure_UI_Update();

            }
        }

        private void Measure_Data_Parse(string[] str)
        {
            // The checksum is the low byte of the sum of bytes 1 to 10, compared as uppercase
            // two-digit hex with byte 14. Bytes summing to 0x1A3 leave 0xA3 after the mask, so
            // byte 14 must read "A3". Bytes 11 to 13 are neither checked nor read in this mode.
            int sum = 0;
            string checksome = str[14];
            for (int i = 1; i <= 10; i++)
            {
                sum += int.Parse(str[i], System.Globalization.NumberStyles.AllowHexSpecifier);
                sum &= 0xff;
            }
            sum &= 0xff;

            // The comparison is on text, so ToString("X2") has to match the uppercase form
            // BitConverter produced.
            if (checksome == sum.ToString("X2"))
            {
                // isCorrect is set before the model check, so a wrong-model frame reaches the
                // branch in Measure_UI_Update that resets the session instead of the error
                // counter.
                isCorrect = true;
                // Byte 9 is the ACT value. With SA300 chosen, an ACT of 0x0A marks the wrong
                // model; with SA310 chosen, any ACT of 6 or less does. All other values pass.
                act_data = byte.Parse(str[9], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                if (!device_model && act_data == 0x0A)
                {
                    worng_model = true;
                    Measure_UI_Update();
                }
                else if (device_model && act_data <= 0x06)
                {
                    worng_model = true;
                    Measure_UI_Update();
                }
                else
                {
                    worng_model = false;
                    // Device time reads bytes 1 to 6 as year, month, day, hour, minute and second.
                    // PC time takes the current local time for each frame.
                    if (time_source)
                    {
                        year_data = byte.Parse(str[1], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                        month_data = byte.Parse(str[2], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                        day_data = byte.Parse(str[3], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                        hour_data = byte.Parse(str[4], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                        mintue_data = byte.Parse(str[5], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                        second_data = byte.Parse(str[6], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    }
                    else
                    {
                        DateTime_PC = DateTime.Now;
                    }
                    // Byte 7 is SpO2, byte 8 heart rate and byte 10 the alarm bits; these are read
                    // in both time modes.
                    spo2_data = ushort.Parse(str[7], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    hr_data = ushort.Parse(str[8], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    alarm_flag = ushort.Parse(str[10], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    Measure_UI_Update();
                }
            }
            else
            {
                isCorrect = false;
                Measure_UI_Update();
            }
        }

        private async void Measure_UI_Update()
        {
            // Every processed frame, valid or not, turns the status badge to Connected.
            ShowButtonGreen();
            if (isCorrect)
            {
                // A valid frame clears the run of errors, so only ten bad frames in a row reset
                // the session.
                measure_error_count = 0;
                if (worng_model)
                {
                    // Set_Default runs before the dialog, so the session is already torn down and
                    // unsaved rows are gone when the warning appears.
                    Set_Default();
                    await new MessageDialog("Chosen device model does not correct, please choose another one.", "Warning").ShowAsync();
                }
                else
                {
                    StringBuilder line = new StringBuilder();
                    // Device time shows month and day unpadded but hour, minute and second with
                    // two digits: hour 9, minute 7 and second 2 give "09:07:02", while month 3
                    // stays "3". PC time pads every part.
                    if (time_source)
                    {
                        TextBox_Year.Text = "20" + year_data;
                        TextBox_Month.Text = month_data.ToString();
                        TextBox_Day.Text = day_data.ToString();
                        TextBox_Hour.Text = hour_data.ToString("00");
                        TextBox_Minute.Text = mintue_data.ToString("00");
                        TextBox_Second.Text = second_data.ToString("00");
                        date_str = "20" + year_data + "/" + month_data + "/" + day_data;
                        time_str = hour_data.ToString("00") + ":" + mintue_data.ToString("00") + ":" + second_data.ToString("00");
                    }
                    else
                    {
                        TextBox_Year.Text = DateTime_PC.ToString("yyyy");
                        TextBox_Month.Text = DateTime_PC.ToString("MM");
                        TextBox_Day.Text = DateTime_PC.ToString("dd");
                        TextBox_Hour.Text = DateTime_PC.ToString("HH");
                        TextBox_Minute.Text = DateTime_PC.ToString("mm");
                        TextBox_Second.Text = DateTime_PC.ToString("ss");
                        date_str = DateTime_PC.ToString("yyyy/MM/dd");
                        time_str = DateTime_PC.ToString("HH:mm:ss");
                    }

                    // Each case sets both badges and the readings, then appends one CSV row in
                    // which "V" in the last three columns marks SpO2 low, heart rate high and
                    // heart rate low. SA300 rows carry the ACT column and SA310 rows do not,
                    // matching the headers in File_Create_PickerAsync and Measure_DataAsync.
                    switch (alarm_flag)
                    {
                        case 0x0000:
                            // SpO2 and heart rate both zero with no alarm shows "Now Measuring..."
                            // and stores nothing, so such frames do not advance the save cycle.
                            if (spo2_data == 0 && hr_data == 0)
                            {
                                SPO2_Alarm.Content = "Now Measuring...";
                                SPO2_Alarm.Background = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255));
                                HR_Alarm.Content = "Now Measuring...";
                                HR_Alarm.Background = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255));
                                TextBox_SPO2.Text = "Now Measuring...";
                                TextBox_Pulse_Rate.Text = "Now Measuring...";
                                if (!device_model)
                                    TextBox_ACT.Text = "Now Measuring...";
                            }
                            else
                            {
                                SPO2_Alarm.Content = "SpO2 Normal";
                                SPO2_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 80, 200, 60));
                                HR_Alarm.Content = "Heart Rate Normal";
                                HR_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 80, 200, 60));
                                TextBox_SPO2.Text = spo2_data.ToString() + " %";
                                TextBox_Pulse_Rate.Text = hr_data.ToString() + " BPM";
                                string spo2_alarm_str = "";
                                string hr_high_alarm_str = "";
                                string hr_low_alarm_str = "";
                                if (!device_model)
                                {
                                    TextBox_ACT.Text = act_data.ToString();
                                    // With no alarm the three alarm fields are empty, so a row
                                    // ends in ",,," after the ACT value.
                                    line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(act_data).Append(",").Append(spo2_alarm_str).Append(",").Append(hr_high_alarm_str).Append(",").Append(hr_low_alarm_str);
                                    Measurement_Data_List(line.ToString());
                                }
                                else
                                {
                                    line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(spo2_alarm_str).Append(",").Append(hr_high_alarm_str).Append(",").Append(hr_low_alarm_str);
                                    Measurement_Data_List(line.ToString());
                                }

                            }
                            break;
                        // Flag 1: SpO2 low only; the row is stored even when the readings are
                        // zero.
                        case 0x0001:
                            SPO2_Alarm.Content = "SpO2 Too Low";
                            SPO2_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 225, 25, 25));
                            HR_Alarm.Content = "Heart Rate Normal";
                            HR_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 80, 200, 60));
                            TextBox_SPO2.Text = spo2_data.ToString() + " %";
                            TextBox_Pulse_Rate.Text = hr_data.ToString() + " BPM";
                            string spo2_alarm_str2 = "V";
                            string hr_high_alarm_str2 = "";
                            string hr_low_alarm_str2 = "";
                            if (!device_model)
                            {
                                TextBox_ACT.Text = act_data.ToString();
                                line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(act_data).Append(",").Append(spo2_alarm_str2).Append(",").Append(hr_high_alarm_str2).Append(",").Append(hr_low_alarm_str2);
                                Measurement_Data_List(line.ToString());
                            }
                            else
                            {
                                line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(spo2_alarm_str2).Append(",").Append(hr_high_alarm_str2).Append(",").Append(hr_low_alarm_str2);
                                Measurement_Data_List(line.ToString());
                            }
                            break;

                        // Flag 2: heart rate high only.
                        case 0x0002:
                            SPO2_Alarm.Content = "SpO2 Normal";
                            SPO2_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 80, 200, 60));
                            HR_Alarm.Content = "Heart Rate Too High";
                            HR_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 225, 25, 25));
                            TextBox_SPO2.Text = spo2_data.ToString() + " %";
                            TextBox_Pulse_Rate.Text = hr_data.ToString() + " BPM";
                            string spo2_alarm_str3 = "";
                            string hr_high_alarm_str3 = "V";
                            string hr_low_alarm_str3 = "";
                            if (!device_model)
                            {
                                TextBox_ACT.Text = act_data.ToString();
                                line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(act_data).Append(",").Append(spo2_alarm_str3).Append(",").Append(hr_high_alarm_str3).Append(",").Append(hr_low_alarm_str3);
                                Measurement_Data_List(line.ToString());
                            }
                            else
                            {
                                line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(spo2_alarm_str3).Append(",").Append(hr_high_alarm_str3).Append(",").Append(hr_low_alarm_str3);
                                Measurement_Data_List(line.ToString());
                            }
                            break;
                        // Flag 3: SpO2 low and heart rate high together.
                        case 0x0003:
                            SPO2_Alarm.Content = "SpO2 Too Low";
                            SPO2_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 225, 25, 25));
                            HR_Alarm.Content = "Heart Rate Too High";
                            HR_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 225, 25, 25));
                            TextBox_SPO2.Text = spo2_data.ToString() + " %";
                            TextBox_Pulse_Rate.Text = hr_data.ToString() + " BPM";
                            string spo2_alarm_str4 = "V";
                            string hr_high_alarm_str4 = "V";
                            string hr_low_alarm_str4 = "";
                            if (!device_model)
                            {
                                TextBox_ACT.Text = act_data.ToString();
                                line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(act_data).Append(",").Append(spo2_alarm_str4).Append(",").Append(hr_high_alarm_str4).Append(",").Append(hr_low_alarm_str4);
                                Measurement_Data_List(line.ToString());
                            }
                            else
                            {
                                line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(spo2_alarm_str4).Append(",").Append(hr_high_alarm_str4).Append(",").Append(hr_low_alarm_str4);
                                Measurement_Data_List(line.ToString());
                            }
                            break;
                        // Flag 4: heart rate low only.
                        case 0x0004:
                            SPO2_Alarm.Content = "SpO2 Normal";
                            SPO2_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 80, 200, 60));
                            HR_Alarm.Content = "Heart Rate Too Low";
                            HR_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 225, 25, 25));
                            TextBox_SPO2.Text = spo2_data.ToString() + " %";
                            TextBox_Pulse_Rate.Text = hr_data.ToString() + " BPM";
                            string spo2_alarm_str5 = "";
                            string hr_high_alarm_str5 = "";
                            string hr_low_alarm_str5 = "V";
                            if (!device_model)
                            {
                                TextBox_ACT.Text = act_data.ToString();
                                line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(act_data).Append(",").Append(spo2_alarm_str5).Append(",").Append(hr_high_alarm_str5).Append(",").Append(hr_low_alarm_str5);
                                Measurement_Data_List(line.ToString());
                            }
                            else
                            {
                                line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(spo2_alarm_str5).Append(",").Append(hr_high_alarm_str5).Append(",").Append(hr_low_alarm_str5);
                                Measurement_Data_List(line.ToString());
                            }
                            break;
                        // Flag 5: SpO2 low and heart rate low together.
                        case 0x0005:
                            SPO2_Alarm.Content = "SpO2 Too Low";
                            SPO2_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 225, 25, 25));
                            HR_Alarm.Content = "Heart Rate Too Low";
                            HR_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 225, 25, 25));
                            TextBox_SPO2.Text = spo2_data.ToString() + " %";
                            TextBox_Pulse_Rate.Text = hr_data.ToString() + " BPM";
                            string spo2_alarm_str6 = "V";
                            string hr_high_alarm_str6 = "";
                            string hr_low_alarm_str6 = "V";
                            if (!device_model)
                            {
                                TextBox_ACT.Text = act_data.ToString();
                                line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(act_data).Append(",").Append(spo2_alarm_str6).Append(",").Append(hr_high_alarm_str6).Append(",").Append(hr_low_alarm_str6);
                                Measurement_Data_List(line.ToString());
                            }
                            else
                            {
                                line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(spo2_alarm_str6).Append(",").Append(hr_high_alarm_str6).Append(",").Append(hr_low_alarm_str6);
                                Measurement_Data_List(line.ToString());
                            }
                            break;
                        // Any other flag value, including combinations such as 0x0006, is handled
                        // exactly like 0x0000.
                        default:
                            if (spo2_data == 0 && hr_data == 0)
                            {
                                SPO2_Alarm.Content = "Now Measuring...";
                                SPO2_Alarm.Background = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255));
                                HR_Alarm.Content = "Now Measuring...";
                                HR_Alarm.Background = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255));
                                TextBox_SPO2.Text = "Now Measuring...";
                                TextBox_Pulse_Rate.Text = "Now Measuring...";
                                if (!device_model)
                                    TextBox_ACT.Text = "Now Measuring...";
                            }
                            else
                            {
                                SPO2_Alarm.Content = "SpO2 Normal";
                                SPO2_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 80, 200, 60));
                                HR_Alarm.Content = "Heart Rate Normal";
                                HR_Alarm.Background = new SolidColorBrush(Color.FromArgb(255, 80, 200, 60));
                                TextBox_SPO2.Text = spo2_data.ToString() + " %";
                                TextBox_Pulse_Rate.Text = hr_data.ToString() + " BPM";
                                string spo2_alarm_str = "";
                                string hr_high_alarm_str = "";
                                string hr_low_alarm_str = "";
                                if (!device_model)
                                {
                                    TextBox_ACT.Text = act_data.ToString();
                                    line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(act_data).Append(",").Append(spo2_alarm_str).Append(",").Append(hr_high_alarm_str).Append(",").Append(hr_low_alarm_str);
                                    Measurement_Data_List(line.ToString());
                                }
                                else
                                {
                                    line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(spo2_alarm_str).Append(",").Append(hr_high_alarm_str).Append(",").Append(hr_low_alarm_str);
                                    Measurement_Data_List(line.ToString());
                                }
                            }
                            break;
                    }
                }
            }
            else
            {
                // Each bad frame raises the counter. The tenth in a row resets everything through
                // Set_Default, which also puts the counter back to zero; earlier ones only log and
                // blank the readings.
                measure_error_count++;
                if (measure_error_count >= 10)
                {
                    Set_Default();
                    await new MessageDialog("Please check your device settings or mode.", "Data entered is incorrect").ShowAsync();
                }
                else
                {
                    Log_List("Error - Data entered is incorrect");
                    TextBox_Year.Text = "";
                    TextBox_Month.Text = "";
                    TextBox_Day.Text = "";
                    TextBox_Hour.Text = "";
                    TextBox_Minute.Text = "";
                    TextBox_Second.Text = "";
                    TextBox_SPO2.Text = "";
                    TextBox_Pulse_Rate.Text = "";
                    SPO2_Alarm.Content = "";
                    SPO2_Alarm.Background = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255));
                    HR_Alarm.Content = "";
                    HR_Alarm.Background = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255));
                    if (!device_model)
                        TextBox_ACT.Text = "";
                }
            }
        }

        private void ProcessData_Memory(byte[] bytes)
        {
            // Same alignment and error handling as ProcessData_Measure, but memory frames start
            // with 0xFD instead of 0xFC.
            try
            {
                bool frame_found = false;
                string[] out_str;
                hexString = BitConverter.ToString(bytes);
                out_str = hexString.Split('-');
                if (out_str[0] == "FD" && out_str[15] == "FE")
                {
                    Memory_Data_Parse(out_str);
                }
                else
                {
                    // The same rotation as in measurement mode moves the FD found after an FE to
                    // index 0.
                    for (int i = 15; i >= 1; i--)
                    {
                        if (out_str[i - 1] == "FE" && out_str[i] == "FD")
                        {
                            Memory_Data_Parse(RotateArrayRight(out_str, 16 - i));
                            frame_found = true;
                            break;
                        }

                    }
                    if (!frame_found)
                    {
                        isCorrect = false;
                        Memory_UI_Udate();
                    }
                }
            }
            catch
            {
                isCorrect = false;
                Memory_UI_Udate();
            }
        }

        private void Memory_Data_Parse(string[] str)
        {
            int sum = 0;
            int memory_msb = 0;
            int memory_lsb = 0;
            string checksome = str[14];

            // This checksum covers bytes 1 to 9 and 12 to 13, skipping 10 and 11, and is compared
            // with byte 14 in the same text form as for measurement frames.
            for (int i = 1; i <= 13; i++)
            {
                if (!(i >= 10 && i <= 11))
                {
                    sum += int.Parse(str[i], System.Globalization.NumberStyles.AllowHexSpecifier);
                    sum &= 0xff;
                }
            }
            sum &= 0xff;
            if (checksome == sum.ToString("X2"))
            {
                isCorrect = true;
                // Same model check on byte 9 as in Measure_Data_Parse.
                act_data = byte.Parse(str[9], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                if (!device_model && act_data == 0x0A)
                {
                    worng_model = true;
                    Memory_UI_Udate();
                }
                else if (device_model && act_data <= 0x06)
                {
                    worng_model = true;
                    Memory_UI_Udate();
                }
                else
                {
                    worng_model = false;

                    // Memory frames always use their own date and time, whatever time source is
                    // chosen. Bytes 12 and 13 form the record number.
                    year_data = byte.Parse(str[1], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    month_data = byte.Parse(str[2], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    day_data = byte.Parse(str[3], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    hour_data = byte.Parse(str[4], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    mintue_data = byte.Parse(str[5], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    second_data = byte.Parse(str[6], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    spo2_data = ushort.Parse(str[7], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    hr_data = ushort.Parse(str[8], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    memory_msb = int.Parse(str[12], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    memory_lsb = int.Parse(str[13], System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                    
                    // The first valid frame fixes Memory_NO_First, the count the export expects;
                    // msb 2 and lsb 5 give 2 * 32 + 5 = 69.
                    if (isFirst)
                    {
                        Memory_NO_First = (memory_msb * 32) + memory_lsb;
                        isFirst = false;
                    }
                    // Updated on every valid frame; Memory_Data_List saves once this reaches 1.
                    Memory_NO = (memory_msb * 32) + memory_lsb;
                    Memory_UI_Udate();
                }
            } 
            else
            {
                isCorrect = false;
                Memory_UI_Udate();
            }
        }

        private async void Memory_UI_Udate()
        {
            // Every processed memory frame also turns the badge to Connected.
            ShowButtonGreen();
            if (isCorrect)
            {
                memory_error_count = 0;
                if (worng_model)
                {
                    Set_Default();
                    await new MessageDialog("Chosen device model does not correct, please choose another one.", "Warning").ShowAsync();
                }
                else
                {
                    StringBuilder line = new StringBuilder();
                    // Uses the same date and time text as real-time device time; memory rows carry
                    // no alarm columns.
                    date_str = "20" + year_data + "/" + month_data + "/" + day_data;
                    time_str = hour_data.ToString("00") + ":" + mintue_data.ToString("00") + ":" + second_data.ToString("00");

                    // SA300 rows keep the ACT column and SA310 rows drop it, matching the memory
                    // headers.
                    if (!device_model)
                    {
                        line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data).Append(",").Append(act_data);
                        Memory_Data_List(line.ToString());
                    }
                    else
                    {
                        line.Append(date_str).Append(",").Append(time_str).Append(",").Append(spo2_data).Append(",").Append(hr_data);
                        Memory_Data_List(line.ToString());
                    }
                   
                }
            }
            else
            {
                // The first bad memory frame is not logged. The second to ninth in a row are, and
                // the tenth resets the session.
                memory_error_count++;
                if (memory_error_count >= 2 && memory_error_count < 10)
                {
                    Log_List("Error - Data entered is incorrect");
                }
                else
                {
                    if (memory_error_count >= 10)
                    {
                        Set_Default();
                        await new MessageDialog("Please check your device settings or mode.", "Data entered is incorrect").ShowAsync();
                    }
                }

            }
        }

        /// <summary>
        /// Returns a new array with each element moved count places right, wrapping around, and
        /// leaves the input untouched. For length 16 and count 11, elements 5 to 15 move to 0 to 10
        /// and elements 0 to 4 to 11 to 15. Counts at or above the length wrap by modulo, zero
        /// gives a plain copy, and an empty array fails on the modulo.
        /// </summary>
        private static T[] RotateArrayRight<T>(T[] array, int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            count = count % array.Length;
            var rotatedArray = new T[array.Length];
            // The last count elements go first, then the remaining ones follow.
            Array.Copy(array, array.Length - count, rotatedArray, 0, count);
            Array.Copy(array, 0, rotatedArray, count, array.Length - count);
            return rotatedArray;
        }

        private async void DeviceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Matches on the string form of the first newly selected item; any other text leaves
            // device_model unchanged. In memory mode the ACT panel stays hidden whatever the
            // model; in real-time mode its visibility follows the model through the dispatcher.
            switch (e.AddedItems[0].ToString())
            {
                case "SA300":
                    device_model = false;
                    if (function_select)
                        ACT_SP.Visibility = Visibility.Collapsed;
                    else
                        await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, SA300_Visibility);
                    break;
                case "SA310":
                    device_model = true;
                    if (function_select)
                        ACT_SP.Visibility = Visibility.Collapsed;
                    else
                        await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, SA310_Visibility);
                    break;
            }
        }

        private void TimeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Unmatched text keeps the previous time source.
            switch (e.AddedItems[0].ToString())
            {
                case "PC":
                    time_source = false;
                    break;
                case "Device":
                    time_source = true;
                    break;
            }
        }

        private void CycleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Unmatched text keeps the previous cycle. The value only matters in real-time mode,
            // where Measurement_Data_List uses it.
            switch (e.AddedItems[0].ToString())
            {
                case "1 Sec":
                    save_cycle = 1;
                    break;
                case "10 Sec":
                    save_cycle = 10;
                    break;
                case "30 Sec":
                    save_cycle = 30;
                    break;
                case "60 Sec":
                    save_cycle = 60;
                    break;
            }
        }

        /// <summary>
        /// Opens Bluetooth settings, waits five seconds, then runs Reset, which asks first when
        /// unsaved rows exist and otherwise starts a fresh search.
        /// </summary>
        private async void BluetoothButton_Click(object sender, RoutedEventArgs e)
        {
            await Launcher.LaunchUriAsync(new Uri("ms-settings:bluetooth"));
            await Task.Delay(TimeSpan.FromSeconds(5));
            Reset();
        }

        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // A file must exist before connecting, because its header is written on creation and
            // the save routines write to it. Without one, this opens the picker and returns, so
            // the user presses connect again afterwards.
            if (string.IsNullOrWhiteSpace(TextBox_File.Text))
            {
                Log_List("Please create a new file first");
                File_Create_PickerAsync();
                return;
            }

            if (DevicesListBox.SelectedItem != null)
            {
                // The list box holds the DeviceInformation objects that PairedDevices added.
                DeviceInformation deviceInfoDisp = DevicesListBox.SelectedItem as DeviceInformation;
                InitializeServiceAsync(deviceInfoDisp);
            }
            else
            {
                Log_List("Please select a device from the list");
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Mode-specific behaviour lives in Save_File.
            Save_File();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {

            Reset();
        }

        private void Button_Switch_Click(object sender, RoutedEventArgs e)
        {
            // Switches mode by the displayed mode text and leaves dataList alone; Button_Switch is
            // disabled while connected. The file header from creation reflects the mode at that
            // time, but each save writes its own header from the start of the file.
            if (TextBox_Mode.Text == "Memory Data Export")
            {
                function_select = false;
                TextBox_Mode.Text = "Real Time Measure";
                ComboBox_Time_Source.Visibility = Visibility.Visible;
                ComboBox_Save_Cycle.Visibility = Visibility.Visible;
                Date_Time_SP.Visibility = Visibility.Visible;
                SpO2_SP.Visibility = Visibility.Visible;
                Heart_Rata_SP.Visibility = Visibility.Visible;
                SpO2_Alarm_SP.Visibility = Visibility.Visible;
                HR_Alarm_SP.Visibility = Visibility.Visible;
                SaveButton.Visibility = Visibility.Visible;
                // The ACT panel is shown only for SA300.
                if (!device_model)
                    ACT_SP.Visibility = Visibility.Visible;
                else
                    ACT_SP.Visibility = Visibility.Collapsed;
            }
            else if (TextBox_Mode.Text == "Real Time Measure")
            {
                function_select = true;
                TextBox_Mode.Text = "Memory Data Export";
                ComboBox_Time_Source.Visibility = Visibility.Collapsed;
                ComboBox_Save_Cycle.Visibility = Visibility.Collapsed;
                Date_Time_SP.Visibility = Visibility.Collapsed;
                SpO2_SP.Visibility = Visibility.Collapsed;
                Heart_Rata_SP.Visibility = Visibility.Collapsed;
                SpO2_Alarm_SP.Visibility = Visibility.Collapsed;
                HR_Alarm_SP.Visibility = Visibility.Collapsed;
                SaveButton.Visibility = Visibility.Collapsed;
                ACT_SP.Visibility = Visibility.Collapsed;
            }
            else
            {
                function_select = false;
                TextBox_Mode.Text = "Real Time Measure";
                ComboBox_Time_Source.Visibility = Visibility.Visible;
                ComboBox_Save_Cycle.Visibility = Visibility.Visible;
                Date_Time_SP.Visibility = Visibility.Visible;
                SpO2_SP.Visibility = Visibility.Visible;
                Heart_Rata_SP.Visibility = Visibility.Visible;
                SpO2_Alarm_SP.Visibility = Visibility.Visible;
                HR_Alarm_SP.Visibility = Visibility.Visible;
                SaveButton.Visibility = Visibility.Collapsed;
                if (!device_model)
                    ACT_SP.Visibility = Visibility.Visible;
                else
                    ACT_SP.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Prefixes the local time and keeps at most ten lines. Adding an eleventh removes the
        /// oldest and skips scrolling; otherwise the newest line is scrolled into view.
        /// </summary>
        private void Log_List(String str)
        {
            DateTime dt = DateTime.Now;
            String strdate = dt.ToString("yyyy/MM/dd HH:mm:ss");
            ListBox_Log.Items.Add(" " + strdate + " — " + str);
            if (ListBox_Log.Items.Count > 10)
            {
                ListBox_Log.Items.RemoveAt(0);
            }
            else
            {
                ListBox_Log.ScrollIntoView(ListBox_Log.Items[ListBox_Log.Items.Count - 1]);
            }
        }

        private void Button_Path_Click(object sender, RoutedEventArgs e)
        {
            File_Create_PickerAsync();
        }

        async void File_Create_PickerAsync()
        {
            FileSavePicker savePicker = new FileSavePicker();
            // Only .csv is offered, and the suggested name is the current local time in
            // yyyy-MM-dd_HH.mm.ss form.
            savePicker.SuggestedStartLocation = PickerLocationId.Desktop;
            // Dropdown of file types the user can save the file as
            savePicker.FileTypeChoices.Add("CSV (Comma-separated values)", new List<string>() { ".csv" });
            // Default file name if the user does not type one in or select a file to replace
            DateTime dt = DateTime.Now;
            String strdate = dt.ToString("yyyy-MM-dd_HH.mm.ss");
            savePicker.SuggestedFileName = strdate;
            
            // Stays null when the picker is cancelled, and Measure_DataAsync and Memory_DataAsync
            // then do nothing.
            file = await savePicker.PickSaveFileAsync();
            if (file != null)
            {
                // Prevent updates to the remote version of the file until we finish making changes and call CompleteUpdatesAsync.
                CachedFileManager.DeferUpdates(file);
                // write to file
                await FileIO.WriteTextAsync(file, file.Name);
                // Let Windows know that we're finished changing the file so the other app can update the remote version of the file.
                // Completing updates may require Windows to ask for user input.
                FileUpdateStatus status = await CachedFileManager.CompleteUpdatesAsync(file);
                // Only after the provider reports completion is the name shown and the header
                // written; the header is written from offset 0, over the file-name text written
                // just before.
                if (status == FileUpdateStatus.Complete)
                {
                    TextBox_File.Text = file.Name;
                    using (IRandomAccessStream raStream = await file.OpenAsync(FileAccessMode.ReadWrite))
                    using (IOutputStream outStream = raStream.GetOutputStreamAt(0))
                    {
                        using (var dataWriter = new DataWriter(outStream))
                        {
                            // Four header variants by mode and model at creation time; the
                            // real-time ones end with three alarm columns.
                            if (!function_select)
                                if (!device_model)
                                    dataWriter.WriteString(
                                        "Date,Time,SpO2,Heart Rate,ACT,SpO2 Low Alarm,Heart Rate High Alarm,Heart Rate Low Alarm");
                                else
                                    dataWriter.WriteString(
                                        "Date,Time,SpO2,Heart Rate,SpO2 Low Alarm,Heart Rate High Alarm,Heart Rate Low Alarm");
                            else if (!device_model)
                                dataWriter.WriteString(
                                    "Date,Time,SpO2,Heart Rate,ACT");
                            else
                                dataWriter.WriteString(
                                    "Date,Time,SpO2,Heart Rate");
                            // StoreAsync commits the buffered string to the stream before it is
                            // flushed and the writer is disposed.
                            await dataWriter.StoreAsync();
                            await outStream.FlushAsync();
                        }
                    }
                    Log_List("File has been created: " + file.Name);
                }
                else
                {
                    await new MessageDialog("Unable to create directory or file.", "File creation failed").ShowAsync();
                }
            }
            else
            {
                Log_List("File creation cancelled");
            }
        }

        private void Measurement_Data_List(String str)
        {
            // Keeps one row out of every save_cycle calls: with save_cycle 10, calls 1 to 9 only
            // advance cycle_count and the tenth adds the row and resets it to 0. A save_cycle
            // outside the four cases stores nothing.
            cycle_count++;
            switch (save_cycle)
            {
                case 1:
                    if (cycle_count == 1)
                    {
                        cycle_count = 0;
                        dataList.Add(str);
                        TextBox_Count.Text = dataList.Count.ToString();
                    }
                    break;
                case 10:
                    if (cycle_count == 10)
                    {
                        cycle_count = 0;
                        dataList.Add(str);
                        TextBox_Count.Text = dataList.Count.ToString();
                    }
                    break;
                case 30:
                    if (cycle_count == 30)
                    {
                        cycle_count = 0;
                        dataList.Add(str);
                        TextBox_Count.Text = dataList.Count.ToString();
                    }
                    break;
                case 60:
                    if (cycle_count == 60)
                    {
                        cycle_count = 0;
                        dataList.Add(str);
                        TextBox_Count.Text = dataList.Count.ToString();
                    }
                    break;
            }
        }

        private void Memory_Data_List(String str)
        {
            // Every row goes into dataList_Temp, and dataList is rebuilt as its distinct rows, so
            // a frame repeated with identical content counts once. The first row triggers the log
            // of the expected total.
            dataList_Temp.Add(str);
            if (dataList_Temp.Count == 1)
                Log_List("There are "+ Memory_NO_First + " records in memory");
            dataList = dataList_Temp.Distinct().ToList();
            TextBox_Count.Text = dataList.Count.ToString();

            // Already false here after any valid memory frame, since the parser clears it before
            // this runs.
            if (!(isFirst))
            {
                // Export ends when a frame numbered 1 arrives: with 69 distinct rows after 69 were
                // announced it saves directly, otherwise it logs the mismatch and saves anyway.
                if (Memory_NO == 1 && dataList.Count == Memory_NO_First)
                    Memory_DataAsync();
                else if (Memory_NO == 1 && dataList.Count != Memory_NO_First)
                {
                    Log_List("The number of received records is incorrect.");
                    Memory_DataAsync();
                }
            }
        }

        async void Measure_DataAsync()
        {
            // Nothing happens without a file. The connection is torn down before writing, so no
            // readings arrive during the save and the session ends either way.
            if (file != null)
            {
                bool isError = false;
                Log_List("File is saving now, please wait...");

                try
                {
                    if (dispatcherTimer != null)
                    {
                        dispatcherTimer.Stop();
                        dispatcherTimer = null;
                    }
                    RMreader = null;
                    if (RMservice != null)
                    {
                        RMservice.Dispose();
                        RMservice = null;
                    }
                    // Writes from offset 0, replacing the header from file creation with the
                    // current header followed by every row, separated by "\n".
                    using (IRandomAccessStream raStream = await file.OpenAsync(FileAccessMode.ReadWrite))
                    using (IOutputStream outStream = raStream.GetOutputStreamAt(0))
                    {
                        using (var dataWriter = new DataWriter(outStream))
                        {
                            for (int i = 0; i < dataList.Count; i++)
                            {
                                if (i == 0)
                                    if(!device_model)
                                        dataWriter.WriteString(
                                            "Date,Time,SpO2,Heart Rate,ACT,SpO2 Low Alarm,Heart Rate High Alarm,Heart Rate Low Alarm" +
                                            "\n" + dataList[i]);
                                    else
                                        dataWriter.WriteString(
                                            "Date,Time,SpO2,Heart Rate,SpO2 Low Alarm,Heart Rate High Alarm,Heart Rate Low Alarm" +
                                            "\n" + dataList[i]);

                                else
                                    dataWriter.WriteString(
                                        "\n" + dataList[i]);
                            }

                            await dataWriter.StoreAsync();
                            await outStream.FlushAsync();
                        }
                    }
                }
                catch
                {
                    isError = true;
                }

                // On failure the rows stay in dataList: OK keeps them so Reset can offer Save File
                // again, while Reset, also chosen by escape, discards them through Set_Default.
                if (isError)
                {
                    MessageDialog message = new MessageDialog("The process cannot access the file because it is being used by another process.\nFile name: " + file.Name, "Cannot access file");
                    message.Commands.Add(new UICommand("OK", Cannot_Access_CommandInvokedHandler));
                    message.Commands.Add(new UICommand("Reset", Cannot_Access_CommandInvokedHandler));
                    // Set the command that will be invoked by default
                    message.DefaultCommandIndex = 0;
                    // Set the command to be invoked when escape is pressed
                    message.CancelCommandIndex = 1;
                    await message.ShowAsync();
                }
                else
                {
                    Log_List("File saved successfully");
                    // Set_Default clears dataList before the dialog, so nothing remains to save.
                    Set_Default();
                    await new MessageDialog("File saved successfully.", "Finished").ShowAsync();
                }
            }
        }

        private void Cannot_Access_CommandInvokedHandler(IUICommand command)
        {
            if (command.Label == "Reset")
                Set_Default();
        }

        async void Memory_DataAsync()
        {
            // isSaved is set before writing and cleared on failure, so further number-1 frames are
            // ignored while a save runs or after it succeeds, yet a failed save can be retried.
            if (file != null && !isSaved)
            {
                Log_List("File is saving now, please wait...");
                bool isError = false;

                try
                {
                    if (dispatcherTimer != null)
                    {
                        dispatcherTimer.Stop();
                        dispatcherTimer = null;
                    }
                    RMreader = null;
                    if (RMservice != null)
                    {
                        RMservice.Dispose();
                        RMservice = null;
                    }

                    isSaved = true;
                    using (IRandomAccessStream raStream = await file.OpenAsync(FileAccessMode.ReadWrite))
                    using (IOutputStream outStream = raStream.GetOutputStreamAt(0))
                    {
                        using (var dataWriter = new DataWriter(outStream))
                        {
                            for (int i = 0; i < dataList.Count; i++)
                            {
                                // Memory headers have no alarm columns; SA300 adds ACT.
                                if (i == 0)
                                    if (!device_model)
                                        dataWriter.WriteString(
                                            "Date,Time,SpO2,Heart Rate,ACT" +
                                            "\n" + dataList[i]);
                                    else
                                        dataWriter.WriteString(
                                            "Date,Time,SpO2,Heart Rate" +
                                            "\n" + dataList[i]);

                                else
                                    dataWriter.WriteString(
                                        "\n" + dataList[i]);
                            }

                            await dataWriter.StoreAsync();
                            await outStream.FlushAsync();
                        }
                    }
                }
                catch
                {
                    isError = true;
                }

                if (isError)
                {
                    isSaved = false;
                    MessageDialog message = new MessageDialog("The process cannot access the file because it is being used by another process.\nFile name: " + file.Name, "Cannot access file");
                    message.Commands.Add(new UICommand("OK", Cannot_Access_CommandInvokedHandler));
                    message.Commands.Add(new UICommand("Reset", Cannot_Access_CommandInvokedHandler));
                    // Set the command that will be invoked by default
                    message.DefaultCommandIndex = 0;
                    // Set the command to be invoked when escape is pressed
                    message.CancelCommandIndex = 1;
                    await message.ShowAsync();
                }
                else
                {
                    isSaved = true;
                    Log_List("File saved successfully");
                    Set_Default();
                    await new MessageDialog("Memory data transfer completed.", "Finished").ShowAsync();
                }
            }
        }

        void Save_File()
        {
            // In memory mode the Save button is hidden and this goes to Reset, which offers Save
            // File when rows exist. In real-time mode it saves when there are rows and otherwise
            // just resets.
            if (function_select)
            {
                Reset();
            }
            else
            {
                if (dataList.Count != 0)
                    Measure_DataAsync();
                else
                    Reset();
            }
        }

        async void Reset()
        {
            // Asks only when rows are unsaved; "Save File" is the default and escape picks
            // "Reset", which discards them. The two handlers differ only in which save routine
            // they call.
            if (!function_select)
            {
                if (dataList.Count != 0)
                {
                    MessageDialog message = new MessageDialog("The measurement record has not been saved. Are you sure you want to reset it?", "Warning");
                    message.Commands.Add(new UICommand("Save File", Measure_Confirm_Reset_CommandInvokedHandler));
                    message.Commands.Add(new UICommand("Reset", Measure_Confirm_Reset_CommandInvokedHandler));
                    // Set the command that will be invoked by default
                    message.DefaultCommandIndex = 0;
                    // Set the command to be invoked when escape is pressed
                    message.CancelCommandIndex = 1;
                    await message.ShowAsync();
                }
                else
                    Set_Default();
            }
            else
            {
                if (dataList.Count != 0)
                {
                    MessageDialog message = new MessageDialog("The memory record has not been saved. Are you sure you want to reset it?", "Warning");
                    message.Commands.Add(new UICommand("Save File", Memory_Confirm_Reset_CommandInvokedHandler));
                    message.Commands.Add(new UICommand("Reset", Memory_Confirm_Reset_CommandInvokedHandler));
                    // Set the command that will be invoked by default
                    message.DefaultCommandIndex = 0;
                    // Set the command to be invoked when escape is pressed
                    message.CancelCommandIndex = 1;
                    await message.ShowAsync();
                }
                else
                    Set_Default();
            }
        }

        private void Measure_Confirm_Reset_CommandInvokedHandler(IUICommand command)
        {
            // Save File runs the real-time save, which ends the session itself on success.
            if (command.Label == "Save File")
            {
                Measure_DataAsync();
            }
            else if (command.Label == "Reset")
            {
                Set_Default();
            }
        }

        private void Memory_Confirm_Reset_CommandInvokedHandler(IUICommand command)
        {
            // Save File runs the memory save, which skips when isSaved is already set.
            if (command.Label == "Save File")
            {
                Memory_DataAsync();
            }
            else if (command.Label == "Reset")
            {
                Set_Default();
            }
        }

        private void Set_Default()
        {
            // Returns the page to a fresh, disconnected session but keeps the chosen mode, model,
            // time source and save cycle. PairedDevices starts before the log is cleared, yet it
            // logs only after its awaits, so its messages survive the clear.
            deviceConnectionState = false;

            isCorrect = false;
            isFirst = true;
            isSaved = false;
            worng_model = false;

            cycle_count = 0;
            measure_error_count = 0;
            memory_error_count = 0;
            Memory_NO = 0;
            Memory_NO_First = 0;
            hexString = string.Empty;
            PairedDevices();
            // Clearing the name forces a new file before the next connect.
            TextBox_File.Text = "";
            ListBox_Log.Items.Clear();
            dataList.Clear();
            dataList_Temp.Clear();
            BtnConnect.IsEnabled = true;
            BluetoothButton.IsEnabled = true;
            Button_Switch.IsEnabled = true;
            Button_Picker.IsEnabled = true;
            ComboBox_Device_Model.IsEnabled = true;
            ComboBox_Time_Source.IsEnabled = true;
            ComboBox_Save_Cycle.IsEnabled = true;
            ResetButton.IsEnabled = true;


            // Stops the liveness timer, drops the characteristic and disposes the GATT service, so
            // no reference to the old connection remains.
            if (dispatcherTimer != null)
            {
                dispatcherTimer.Stop();
                dispatcherTimer = null;
            }
            RMreader = null;
            if (RMservice != null)
            {
                RMservice.Dispose();
                RMservice = null;
            }
            Clear_UI();

        }

        private void Clear_UI()
        {
            // Gives the badges the neutral translucent white background; used by Set_Default and
            // by Ping_Device when the device becomes unreachable.
            ShowButtonGray();
            TextBox_Year.Text = "";
            TextBox_Month.Text = "";
            TextBox_Day.Text = "";
            TextBox_Hour.Text = "";
            TextBox_Minute.Text = "";
            TextBox_Second.Text = "";
            TextBox_SPO2.Text = "";
            TextBox_Pulse_Rate.Text = "";
            TextBox_ACT.Text = "";
            TextBox_Count.Text = "0";
            SPO2_Alarm.Content = "";
            SPO2_Alarm.Background = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255));
            HR_Alarm.Content = "";
            HR_Alarm.Background = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255));
        }

        private void ShowButtonGreen()
        {
            // Changes only while the badge reads "Disconnected", so the brush is not replaced on
            // every frame.
            if (ConnectState.Content.ToString().Equals("Disconnected"))
            {
                ConnectState.Content = "Connected";
                ConnectState.Background = new SolidColorBrush(Color.FromArgb(255, 80, 200, 60));
            }
        }

        private void ShowButtonGray()
        {
            // Called when the connection is lost or the UI is cleared.
            ConnectState.Content = "Disconnected";
            ConnectState.Background = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255));
        }

        /// <summary>
        /// Dispatched from DeviceComboBox_SelectionChanged in real-time mode: SA300 shows the ACT
        /// panel, SA310 hides it.
        /// </summary>
        private void SA300_Visibility() => ACT_SP.Visibility = Visibility.Visible;

        private void SA310_Visibility() => ACT_SP.Visibility = Visibility.Collapsed;
    }
}
