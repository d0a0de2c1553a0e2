/*
 * Settings window for eight tablet buttons. Each button's chosen function is stored by name in the
 * application settings and pushed through the shared named-pipe client to a controller as a
 * two-bit mode field, plus a scan-code list for keystrokes. The constructor reads device state
 * over the pipe and repairs settings the hardware cannot honour. It then builds a mask of allowed
 * functions per button and calls Update_Button_Tag for every button, which writes each button's
 * Tag text and sends its mode. Clicking a Button1..Button8 element selects that button and enables
 * only the function radio buttons its mask allows; checking a function calls SetButtonSetting and
 * then Update_Button_Tag, and buttons 3 and 4 are kept as a pair. Pipe events are marshalled to
 * the UI thread and run through HotKeyFunction, and closing only hides the window to a tray icon
 * unless the session is ending.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Image = System.Windows.Controls.Image;
using RadioButton = System.Windows.Controls.RadioButton;

namespace ButtonSettings
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Mapping type that WPFKeyToScancode passes to MapVirtualKey, so a virtual-key code comes
        /// back as a scan code whose high byte carries an 0xE0 or 0xE1 prefix when the key has one;
        /// SetKeystrokeWithIndex splits that prefix into KEY_E0 or KEY_E1.
        /// </summary>
        private const UInt32 MAPVK_VK_TO_VSC_EX = 0x04;

        /// <summary>
        /// Key matrix flag for an 0xE0-prefixed scan code.
        /// </summary>
        private const Byte KEY_E0 = 2;

        /// <summary>
        /// Key matrix flag for an 0xE1-prefixed scan code.
        /// </summary>
        private const Byte KEY_E1 = 4;

        /// <summary>
        /// Win32 key-mapping call; WPFKeyToScancode is its only caller here and always passes
        /// MAPVK_VK_TO_VSC_EX as the mapping type.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern UInt32 MapVirtualKey(UInt32 uCode, UInt32 uMapType);                 

        /// <summary>
        /// Model string handed to the keystroke and application dialogs before they are shown;
        /// nothing else here reads it.
        /// </summary>
        private string ProjectModel = "TK25C";

        /// <summary>
        /// Each function is a single bit, so a button's allowed set is the OR of several members
        /// and is tested with (mask &amp; f) == f. Button_Disabled is zero, so that test passes for
        /// every mask and it is always selectable. Member names must match the names of the radio
        /// buttons, because code looks them up with FindName(Name), and stored settings are member
        /// names read back with Enum.Parse, so renaming a member breaks both. A member's position k
        /// in Enum.GetNames order selects the image pair 2k and 2k+1 in FunctionImages.
        /// </summary>
        [Flags]
        private enum ButtonFunctions
        {
            Button_Disabled = 0x0,
            Rotate_Display = 0x1,
            Touch_Screen = 0x2,
            Screen_Brightness_Down = 0x4,
            Screen_Brightness_Up = 0x8,
            Volume_Down = 0x10,
            Volume_Up = 0x20,
            Windows_Explorer = 0x40,
            Browse_the_Web = 0x80,
            Read_EMail = 0x100,
            Keystroke = 0x200,
            Application = 0x400,
            Camera = 0x800
        }

        /// <summary>
        /// Per-button mode that SetButtonECSetting writes as a two-bit value: Disable 0, ScanCode
        /// 1, Hardware1 2, Hardware2 3. A fifth member would not fit those fields.
        /// </summary>
        private enum ButtonECData
        {
            Disable,
            ScanCode,
            Hardware1,
            Hardware2
        }
        /// <summary>
        /// Allowed-function mask per button, indexed by button number minus one, so button 1 uses
        /// element 0. The constructor fills it once, with element 1 depending on IsGSensorEnabled,
        /// element 5 on Is3GModule and element 7 on IsCCDEnable.
        /// </summary>
        ButtonFunctions[] SupportFunctions = new ButtonFunctions[ButtonNumber];

        /// <summary>
        /// Preferred window size; its height-to-width ratio is kept when the primary screen is
        /// narrower than this width.
        /// </summary>
        private const double WindowWidth = 871;
        private const double WindowHeight = 545;
        /// <summary>
        /// Two images per ButtonFunctions member, normal then grey, giving 26 entries for 13
        /// members. LoadFunctionImages fills the list, and Update_Button_Tag swaps the rotate and
        /// touch-screen pairs as their state changes.
        /// </summary>
        private List<Image> FunctionImages = new List<Image>();
        /// <summary>
        /// Four variants for each array: index 0 is on, 1 on grey, 2 off, 3 off grey. They are
        /// copied into FunctionImages at the Rotate_Display and Touch_Screen pairs.
        /// </summary>
        private Image[] AutoRoatateImages = new Image[4];
        private Image[] TouchScreenImages = new Image[4];
        /// <summary>
        /// Device state read over the pipe in the constructor and refreshed by power and pipe
        /// events. These flags decide which functions a button supports, which images show and what
        /// Tag text Update_Button_Tag writes.
        /// </summary>
        private bool Is3GModule = true;
        private bool IsWiFiAttached = true;
        private bool IsGSensorEnabled = false;
        private bool IsAutoRotateOn = false;
        private bool IsTouchSceenOn = false;
        private bool Is3GEnabled = false;
        private bool IsWiFiEnabled = false;
        /// <summary>
        /// Set when button 1 is stored as Button_Disabled. Button_Disabled_Click toggles it, so the
        /// same radio button switches button 1 between disabled and its empty default.
        /// </summary>
        private bool SASDisable = false;
        /// <summary>
        /// Set only by SystemEvents_SessionEnding here; while it is false, MainWindow_Closing
        /// cancels every close and hides the window instead.
        /// </summary>
        private bool SessionEnding = false;
        /// <summary>
        /// Toggle state for button 6. True stores Button_Disabled; false stores the empty setting,
        /// which Update_Button_Tag turns into the wireless-mode button when a 3G module is present.
        /// </summary>
        private bool Is3GButtonDisabled = true;
        private bool IsCCDEnable = true;

        /// <summary>
        /// Button numbers run from 1 to ButtonNumber. The settings accessors take the number
        /// directly, and SupportFunctions takes the number minus one.
        /// </summary>
        private const int ButtonNumber = 8;
        /// <summary>
        /// Number of the button last picked in Button_Click, parsed from the element name. It stays
        /// 0 until then, and most function handlers store their choice for this button.
        /// </summary>
        private int ButtonSelected = 0;


        private NotifyIcon SystemTray;
        /// <summary>
        /// Shown with OK and Cancel by the handlers that move button 5 to another function while
        /// IsTouchSceenOn is false. Cancel keeps Touch_Screen selected and leaves the stored
        /// setting unchanged.
        /// </summary>
        private const string MessageboxText_TouchScreen = "You are about to disable the Touch ScreenToggle Button on your Tablet PC while the Touch Screen is currently disabled.If your Tablet PC does not include a Digitizer,you will need to plug in a mouse to control the system.";
        private const string MessageboxCaption_TouchScreen = "Tablet Button Settings";

        /// <summary>
        /// Order matters here. Device flags are read before the support masks and images are built,
        /// because both depend on them. LoadFunctionImages must fill the 26-entry FunctionImages
        /// list before the Update_Button_Tag loop indexes into it. That loop then pushes every
        /// button's stored mode and keystroke to the controller, so the hardware follows the saved
        /// settings at each start.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // When the registry flag reports a first start, the flag is cleared and all saved
            // button settings return to their defaults, so this reset happens once.
            if (Flag_FirstStart_Check() == true)
            {
                Flag_FirstStart_SetZero();
                Properties.Settings.Default.Reset();
            }
            // The three SystemEvents handlers attached here are detached again in
            // SystemEvents_SessionEnding.
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
            this.Closing += new CancelEventHandler(MainWindow_Closing);
            this.StateChanged += new EventHandler(MainWindow_StateChanged);
            Microsoft.Win32.SystemEvents.SessionEnding += new SessionEndingEventHandler(SystemEvents_SessionEnding);
            Microsoft.Win32.SystemEvents.DisplaySettingsChanging += new EventHandler(SystemEvents_DisplaySettingsChanging);
            Microsoft.Win32.SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            UInt32 ret_rot = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetAutoFunctionStatus, 0);//IsRotationOn
            // Auto-rotation takes the saved preference only when a G-sensor is present; without
            // one it is forced off.
            IsGSensorEnabled = ((ret_rot & 0x8) == 0x8);//IsGsensorEnable
            IsAutoRotateOn = IsGSensorEnabled;
            if (IsGSensorEnabled)
            {
                IsAutoRotateOn = GetAutoRotateOn_State();
            }
            // Bit 0 of the auto-function status carries the rotation state. OR with 1 sets it; AND
            // with 0xFE clears it and also drops anything above the low byte. Example: a status of
            // 0x09 with rotation off becomes 0x08.
            ret_rot = IsAutoRotateOn ? ret_rot | (0x1) : ret_rot & 0xFE;//Rotation index
            // The adjusted word is sent back as 16 bits, so the controller's rotation bit now
            // matches the saved preference.
            namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.SetAutoFunctionStatus, (UInt16)ret_rot);

            UInt32 ret_module = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetAttachedDevice1, 0);//IsModuleOn
            UInt32 ret_ctrl = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetDeviceStatus1, 0);//IsModuleControlOn
            // Presence and on/off state come from two different words. Update_Button_Tag combines
            // IsWiFiAttached with IsWiFiEnabled when it builds button 6's wireless-mode text.
            Is3GModule = ((ret_module & 0x4) == 0x4);
            Is3GEnabled = ((ret_ctrl & 0x4) == 0x4);
            IsWiFiAttached = ((ret_module & 0x1) == 0x1);
            IsWiFiEnabled = ((ret_ctrl & 0x1) == 0x1);

            // The same bit of this word is read again on resume and by HotKeyFunction to refresh
            // IsTouchSceenOn.
            UInt32 ret_touch = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetDeviceStatus3, 0);//IsTouchscreenOn
            IsTouchSceenOn = ((ret_touch & 0x2) == 0x2);

            UInt32 ret_ccd = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetRFSwitchStatus, 0);//IsRFEnable
            // Only a status of exactly 1 counts as enabled. If it is not and button 8
            // (ButtonNumber) is stored as Camera, the setting falls back to Read_EMail. Further
            // down, Camera is also left out of button 8's mask, so it cannot be chosen again.
            IsCCDEnable = (ret_ccd == 0x1);
            if ((IsCCDEnable == false) && (GetButtonSetting(ButtonNumber) == ButtonFunctions.Camera.ToString()))
            {
                SetButtonSetting(ButtonNumber, ButtonFunctions.Read_EMail.ToString());
            }

            // Setting the supported functions bit base of each button
            SupportFunctions[0] = ButtonFunctions.Button_Disabled;
            // With a G-sensor, button 2 is restricted to Rotate_Display, which then toggles
            // auto-rotation. Without one, it may also take any of the five launch-type functions.
            if (IsGSensorEnabled)
            {
                SupportFunctions[1] = ButtonFunctions.Rotate_Display;
            }
            else
            {
                SupportFunctions[1] = ButtonFunctions.Rotate_Display |
                                    ButtonFunctions.Windows_Explorer |
                                    ButtonFunctions.Browse_the_Web |
                                    ButtonFunctions.Read_EMail |
                                    ButtonFunctions.Keystroke |
                                    ButtonFunctions.Application;
            }
            // Buttons 3 and 4 each offer one half of the brightness and volume pairs: 3 has the Up
            // functions and 4 the Down functions. The Checked handlers for these functions set
            // both buttons together.
            SupportFunctions[2] = (ButtonFunctions.Screen_Brightness_Up |
                                ButtonFunctions.Volume_Up |
                                ButtonFunctions.Windows_Explorer |
                                ButtonFunctions.Browse_the_Web |
                                ButtonFunctions.Read_EMail |
                                ButtonFunctions.Keystroke |
                                ButtonFunctions.Application);
            SupportFunctions[3] = (ButtonFunctions.Screen_Brightness_Down |
                                ButtonFunctions.Volume_Down |
                                ButtonFunctions.Windows_Explorer |
                                ButtonFunctions.Browse_the_Web |
                                ButtonFunctions.Read_EMail |
                                ButtonFunctions.Keystroke |
                                ButtonFunctions.Application);
            // Button 5 is the only button whose mask contains Touch_Screen.
            SupportFunctions[4] = (ButtonFunctions.Touch_Screen |
                                ButtonFunctions.Windows_Explorer |
                                ButtonFunctions.Browse_the_Web |
                                ButtonFunctions.Read_EMail |
                                ButtonFunctions.Keystroke |
                                ButtonFunctions.Application);
            // With a 3G module, button 6's mask is zero, so only Button_Disabled passes. Any other
            // stored function is cleared to the empty setting, which Update_Button_Tag treats as
            // wireless mode, and Is3GButtonDisabled becomes false to match. Without the module an
            // empty setting only shows "Button Disabled", so it is replaced by Windows_Explorer.
            if (Is3GModule)
            {
                SupportFunctions[5] = ButtonFunctions.Button_Disabled;
                if ((GetButtonSetting(6) != String.Empty) && (GetButtonSetting(6) != ButtonFunctions.Button_Disabled.ToString()))
                {
                    SetButtonSetting(6, String.Empty);
                    Is3GButtonDisabled = false;
                }
            }
            else
            {
                SupportFunctions[5] = ButtonFunctions.Windows_Explorer |
                                    ButtonFunctions.Browse_the_Web |
                                    ButtonFunctions.Read_EMail |
                                    ButtonFunctions.Keystroke |
                                    ButtonFunctions.Application;
                if (GetButtonSetting(6) == String.Empty)
                {
                    SetButtonSetting(6, ButtonFunctions.Windows_Explorer.ToString());
                }
            }
            SupportFunctions[6] = ButtonFunctions.Windows_Explorer |
                                ButtonFunctions.Browse_the_Web |
                                ButtonFunctions.Read_EMail |
                                ButtonFunctions.Keystroke |
                                ButtonFunctions.Application;
            SupportFunctions[7] = ButtonFunctions.Windows_Explorer |
                                ButtonFunctions.Browse_the_Web |
                                ButtonFunctions.Read_EMail |
                                ButtonFunctions.Keystroke |
                                ButtonFunctions.Application;
            // Camera is offered on button 8 only while IsCCDEnable is true, matching the fallback
            // above.
            if (IsCCDEnable)
            {
                SupportFunctions[7] |= ButtonFunctions.Camera;
            }

            LoadFunctionImages();

            // Runs for buttons 1 to 8 inclusive. Besides setting Tag text, each call writes that
            // button's mode field through the pipe, and for Keystroke also its scan codes.
            for (int button_index = 1; button_index <= ButtonNumber; button_index++)
            {
                Update_Button_Tag(button_index);
            }
            // From here on pipe events reach ACPIEventCallback. MainWindow_Closing stops delivery
            // and detaches the handler when the session ends.
            namedpipeClass.RequestStartEvent();
            namedpipeClass.ACPIEventCallback += new NamedPipeClass.ACPIEventDelegate(ACPIEventCallback);

            // The tray icon is the way back to the window after MainWindow_Closing hides it. Any
            // click restores the window, and its text is the window title.
            SystemTray = new NotifyIcon();
            SystemTray.MouseClick += new System.Windows.Forms.MouseEventHandler(SystemTray_MouseClick);
            SystemTray.Text = Title;
            // The icon file is expected as app.ico in the folder of the running assembly.
            String exePath = Assembly.GetExecutingAssembly().Location;
            String ico = Path.GetDirectoryName(exePath) + "\\app.ico";
            SystemTray.Icon = new Icon(ico);
            SystemTray.Visible = true;
        }

        private static readonly string g_strWorkPath = System.Windows.Forms.Application.StartupPath;
        /// <summary>
        /// One pipe client shared by every instance. As a static field it exists before the
        /// constructor first runs, which lets the constructor use it straight away.
        /// </summary>
        private static NamedPipeClass namedpipeClass = new NamedPipeClass();

        /// <summary>
        /// Returns true when the key exists and its FirstStart value reads "1", or when the key
        /// exists without that value, because the default "1" then applies. When the key is missing
        /// it is created with FirstStart "0" and the method returns false.
        /// </summary>
        private bool Flag_FirstStart_Check()
        {
            string subKey = @"Software\ButtonSettings\T12i_T12iL\";
            string name = "FirstStart";
            string value = "1";
            bool ret = false;
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(subKey);
            if (regKey != null)
            {
                value = regKey.GetValue(name, value).ToString();
                regKey.Close();
            }
            else
            {
                regKey = Registry.CurrentUser.CreateSubKey(subKey);
                value = "0";
                regKey.SetValue(name, value);
                regKey.Close();
            }
            if (value == "1")
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Writes FirstStart as the string "0" under the same key Flag_FirstStart_Check reads,
        /// addressed here by the full HKEY_CURRENT_USER path that Registry.SetValue needs; the two
        /// paths must stay in step.
        /// </summary>
        private void Flag_FirstStart_SetZero()
        {
            string name = @"HKEY_CURRENT_USER\Software\ButtonSettings\T12i_T12iL\";
            string keyname = "FirstStart";
            string value = "0";
            Registry.SetValue(name, keyname, value, RegistryValueKind.String);
        }

        /// <summary>
        /// On resume, rotation and touch-screen state are read again and written back, and on
        /// suspend the window hides from the taskbar. Every power-mode change, including modes
        /// other than these two, then refreshes all eight buttons, which also resends their modes
        /// and keystrokes.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                UInt32 ret_val = 0;
                // Rotation is re-applied only with a G-sensor, and the saved preference, not the
                // controller's current bit, decides bit 0 again.
                if (IsGSensorEnabled)
                {
                    ret_val = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetAutoFunctionStatus, 0);//IsRotationOn
                    IsAutoRotateOn = GetAutoRotateOn_State();
                    ret_val = (IsAutoRotateOn ? ret_val | (0x1) : ret_val & 0xFE);//Rotation index
                    namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.SetAutoFunctionStatus, (UInt16)ret_val);
                    Update_Button_Tag(2);
                }
                UInt32 tempret_val = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetDeviceStatus3, 0);//IsTouchscreenOn
                IsTouchSceenOn = ((tempret_val & 0x2) == 0x2);
                Update_Button_Tag(5);
            }
            else if (e.Mode == PowerModes.Suspend)
            {
                this.WindowState = WindowState.Minimized;
                this.ShowInTaskbar = false;
            }
            for (int button_index = 1; button_index <= ButtonNumber; button_index++)
            {
                Update_Button_Tag(button_index);
            }
        }

        /// <summary>
        /// Keeps the preferred size while the primary screen is wider than 871 units; otherwise the
        /// window takes the screen width and keeps the 545:871 ratio. Example: an 800-wide screen
        /// gives 800 by about 500.6.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanging(object sender, EventArgs e)
        {
            const double aspectRatio = (WindowHeight / WindowWidth);
            if (WindowWidth < SystemParameters.PrimaryScreenWidth)
            {
                this.Width = WindowWidth;
                this.Height = WindowHeight;
            }
            else
            {
                this.Width = SystemParameters.PrimaryScreenWidth;
                this.Height = (SystemParameters.PrimaryScreenWidth * aspectRatio);
            }
        }

        /// <summary>
        /// Detaches the three SystemEvents handlers added in the constructor, then sets
        /// SessionEnding before calling Close. MainWindow_Closing therefore lets the close through
        /// and tears down the tray icon and pipe events.
        /// </summary>
        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            Microsoft.Win32.SystemEvents.SessionEnding -= new SessionEndingEventHandler(SystemEvents_SessionEnding);
            Microsoft.Win32.SystemEvents.DisplaySettingsChanging -= new EventHandler(SystemEvents_DisplaySettingsChanging);
            Microsoft.Win32.SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            SessionEnding = true;
            Close();
        }

        /// <summary>
        /// Same sizing rule as SystemEvents_DisplaySettingsChanging, applied once when the window
        /// first loads; the window also starts out of the taskbar.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.ShowInTaskbar = false;
            const double aspectRatio = (WindowHeight / WindowWidth);
            if (WindowWidth < SystemParameters.PrimaryScreenWidth)
            {
                this.Width = WindowWidth;
                this.Height = WindowHeight;
            }
            else
            {
                this.Width = SystemParameters.PrimaryScreenWidth;
                this.Height = (SystemParameters.PrimaryScreenWidth * aspectRatio);
            }
        }

        /// <summary>
        /// Called by the pipe client with an event code. The work goes to a new thread that blocks
        /// on Dispatcher.Invoke, so the body runs on the UI thread, where controls may be touched,
        /// while this method returns at once. Each event starts its own thread.
        /// </summary>
        private void ACPIEventCallback(int Event)
        {
            ThreadStart starter = delegate
            {
                this.Dispatcher.Invoke((Action)delegate
                {
                    // The controller keeps the rotation step. Values 0 to 3 are applied as 0, 90,
                    // 180 and 270 degrees, and any other value leaves the screen unchanged.
                    if (Event == 0xD7)//HotkeyRotate
                    {
                        UInt32 ret_val;
                        ret_val = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetRotatationStatus, 0);//Get Rotation Setting

                        ScreenRotate.RotateClass rotate = new ScreenRotate.RotateClass();
                        switch (ret_val)
                        {
                            case 0://DEGREES_0
                                rotate.RotateDirect(ScreenRotate.Direction.DMDO_DEFAULT);
                                break;

                            case 1://DEGREES_90
                                rotate.RotateDirect(ScreenRotate.Direction.DMDO_90);
                                break;

                            case 2://DEGREES_180
                                rotate.RotateDirect(ScreenRotate.Direction.DMDO_180);
                                break;

                            case 3://DEGREES_270
                                rotate.RotateDirect(ScreenRotate.Direction.DMDO_270);
                                break;
                        }
                    }
                    else if (Event == 0xE085)//HotkeyDisplay
                    {
                        // Hotkey and program-key codes map to button numbers, and HotKeyFunction
                        // runs whatever function that button stores.
                        HotKeyFunction(3);
                    }
                    else if (Event == 0xE086)//HotkeyBrightness
                    {
                        HotKeyFunction(4);
                    }
                    else if (Event == 0xE087)//HotkeyVolume
                    {
                        HotKeyFunction(2);
                    }
                    else if (Event == 0xE081)//ProgramKey1
                    {
                        HotKeyFunction(5);
                    }
                    else if (Event == 0xE082)//ProgramKey2
                    {
                        HotKeyFunction(6);
                    }
                    else if (Event == 0xE083)//ProgramKey3
                    {
                        HotKeyFunction(7);
                    }
                    else if (Event == 0xE084)//ProgramKey4
                    {
                        HotKeyFunction(8);
                    }
                    else if (Event == 0xE00F)//Wifi3G
                    {
                        // Re-reads the WiFi and 3G control bits and rebuilds button 6's Tag text,
                        // which shows both.
                        UInt32 ret_val;
                        ret_val = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetDeviceStatus1, 0);//IsModuleControlOn
                        Is3GEnabled = ((ret_val & 0x4) == 0x4);
                        IsWiFiEnabled = ((ret_val & 0x1) == 0x1);
                        Update_Button_Tag(6);
                    }
                });
            };
            new Thread(starter).Start();
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Unless SessionEnding is set, the close is cancelled and the window is minimized and
        /// taken out of the taskbar, leaving the tray icon as the way back. When the session is
        /// ending, the tray icon is hidden and disposed, and pipe event delivery stops and its
        /// handler is removed.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (SessionEnding == false)
            {
                e.Cancel = true;
                this.WindowState = WindowState.Minimized;
                this.ShowInTaskbar = false;
            }
            else
            {
                SystemTray.Visible = false;
                SystemTray.Dispose();
                SystemTray = null;
                namedpipeClass.RequestStopEvent();
                namedpipeClass.ACPIEventCallback -= new NamedPipeClass.ACPIEventDelegate(ACPIEventCallback);
            }
        }

        /// <summary>
        /// Any click on the tray icon, whichever mouse button, restores the window and shows it in
        /// the taskbar.
        /// </summary>
        private void SystemTray_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            this.WindowState = WindowState.Normal;
            this.ShowInTaskbar = true;
        }

        /// <summary>
        /// Builds 26 Image elements, two per ButtonFunctions member in Enum.GetNames order. Member
        /// k uses index 2k for its normal image and 2k+1 for its grey one, so Camera, the
        /// thirteenth member, uses 24 and 25. The rotate and touch-screen pairs are taken from the
        /// variant arrays according to the flags read earlier.
        /// </summary>
        private void LoadFunctionImages()
        {
            for (int i = 0; i < 26; i++)
            {
                FunctionImages.Add(new Image());
            }
            for (int i = 0; i < 4; i++)
            {
                AutoRoatateImages[i] = new Image();
                TouchScreenImages[i] = new Image();
            }
            AutoRoatateImages[0].Source = new BitmapImage(new Uri(@"Images\Auto_Screen_Rotation_On.png", UriKind.Relative));
            AutoRoatateImages[1].Source = new BitmapImage(new Uri(@"Images\Auto_Screen_Rotation_On_Grey.png", UriKind.Relative));
            AutoRoatateImages[2].Source = new BitmapImage(new Uri(@"Images\Auto_Screen_Rotation_Off.png", UriKind.Relative));
            AutoRoatateImages[3].Source = new BitmapImage(new Uri(@"Images\Auto_Screen_Rotation_Off_Grey.png", UriKind.Relative));
            TouchScreenImages[0].Source = new BitmapImage(new Uri(@"Images\Touch_Screen_Enable.png", UriKind.Relative));
            TouchScreenImages[1].Source = new BitmapImage(new Uri(@"Images\Touch_Screen_Enable_Grey.png", UriKind.Relative));
            TouchScreenImages[2].Source = new BitmapImage(new Uri(@"Images\Touch_Screen_Disable.png", UriKind.Relative));
            TouchScreenImages[3].Source = new BitmapImage(new Uri(@"Images\Touch_Screen_Disable_Grey.png", UriKind.Relative));

            FunctionImages[0].Source = new BitmapImage(new Uri(@"Images\Button_Disabled.png", UriKind.Relative));
            FunctionImages[1].Source = new BitmapImage(new Uri(@"Images\Button_Disabled_Grey.png", UriKind.Relative));
            // Rotate_Display and Touch_Screen have values 1 and 2, which equal their positions, so
            // value times 2 lands on the right pairs (2,3 and 4,5). This does not hold for later
            // members such as Screen_Brightness_Down (value 4, pair 6,7), which use literal
            // indices.
            if (IsGSensorEnabled)
            {
                if (IsAutoRotateOn)
                {
                    // With a G-sensor the list entries are replaced by the auto-rotation variant
                    // objects, and the Image objects created above for indices 2 and 3 are no
                    // longer referenced. Without one, those objects keep their place and get the
                    // fixed rotate pictures.
                    FunctionImages[(int)ButtonFunctions.Rotate_Display * 2] = AutoRoatateImages[0];
                    FunctionImages[(int)ButtonFunctions.Rotate_Display * 2 + 1] = AutoRoatateImages[1];
                }
                else
                {
                    FunctionImages[(int)ButtonFunctions.Rotate_Display * 2] = AutoRoatateImages[2];
                    FunctionImages[(int)ButtonFunctions.Rotate_Display * 2 + 1] = AutoRoatateImages[3];
                }
                // A radio button's Tag is the description that FunctionButton_MouseEnter shows on
                // hover.
                Rotate_Display.Tag = "Turn automatic screen rotation on or off.";
            }
            else
            {
                FunctionImages[(int)ButtonFunctions.Rotate_Display * 2].Source = new BitmapImage(new Uri(@"Images\Rotate_Display.png", UriKind.Relative));
                FunctionImages[(int)ButtonFunctions.Rotate_Display * 2 + 1].Source = new BitmapImage(new Uri(@"Images\Rotate_Display_Grey.png", UriKind.Relative));
                Rotate_Display.Tag = "Rotates the screen in 90° increments.";
            }
            if (IsTouchSceenOn)
            {
                // The touch-screen pair is chosen the same way from IsTouchSceenOn.
                FunctionImages[(int)ButtonFunctions.Touch_Screen * 2] = TouchScreenImages[0];
                FunctionImages[(int)ButtonFunctions.Touch_Screen * 2 + 1] = TouchScreenImages[1];
            }
            else
            {
                FunctionImages[(int)ButtonFunctions.Touch_Screen * 2] = TouchScreenImages[2];
                FunctionImages[(int)ButtonFunctions.Touch_Screen * 2 + 1] = TouchScreenImages[3];
            }
            FunctionImages[6].Source = new BitmapImage(new Uri(@"Images\Screen_Brightness_Down.png", UriKind.Relative));
            FunctionImages[7].Source = new BitmapImage(new Uri(@"Images\Screen_Brightness_Down_Grey.png", UriKind.Relative));

            FunctionImages[8].Source = new BitmapImage(new Uri(@"Images\Screen_Brightness_Up.png", UriKind.Relative));
            FunctionImages[9].Source = new BitmapImage(new Uri(@"Images\Screen_Brightness_Up_Grey.png", UriKind.Relative));

            FunctionImages[10].Source = new BitmapImage(new Uri(@"Images\Volume_Down.png", UriKind.Relative));
            FunctionImages[11].Source = new BitmapImage(new Uri(@"Images\Volume_Down_Grey.png", UriKind.Relative));

            FunctionImages[12].Source = new BitmapImage(new Uri(@"Images\Volume_Up.png", UriKind.Relative));
            FunctionImages[13].Source = new BitmapImage(new Uri(@"Images\Volume_Up_Grey.png", UriKind.Relative));

            FunctionImages[14].Source = new BitmapImage(new Uri(@"Images\Windows_Explorer.png", UriKind.Relative));
            FunctionImages[15].Source = new BitmapImage(new Uri(@"Images\Windows_Explorer_Grey.png", UriKind.Relative));

            FunctionImages[16].Source = new BitmapImage(new Uri(@"Images\Browse_the_Web.png", UriKind.Relative));
            FunctionImages[17].Source = new BitmapImage(new Uri(@"Images\Browse_the_Web_Grey.png", UriKind.Relative));

            FunctionImages[18].Source = new BitmapImage(new Uri(@"Images\Read_EMail.png", UriKind.Relative));
            FunctionImages[19].Source = new BitmapImage(new Uri(@"Images\Read_EMail_Grey.png", UriKind.Relative));

            FunctionImages[20].Source = new BitmapImage(new Uri(@"Images\Keystroke.png", UriKind.Relative));
            FunctionImages[21].Source = new BitmapImage(new Uri(@"Images\Keystroke_Grey.png", UriKind.Relative));

            FunctionImages[22].Source = new BitmapImage(new Uri(@"Images\Application.png", UriKind.Relative));
            FunctionImages[23].Source = new BitmapImage(new Uri(@"Images\Application_Grey.png", UriKind.Relative));

            FunctionImages[24].Source = new BitmapImage(new Uri(@"Images\Camera.png", UriKind.Relative));
            FunctionImages[25].Source = new BitmapImage(new Uri(@"Images\Camera_Grey.png", UriKind.Relative));

            // Starting at 1 and stepping by 2 gives every radio button its grey image at first;
            // Button_Click later swaps in the normal image for supported functions. FindName needs
            // a radio button named after each member, or the cast yields null and the Content
            // assignment throws.
            int index = 1;
            string[] Names = Enum.GetNames(typeof(ButtonFunctions));
            foreach (string Name in Names)
            {
                RadioButton button = this.FindName(Name) as RadioButton;
                button.Content = FunctionImages[index];
                index += 2;
            }
        }

        /// <summary>
        /// Shows the hovered element's Tag as the description; the cast expects Tag to hold a
        /// string.
        /// </summary>
        private void FunctionButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            Description_TB.Text = (string)element.Tag;
        }

        private void FunctionButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Description_TB.Text = "Hover over an icon for a description of its function. Tap an icon to apply the function to the selected button.";
        }

        /// <summary>
        /// Takes the text after the last 'n' in the sender's name as the button number: Button7
        /// gives "7", so ButtonSelected becomes 7 and the label reads [button 7]. Each function
        /// allowed by SupportFunctions[6] then gets its normal image, is enabled, and is checked if
        /// it equals the stored setting. Every other function is greyed, unchecked and disabled. An
        /// empty stored setting leaves every radio button unchecked.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            string index = element.Name;
            index = index.Substring(index.LastIndexOf("n") + 1);
            ButtonSelected = int.Parse(index);
            this.Button_Label.Content = "[button " + index + "]";

            string setting = GetButtonSetting(ButtonSelected);
            int index2 = 0;
            string[] Names = Enum.GetNames(typeof(ButtonFunctions));
            foreach (string Name in Names)
            {
                ButtonFunctions function = (ButtonFunctions)Enum.Parse(typeof(ButtonFunctions), Name);
                // Example: button 4's mask includes Screen_Brightness_Down, so (mask & 0x4) == 0x4
                // enables it, while Volume_Up (0x20) is not in the mask and is greyed.
                bool IsSupported = ((SupportFunctions[ButtonSelected - 1] & function) == function);
                RadioButton button = this.FindName(Name) as RadioButton;
                if (IsSupported)
                {
                    button.Content = FunctionImages[index2];
                    if (setting == Name)
                    {
                        button.IsChecked = true;
                    }
                    else
                    {
                        button.IsChecked = false;
                    }
                }
                else
                {
                    button.Content = FunctionImages[index2 + 1];
                    button.IsChecked = false;
                }
                button.IsEnabled = IsSupported;
                index2 += 2;
            }
        }

        /// <summary>
        /// Derives a button's Tag text from its stored setting and writes the matching two-bit mode
        /// to the controller, resending scan codes for Keystroke. An empty setting means something
        /// only for button 1 (the SAS default, ScanCode mode) and for button 6 with a 3G module
        /// (wireless mode, Hardware1); other buttons with an empty setting are left as they are.
        /// Several cases write to fixed buttons, matching the masks: Rotate_Display on 2,
        /// Touch_Screen on 5, the pairs on 3 and 4, and Camera on 8.
        /// </summary>
        private void Update_Button_Tag(int buttonindex)
        {
            ButtonFunctions buttonFunction = ButtonFunctions.Button_Disabled;
            string command = GetButtonSetting(buttonindex);
            if (command == String.Empty)
            {
                if (buttonindex == 1)
                {
                    Button1.Tag = "SAS";
                    SetButtonECSetting(1, ButtonECData.ScanCode);
                }
                else if(buttonindex == 6)
                {
                    // The Tag text combines both radios. Example: WiFi attached and on with 3G on
                    // gives "Wireless Mode: WiFi+3G"; WiFi off and 3G off gives "Wireless Mode:
                    // None".
                    if (Is3GModule == true)
                    {
                        Is3GButtonDisabled = false;
                        if (IsWiFiAttached && IsWiFiEnabled)
                        {
                            Button6.Tag = "Wireless Mode: WiFi" + (Is3GEnabled ? "+3G" : " only");
                        }
                        else
                        {
                            Button6.Tag = "Wireless Mode: " + (Is3GEnabled ? "3G only" : "None");
                        }
                        SetButtonECSetting(6, ButtonECData.Hardware1);
                    }
                    else
                    {
                        Button6.Tag = "Button Disabled";
                    }
                }
            }
            else
            {
                // Enum.Parse throws ArgumentException if the stored string is not a member name.
                buttonFunction = (ButtonFunctions)Enum.Parse(typeof(ButtonFunctions), command);
                switch (buttonFunction)
                {
                    // Disabling writes mode Disable for any button. Buttons 1 and 6 also set their
                    // toggle flags, so Button_Disabled_Click can switch them back.
                    case ButtonFunctions.Button_Disabled:
                        SetButtonECSetting(buttonindex, ButtonECData.Disable);
                        if (buttonindex == 1)
                        {
                            Button1.Tag = "SAS: Button Disabled";
                            SASDisable = true;
                        }
                        else if (buttonindex == 6)
                        {
                            if (Is3GModule == true)
                            {
                                if (IsWiFiAttached && IsWiFiEnabled)
                                {
                                    Button6.Tag = "Button Disabled: WiFi" + (Is3GEnabled ? "+3G" : " only");
                                }
                                else
                                {
                                    Button6.Tag = "Button Disabled: " + (Is3GEnabled ? "3G only" : "None");
                                }
                            }
                            else
                            {
                                Button6.Tag = "Button Disabled";
                            }
                            Is3GButtonDisabled = true;
                        }
                        else
                        {
                            // Other buttons are found by name, so each must exist in the window as
                            // Button followed by its number.
                            FrameworkElement tempButton = this.FindName("Button" + buttonindex) as FrameworkElement;
                            tempButton.Tag = "Button Disabled";
                        }
                        break;

                    case ButtonFunctions.Rotate_Display:
                        // With a G-sensor, the pair in FunctionImages is switched to match
                        // IsAutoRotateOn. The radio button then shows the normal image when
                        // checked and the grey one otherwise. Mode Hardware1 is written for button
                        // 2 either way.
                        if (IsGSensorEnabled)
                        {
                            Button2.Tag = IsAutoRotateOn ? "Auto Screen Rotation: is ON" : "Auto Screen Rotation: is OFF";
                            FunctionImages[(int)ButtonFunctions.Rotate_Display * 2] = IsAutoRotateOn ? AutoRoatateImages[0] : AutoRoatateImages[2];
                            FunctionImages[(int)ButtonFunctions.Rotate_Display * 2 + 1] = IsAutoRotateOn ? AutoRoatateImages[1] : AutoRoatateImages[3];
                        }
                        else
                        {
                            Button2.Tag = "Rotate Display";
                        }
                        if (Rotate_Display.IsChecked == true)
                        {
                            Rotate_Display.Content = FunctionImages[(int)ButtonFunctions.Rotate_Display * 2];
                        }
                        else
                        {
                            Rotate_Display.Content = FunctionImages[(int)ButtonFunctions.Rotate_Display * 2 + 1];
                        }
                        SetButtonECSetting(2, ButtonECData.Hardware1);
                        break;

                    // Same scheme for button 5: the Tag texts and the image pair follow
                    // IsTouchSceenOn, and mode Hardware1 is written.
                    case ButtonFunctions.Touch_Screen:
                        Button5.Tag = IsTouchSceenOn ? "Touch Screen: is ON" : "Touch Screen: is OFF";
                        Touch_Screen.Tag = IsTouchSceenOn ? "Enable/Disable the Touch Screen. Touch Screen is currently enabled." :
                                                            "Enable/Disable the Touch Screen. Touch Screen is currently disabled.";
                        if (IsTouchSceenOn)
                        {
                            FunctionImages[(int)ButtonFunctions.Touch_Screen * 2] = TouchScreenImages[0];
                            FunctionImages[(int)ButtonFunctions.Touch_Screen * 2 + 1] = TouchScreenImages[1];
                        }
                        else
                        {
                            FunctionImages[(int)ButtonFunctions.Touch_Screen * 2] = TouchScreenImages[2];
                            FunctionImages[(int)ButtonFunctions.Touch_Screen * 2 + 1] = TouchScreenImages[3];
                        }
                        if (Touch_Screen.IsChecked == true)
                        {
                            Touch_Screen.Content = FunctionImages[(int)ButtonFunctions.Touch_Screen * 2];
                        }
                        else
                        {
                            Touch_Screen.Content = FunctionImages[(int)ButtonFunctions.Touch_Screen * 2 + 1];
                        }
                        SetButtonECSetting(5, ButtonECData.Hardware1);
                        break;

                    // Brightness and volume share buttons 3 and 4 and differ only in the mode
                    // written: Hardware1 for brightness, Hardware2 for volume.
                    case ButtonFunctions.Screen_Brightness_Down:
                        Button4.Tag = "Screen Brightness Down";
                        SetButtonECSetting(4, ButtonECData.Hardware1);
                        break;

                    case ButtonFunctions.Screen_Brightness_Up:
                        Button3.Tag = "Screen Brightness Up";
                        SetButtonECSetting(3, ButtonECData.Hardware1);
                        break;

                    case ButtonFunctions.Volume_Down:
                        Button4.Tag = "Volume Down";
                        SetButtonECSetting(4, ButtonECData.Hardware2);
                        break;

                    case ButtonFunctions.Volume_Up:
                        Button3.Tag = "Volume Up";
                        SetButtonECSetting(3, ButtonECData.Hardware2);
                        break;

                    // Launch-type functions write ScanCode mode; the launch itself happens in
                    // HotKeyFunction when the pipe reports the button.
                    case ButtonFunctions.Windows_Explorer:
                        FrameworkElement tempExplorerButton = this.FindName("Button" + buttonindex) as FrameworkElement;
                        tempExplorerButton.Tag = "Windows Explorer";
                        SetButtonECSetting(buttonindex, ButtonECData.ScanCode);
                        break;

                    case ButtonFunctions.Browse_the_Web:
                        FrameworkElement tempBrowseButton = this.FindName("Button" + buttonindex) as FrameworkElement;
                        tempBrowseButton.Tag = "Browse the Web";
                        SetButtonECSetting(buttonindex, ButtonECData.ScanCode);
                        break;

                    case ButtonFunctions.Read_EMail:
                        FrameworkElement tempEMailButton = this.FindName("Button" + buttonindex) as FrameworkElement;
                        tempEMailButton.Tag = "Read E-Mail";
                        SetButtonECSetting(buttonindex, ButtonECData.ScanCode);
                        break;

                    // A stored key name is preferred for the Tag text, with the raw stroke string
                    // as the fallback. After the mode is written, SetKeystrokeWithIndex with false
                    // sends the parsed scan codes for this button.
                    case ButtonFunctions.Keystroke:
                        FrameworkElement tempKeystrokeButton = this.FindName("Button" + buttonindex) as FrameworkElement;
                        if (GetKeyName(buttonindex) == String.Empty)
                        {
                            tempKeystrokeButton.Tag = GetKeyStroke(buttonindex);
                        }
                        else
                        {
                            tempKeystrokeButton.Tag = GetKeyName(buttonindex);
                        }
                        SetButtonECSetting(buttonindex, ButtonECData.ScanCode);
                        SetKeystrokeWithIndex(buttonindex, false);
                        break;

                    // The Tag shows the stored application name.
                    case ButtonFunctions.Application:
                        FrameworkElement tempAppButton = this.FindName("Button" + buttonindex) as FrameworkElement;
                        tempAppButton.Tag = GetAppName(buttonindex);
                        SetButtonECSetting(buttonindex, ButtonECData.ScanCode);
                        break;
                    case ButtonFunctions.Camera:
                        Button8.Tag = "Camera";
                        SetButtonECSetting(8, ButtonECData.Hardware1);
                        break;
                }
            }
        }

        /// <summary>
        /// Stores Rotate_Display for the selected button but refreshes button 2, the only button
        /// whose mask allows it.
        /// </summary>
        private void Rotate_Display_Checked(object sender, RoutedEventArgs e)
        {
            SetButtonSetting(ButtonSelected, ButtonFunctions.Rotate_Display.ToString());
            Update_Button_Tag(2);
        }

        /// <summary>
        /// Stores the radio button's own name, which equals the member name Touch_Screen. It then
        /// refreshes button 5 and rewrites the description with the current touch-screen state.
        /// </summary>
        private void Touch_Screen_Checked(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            string name = element.Name;
            SetButtonSetting(ButtonSelected, name);
            Update_Button_Tag(5);
            Touch_Screen.Tag = IsTouchSceenOn ? "Enable/Disable the Touch Screen. Touch Screen is currently enabled." :
                                                "Enable/Disable the Touch Screen. Touch Screen is currently disabled.";
        }

        /// <summary>
        /// Same pattern for Camera, which only button 8 allows.
        /// </summary>
        private void Camera_Checked(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            string name = element.Name;
            SetButtonSetting(ButtonSelected, name);
            Update_Button_Tag(8);
        }

        /// <summary>
        /// Either half of the brightness pair sets both buttons, 4 to Down and 3 to Up, then
        /// refreshes both so their modes are written.
        /// </summary>
        private void Screen_Brightness_Down_Checked(object sender, RoutedEventArgs e)
        {
            SetButtonSetting(4, ButtonFunctions.Screen_Brightness_Down.ToString());
            SetButtonSetting(3, ButtonFunctions.Screen_Brightness_Up.ToString());
            Update_Button_Tag(3);
            Update_Button_Tag(4);
        }

        /// <summary>
        /// Identical to the Down handler: picking Up on either button assigns the whole pair.
        /// </summary>
        private void Screen_Brightness_Up_Checked(object sender, RoutedEventArgs e)
        {
            SetButtonSetting(4, ButtonFunctions.Screen_Brightness_Down.ToString());
            SetButtonSetting(3, ButtonFunctions.Screen_Brightness_Up.ToString());
            Update_Button_Tag(3);
            Update_Button_Tag(4);
        }

        /// <summary>
        /// Volume pair, same rule: both buttons change, and each gets mode Hardware2.
        /// </summary>
        private void Volume_Down_Checked(object sender, RoutedEventArgs e)
        {
            SetButtonSetting(4, ButtonFunctions.Volume_Down.ToString());
            SetButtonSetting(3, ButtonFunctions.Volume_Up.ToString());
            Update_Button_Tag(3);
            Update_Button_Tag(4);
        }

        /// <summary>
        /// Same as Volume_Down_Checked with the two writes in the other order; the stored result is
        /// identical.
        /// </summary>
        private void Volume_Up_Checked(object sender, RoutedEventArgs e)
        {
            SetButtonSetting(3, ButtonFunctions.Volume_Up.ToString());
            SetButtonSetting(4, ButtonFunctions.Volume_Down.ToString());
            Update_Button_Tag(3);
            Update_Button_Tag(4);
        }

        /// <summary>
        /// Stores the function named by the sender for the selected button. Button 5 asks for
        /// confirmation while the touch screen is off. For button 3 or 4, a single function breaks
        /// the pair, so if the other button still holds its half it is set to Button_Disabled.
        /// </summary>
        private void ProgramKey_Checked(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            string name = element.Name;
            if (ButtonSelected == 5)
            {
                if (IsTouchSceenOn == true)
                {
                    SetButtonSetting(ButtonSelected, name);
                    Update_Button_Tag(ButtonSelected);
                }
                else
                {
                    MessageBoxResult result = System.Windows.MessageBox.Show(this, MessageboxText_TouchScreen, MessageboxCaption_TouchScreen, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                    if (result == MessageBoxResult.OK)
                    {
                        SetButtonSetting(ButtonSelected, name);
                        Update_Button_Tag(ButtonSelected);
                    }
                    else
                    {
                        // Cancel keeps the stored setting and puts the check back on Touch_Screen.
                        Touch_Screen.IsChecked = true;
                    }
                }
            }
            else
            {
                SetButtonSetting(ButtonSelected, name);
                Update_Button_Tag(ButtonSelected);
                if (ButtonSelected == 3)
                {
                    // The other button's half is detected by its exact Tag text, so these strings
                    // must stay identical to the ones Update_Button_Tag writes.
                    if (((string)Button4.Tag == "Volume Down") || ((string)Button4.Tag == "Screen Brightness Down"))
                    {
                        SetButtonSetting(4, ButtonFunctions.Button_Disabled.ToString());
                        Update_Button_Tag(4);
                    }
                }
                else if (ButtonSelected == 4)
                {
                    if (((string)Button3.Tag == "Volume Up") || ((string)Button3.Tag == "Screen Brightness Up"))
                    {
                        SetButtonSetting(3, ButtonFunctions.Button_Disabled.ToString());
                        Update_Button_Tag(3);
                    }
                }
            }
        }

        /// <summary>
        /// Asks for confirmation only when button 5 currently holds Touch_Screen and the touch
        /// screen is off. The keystroke dialog decides the rest. On OK the setting becomes
        /// Keystroke, with the same pair cleanup for 3 and 4. Otherwise the button is refreshed and
        /// the radio button of the still-stored function is checked again.
        /// </summary>
        private void Keystroke_Click(object sender, RoutedEventArgs e)
        {
            if ((ButtonSelected == 5) &&
                (GetButtonSetting(5) == ButtonFunctions.Touch_Screen.ToString()) && (IsTouchSceenOn == false))
            {
                MessageBoxResult result = System.Windows.MessageBox.Show(this, MessageboxText_TouchScreen, MessageboxCaption_TouchScreen, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                if (result != MessageBoxResult.OK)
                {
                    Touch_Screen.IsChecked = true;
                    return;
                }
            }
            bool ret = SetKeystrokeSetting();
            if (ret)
            {
                // SetButtonSetting must run first: when the previous value was Keystroke it clears
                // the old key matrix, and Update_Button_Tag then sends the new one. Reversing the
                // calls would leave the matrix cleared.
                SetButtonSetting(ButtonSelected, ButtonFunctions.Keystroke.ToString());
                Update_Button_Tag(ButtonSelected);
                if (ButtonSelected == 3)
                {
                    if (((string)Button4.Tag == "Volume Down") || ((string)Button4.Tag == "Screen Brightness Down"))
                    {
                        SetButtonSetting(4, ButtonFunctions.Button_Disabled.ToString());
                        Update_Button_Tag(4);
                    }
                }
                else if (ButtonSelected == 4)
                {
                    if (((string)Button3.Tag == "Volume Up") || ((string)Button3.Tag == "Screen Brightness Up"))
                    {
                        SetButtonSetting(3, ButtonFunctions.Button_Disabled.ToString());
                        Update_Button_Tag(3);
                    }
                }
            }
            else
            {
                Update_Button_Tag(ButtonSelected);
                // FindName expects the stored setting to be the name of a radio button, as every
                // ButtonFunctions member is.
                RadioButton button = this.FindName(GetButtonSetting(ButtonSelected)) as RadioButton;
                button.IsChecked = true;
            }
        }

        /// <summary>
        /// Mirrors Keystroke_Click with the application dialog. The stored value "Application"
        /// equals the member name that Enum.Parse later reads.
        /// </summary>
        private void Application_Click(object sender, RoutedEventArgs e)
        {
            if ((ButtonSelected == 5) &&
                (GetButtonSetting(5) == ButtonFunctions.Touch_Screen.ToString()) && (IsTouchSceenOn == false))
            {
                MessageBoxResult result = System.Windows.MessageBox.Show(this, MessageboxText_TouchScreen, MessageboxCaption_TouchScreen, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                if (result != MessageBoxResult.OK)
                {
                    Touch_Screen.IsChecked = true;
                    return;
                }
            }
            bool ret = SetAppSetting();
            if (ret)
            {
                SetButtonSetting(ButtonSelected, "Application");
                Update_Button_Tag(ButtonSelected);
                if (ButtonSelected == 3)
                {
                    if (((string)Button4.Tag == "Volume Down") || ((string)Button4.Tag == "Screen Brightness Down"))
                    {
                        SetButtonSetting(4, ButtonFunctions.Button_Disabled.ToString());
                        Update_Button_Tag(4);
                    }
                }
                else if (ButtonSelected == 4)
                {
                    if (((string)Button3.Tag == "Volume Up") || ((string)Button3.Tag == "Screen Brightness Up"))
                    {
                        SetButtonSetting(3, ButtonFunctions.Button_Disabled.ToString());
                        Update_Button_Tag(3);
                    }
                }
            }
            else
            {
                Update_Button_Tag(ButtonSelected);
                RadioButton button = this.FindName(GetButtonSetting(ButtonSelected)) as RadioButton;
                button.IsChecked = true;
            }
        }

        /// <summary>
        /// Behaviour depends on the button. Button 1 toggles between Button_Disabled and its empty
        /// SAS default, and 3 and 4 are disabled together. Button 5 asks for confirmation while the
        /// touch screen is off. Button 6 toggles between disabled and wireless mode when a 3G
        /// module exists, and any other button is simply disabled.
        /// </summary>
        private void Button_Disabled_Click(object sender, RoutedEventArgs e)
        {
            if (ButtonSelected == 1)
            {
                // The check state is forced to the new flag, so a second click stores the empty
                // default again and unchecks the radio button.
                SASDisable = !SASDisable;
                Button_Disabled.IsChecked = SASDisable;
                if (SASDisable)
                {
                    SetButtonSetting(ButtonSelected, ButtonFunctions.Button_Disabled.ToString());
                }
                else
                {
                    SetButtonSetting(ButtonSelected, String.Empty);
                }
                Update_Button_Tag(1);
            }
            else if ((ButtonSelected == 3) || (ButtonSelected == 4))
            {
                // Either button writes Button_Disabled to both 3 and 4 and mode Disable to each.
                SetButtonSetting(3, ButtonFunctions.Button_Disabled.ToString());
                SetButtonSetting(4, ButtonFunctions.Button_Disabled.ToString());
                Update_Button_Tag(3);
                Update_Button_Tag(4);
            }
            else if (ButtonSelected == 5)
            {
                if (IsTouchSceenOn == true)
                {
                    SetButtonSetting(ButtonSelected, ButtonFunctions.Button_Disabled.ToString());
                    Update_Button_Tag(5);
                }
                else
                {
                    MessageBoxResult result = System.Windows.MessageBox.Show(this, MessageboxText_TouchScreen, MessageboxCaption_TouchScreen, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                    if (result == MessageBoxResult.OK)
                    {
                        SetButtonSetting(ButtonSelected, ButtonFunctions.Button_Disabled.ToString());
                        Update_Button_Tag(5);
                    }
                    else
                    {
                        Touch_Screen.IsChecked = true;
                    }
                }
            }
            else if (ButtonSelected == 6)
            {
                // Without a 3G module the flag is not toggled. Every place here that sets it to
                // false requires Is3GModule, so it stays true and Button_Disabled is stored.
                if (Is3GModule == true)
                {
                    Is3GButtonDisabled = !Is3GButtonDisabled;
                    Button_Disabled.IsChecked = Is3GButtonDisabled;
                }
                if (Is3GButtonDisabled == true)
                {
                    SetButtonSetting(ButtonSelected, ButtonFunctions.Button_Disabled.ToString());
                }
                else
                {
                    SetButtonSetting(ButtonSelected, String.Empty);
                }
                Update_Button_Tag(6);
                // Redraws the image and enabled state of every function for button 6, as
                // Button_Click does, without changing checked states.
                int index = 0;
                string[] Names = Enum.GetNames(typeof(ButtonFunctions));
                foreach (string Name in Names)
                {
                    ButtonFunctions function = (ButtonFunctions)Enum.Parse(typeof(ButtonFunctions), Name);
                    bool IsSupported = ((SupportFunctions[ButtonSelected-1] & function) == function);
                    RadioButton button = this.FindName(Name) as RadioButton;
                    button.Content = IsSupported ? FunctionImages[index] : FunctionImages[index + 1];
                    button.IsEnabled = IsSupported;
                    index += 2;
                }
            }
            else
            {
                SetButtonSetting(ButtonSelected, ButtonFunctions.Button_Disabled.ToString());
                Update_Button_Tag(ButtonSelected);
            }
        }

        /// <summary>
        /// Saves the auto-rotation preference at once; GetAutoRotateOn_State reads it back at start
        /// and on resume.
        /// </summary>
        private void SetAutoRotateOn_State()
        {
            Properties.Settings.Default.AutoRotateOn_State = IsAutoRotateOn;
            Properties.Settings.Default.Save();
        }

        private bool GetAutoRotateOn_State()
        {
            return Properties.Settings.Default.AutoRotateOn_State;
        }

        /// <summary>
        /// Maps button numbers 1 to 8 onto the Button1..Button8 settings; any other number yields
        /// String.Empty. Stored values are ButtonFunctions member names or empty.
        /// </summary>
        private string GetButtonSetting(int index)
        {
            string setting = String.Empty;
            switch (index)
            {
                case 1:
                    setting = Properties.Settings.Default.Button1;
                    break;

                case 2:
                    setting = Properties.Settings.Default.Button2;
                    break;

                case 3:
                    setting = Properties.Settings.Default.Button3;
                    break;

                case 4:
                    setting = Properties.Settings.Default.Button4;
                    break;

                case 5:
                    setting = Properties.Settings.Default.Button5;
                    break;

                case 6:
                    setting = Properties.Settings.Default.Button6;
                    break;

                case 7:
                    setting = Properties.Settings.Default.Button7;
                    break;

                case 8:
                    setting = Properties.Settings.Default.Button8;
                    break;
            }
            return setting;
        }

        /// <summary>
        /// If the button currently stores Keystroke, its key matrix is cleared on the controller
        /// before the new value is written, even when the new value is Keystroke again. Every call
        /// saves all settings straight away; a number outside 1 to 8 changes nothing but still
        /// saves.
        /// </summary>
        private void SetButtonSetting(int index, string value)
        {
            if (GetButtonSetting(index) == ButtonFunctions.Keystroke.ToString())
            {
                SetKeystrokeWithIndex(index, true);
            }
            switch (index)
            {
                case 1:
                    Properties.Settings.Default.Button1 = value;
                    break;

                case 2:
                    Properties.Settings.Default.Button2 = value;
                    break;

                case 3:
                    Properties.Settings.Default.Button3 = value;
                    break;

                case 4:
                    Properties.Settings.Default.Button4 = value;
                    break;

                case 5:
                    Properties.Settings.Default.Button5 = value;
                    break;

                case 6:
                    Properties.Settings.Default.Button6 = value;
                    break;

                case 7:
                    Properties.Settings.Default.Button7 = value;
                    break;

                case 8:
                    Properties.Settings.Default.Button8 = value;
                    break;
            }
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Application names exist only for buttons 2 to 8; button 1 and any other number give
        /// String.Empty.
        /// </summary>
        private string GetAppName(int index)
        {
            string setting = String.Empty;
            switch (index)
            {
                case 2:
                    setting = Properties.Settings.Default.ApplicationName2;
                    break;

                case 3:
                    setting = Properties.Settings.Default.ApplicationName3;
                    break;

                case 4:
                    setting = Properties.Settings.Default.ApplicationName4;
                    break;

                case 5:
                    setting = Properties.Settings.Default.ApplicationName5;
                    break;

                case 6:
                    setting = Properties.Settings.Default.ApplicationName6;
                    break;

                case 7:
                    setting = Properties.Settings.Default.ApplicationName7;
                    break;

                case 8:
                    setting = Properties.Settings.Default.ApplicationName8;
                    break;
            }
            return setting;
        }

        /// <summary>
        /// Same range as GetAppName. HotKeyFunction checks the path with File.Exists before
        /// starting it.
        /// </summary>
        private string GetAppPath(int index)
        {
            string setting = String.Empty;
            switch (index)
            {
                case 2:
                    setting = Properties.Settings.Default.ApplicationPath2;
                    break;

                case 3:
                    setting = Properties.Settings.Default.ApplicationPath3;
                    break;

                case 4:
                    setting = Properties.Settings.Default.ApplicationPath4;
                    break;

                case 5:
                    setting = Properties.Settings.Default.ApplicationPath5;
                    break;

                case 6:
                    setting = Properties.Settings.Default.ApplicationPath6;
                    break;

                case 7:
                    setting = Properties.Settings.Default.ApplicationPath7;
                    break;

                case 8:
                    setting = Properties.Settings.Default.ApplicationPath8;
                    break;
            }
            return setting;
        }

        /// <summary>
        /// Opens the application dialog modally for the selected button. Only an explicit true
        /// result counts, so closing the dialog (null) is treated like Cancel.
        /// </summary>
        private bool SetAppSetting()
        {
            RunApplication RunApp = new RunApplication();
            RunApp.ButtonSelected = ButtonSelected;
            RunApp.ProjectModel = ProjectModel;
            bool? result = RunApp.ShowDialog();
            return (result == true);
        }

        /// <summary>
        /// Key names, like application entries, exist only for buttons 2 to 8.
        /// </summary>
        private string GetKeyName(int index)
        {
            string setting = String.Empty;
            switch (index)
            {
                case 2:
                    setting = Properties.Settings.Default.KeyName2;
                    break;

                case 3:
                    setting = Properties.Settings.Default.KeyName3;
                    break;

                case 4:
                    setting = Properties.Settings.Default.KeyName4;
                    break;

                case 5:
                    setting = Properties.Settings.Default.KeyName5;
                    break;

                case 6:
                    setting = Properties.Settings.Default.KeyName6;
                    break;

                case 7:
                    setting = Properties.Settings.Default.KeyName7;
                    break;

                case 8:
                    setting = Properties.Settings.Default.KeyName8;
                    break;
            }
            return setting;
        }

        /// <summary>
        /// Stroke strings are split on '[', ']' and '+' in SetKeystrokeWithIndex, each piece being
        /// a WPF Key name; empty outside buttons 2 to 8.
        /// </summary>
        private string GetKeyStroke(int index)
        {
            string setting = String.Empty;
            switch (index)
            {
                case 2:
                    setting = Properties.Settings.Default.KeyStroke2;
                    break;

                case 3:
                    setting = Properties.Settings.Default.KeyStroke3;
                    break;

                case 4:
                    setting = Properties.Settings.Default.KeyStroke4;
                    break;

                case 5:
                    setting = Properties.Settings.Default.KeyStroke5;
                    break;

                case 6:
                    setting = Properties.Settings.Default.KeyStroke6;
                    break;

                case 7:
                    setting = Properties.Settings.Default.KeyStroke7;
                    break;

                case 8:
                    setting = Properties.Settings.Default.KeyStroke8;
                    break;
            }
            return setting;
        }

        /// <summary>
        /// Same modal pattern as SetAppSetting, for the keystroke dialog.
        /// </summary>
        private bool SetKeystrokeSetting()
        {
            KeystrokeWindow KeystrokeW = new KeystrokeWindow();
            KeystrokeW.ButtonSelected = ButtonSelected;
            KeystrokeW.ProjectModel = ProjectModel;
            bool? result = KeystrokeW.ShowDialog();
            return (result == true);
        }

        /// <summary>
        /// Sends a button's key matrix to the controller, with the matrix type number taken from
        /// the switch; button 1 and unknown numbers keep 0. With SetDefault the count is 0, which
        /// clears the mapping. Otherwise each piece of the stored stroke is parsed as a WPF Key and
        /// turned into a scan code. The array holds three entries, so a stroke must have at most
        /// three keys, and Enum.Parse throws for a piece that is not a Key name.
        /// </summary>
        private void SetKeystrokeWithIndex(int ButtonIndex, bool SetDefault)
        {
            NamedPipeClass.PipeCmdKeyMapStruct pipeCmd = new NamedPipeClass.PipeCmdKeyMapStruct();
            pipeCmd.Command = NamedPipeClass.PipeCmd.SetKeyMatrixType;
            NamedPipeClass.KEYMAPTYPE[] keymapData = new NamedPipeClass.KEYMAPTYPE[3];
            Byte type = 0;
            switch (ButtonIndex)
            {
                case 2:
                    type = 7;
                    break;
                case 3:
                    type = 5;
                    break;
                case 4:
                    type = 6;
                    break;
                case 5:
                    type = 1;
                    break;
                case 6:
                    type = 2;
                    break;
                case 7:
                    type = 3;
                    break;
                case 8:
                    type = 4;
                    break;
            }
            NamedPipeClass.KEYMATRIXTYPE keymatrixData;
            if (!SetDefault)
            {
                string keystroke = GetKeyStroke(ButtonIndex);
                string[] strkeystroke = keystroke.Split(new char[] { '[', ']', '+' }, StringSplitOptions.RemoveEmptyEntries);
                int index = 0;

                foreach (string str in strkeystroke)
                {
                    Key Wpfkey = (Key)Enum.Parse(typeof(Key), str);
                    UInt32 key = WPFKeyToScancode(Wpfkey);
                    // Scan codes below 0xE000 carry no prefix, codes from 0xE000 to 0xE0FF keep
                    // their low byte with KEY_E0, and anything higher is treated as 0xE1 plus a
                    // low byte. Example: 0xE035 becomes flag KEY_E0 with make code 0x35.
                    if (key < 0xE000)
                    {
                        keymapData[index].Flags = 0;
                        keymapData[index].MakeCode = (Byte)key;
                    }
                    else if ((key - 0xE000) < 0x100)
                    {
                        keymapData[index].Flags = KEY_E0;
                        keymapData[index].MakeCode = (Byte)(key - 0xE000);
                    }
                    else
                    {
                        keymapData[index].Flags = KEY_E1;
                        keymapData[index].MakeCode = (Byte)(key - 0xE100);
                    }
                    index++;
                }
                // The count sent is the number of pieces. A two-key stroke sends 2, with the first
                // two entries filled and the third left as created.
                keymatrixData = new NamedPipeClass.KEYMATRIXTYPE((byte)strkeystroke.Length, keymapData);
            }
            else
            {
                keymatrixData = new NamedPipeClass.KEYMATRIXTYPE(0, keymapData);
            }
            pipeCmd.SetKeyMatrixType = new NamedPipeClass.SETKEYMATRIXTYPE(type, keymatrixData);
            namedpipeClass.SendPipeCommand(pipeCmd);
        }

        /// <summary>
        /// Read-modify-write of a two-bit field per button in one of three controller words. Button
        /// 1 uses bits 4-5 of ProgramKey3. Buttons 3, 4 and 2 use bits 0-1, 2-3 and 4-5 of
        /// ProgramKey2, and buttons 5 to 8 use bits 0-1, 2-3, 4-5 and 6-7 of ProgramKey1. Each mask
        /// keeps the other bits of the low byte. Example: button 4 with Hardware1 (2) on a word of
        /// 0xFF gives 0xFF &amp; 0xF3 = 0xF3, then | 0x08 = 0xFB.
        /// </summary>
        private void SetButtonECSetting(int ButtonIndex, ButtonECData ECData)
        {
            UInt32 ret_val = 0;
            UInt32 ret_value = 0;
            UInt32 ECVar = (UInt32)ECData;
            switch (ButtonIndex)
            {
                case 1:
                    ret_val = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetProgramKey3, 0);
                    ret_value = ret_val & 0xCF;
                    ret_value |= (ECVar << 4);
                    namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.SetProgramKey3, (UInt16)ret_value);
                    break;
                case 2:
                    ret_val = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetProgramKey2, 0);
                    ret_value = ret_val & 0xCF;
                    ret_value |= (ECVar << 4);
                    namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.SetProgramKey2, (UInt16)ret_value);
                    break;
                case 3:
                    ret_val = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetProgramKey2, 0);
                    ret_value = ret_val & 0xFC;
                    ret_value |= ECVar;
                    namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.SetProgramKey2, (UInt16)ret_value);
                    break;
                case 4:
                    ret_val = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetProgramKey2, 0);
                    ret_value = ret_val & 0xF3;
                    ret_value |= (ECVar << 2);
                    namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.SetProgramKey2, (UInt16)ret_value);
                    break;
                case 5:
                    ret_val = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetProgramKey1, 0);
                    ret_value = ret_val & 0xFC;
                    ret_value |= ECVar;
                    namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.SetProgramKey1, (UInt16)ret_value);
                    break;
                case 6:
                    ret_val = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetProgramKey1, 0);
                    ret_value = ret_val & 0xF3;
                    ret_value |= (ECVar << 2);
                    namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.SetProgramKey1, (UInt16)ret_value);
                    break;
                case 7:
                    ret_val = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetProgramKey1, 0);
                    ret_value = ret_val & 0xCF;
                    ret_value |= (ECVar << 4);
                    namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.SetProgramKey1, (UInt16)ret_value);
                    break;
                case 8:
                    ret_val = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetProgramKey1, 0);
                    ret_value = ret_val & 0x3F;
                    ret_value |= (ECVar << 6);
                    namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.SetProgramKey1, (UInt16)ret_value);
                    break;
            }
        }

        /// <summary>
        /// Runs the function stored for the button the pipe reported. Touch_Screen only re-reads
        /// the touch state and refreshes button 5. The launch functions start Explorer, the default
        /// browser, the mail client or the stored application. Functions with no case here, such as
        /// Keystroke, the brightness and volume pairs and Camera, do nothing in this method.
        /// </summary>
        private void HotKeyFunction(int ButtonIndex)
        {
            ButtonFunctions buttonFunction = ButtonFunctions.Button_Disabled;
            buttonFunction = (ButtonFunctions)Enum.Parse(typeof(ButtonFunctions), GetButtonSetting(ButtonIndex));
            switch (buttonFunction)
            {
                case ButtonFunctions.Rotate_Display:
                    if (IsGSensorEnabled)
                    {
                        // The toggled preference is saved before the controller is updated, so it
                        // is reapplied at the next start and on resume.
                        IsAutoRotateOn = !IsAutoRotateOn;
                        SetAutoRotateOn_State();
                        UInt32 ret_val;
                        ret_val = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetAutoFunctionStatus, 0);
                        ret_val = (IsAutoRotateOn ? ret_val | (0x1) : ret_val & 0xFE);
                        namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.SetAutoFunctionStatus, (UInt16)ret_val);
                        Update_Button_Tag(2);
                    }
                    else
                    {
                        // Without a G-sensor, a new RotateClass is created and AntiClockwise2 is
                        // called on it.
                        ScreenRotate.RotateClass rotate = new ScreenRotate.RotateClass();
                        rotate.AntiClockwise2();
                    }
                    break;

                case ButtonFunctions.Touch_Screen:
                    UInt32 ret_val_ts;
                    ret_val_ts = namedpipeClass.SendPipeCommand(NamedPipeClass.PipeCmd.GetDeviceStatus3, 0);//IsTouchscreenOn
                    IsTouchSceenOn = ((ret_val_ts & 0x2) == 0x2);
                    Update_Button_Tag(5);
                    break;

                case ButtonFunctions.Windows_Explorer:
                    ProcessStartInfo info1 = new ProcessStartInfo("Explorer.exe");
                    Process.Start(info1);
                    break;

                case ButtonFunctions.Browse_the_Web:
                    LaunchDefaultBrowser();
                    break;

                case ButtonFunctions.Read_EMail:
                    LaunchDefaultMailClient();
                    break;

                case ButtonFunctions.Application:
                    string appPath = GetAppPath(ButtonIndex);
                    // The stored path is started only if the file exists, and a missing file does
                    // nothing. Argument and Win32 errors from the start are shown in a message
                    // box.
                    if (File.Exists(appPath))
                    {
                        try
                        {
                            ProcessStartInfo info3 = new ProcessStartInfo(appPath);
                            Process.Start(info3);
                        }
                        catch (ArgumentException ex)
                        {
                            System.Windows.MessageBox.Show(ex.Message);
                        }
                        catch (Win32Exception ex)
                        {
                            System.Windows.MessageBox.Show(ex.Message);
                        }
                    }
                    break;
                case ButtonFunctions.Button_Disabled:
                    break;
            }
        }

        /// <summary>
        /// Finds the user's http handler. It reads the ProgId under UserChoice, falling back to the
        /// default ProgId given in the code, then reads the default value of that ProgId's
        /// Shell\Open\Command under HKEY_CLASSES_ROOT. The command line is split at double quotes
        /// and its first non-empty piece is started, so "prog.exe" "%1" starts prog.exe. With no
        /// command found, Explorer.exe is started instead.
        /// </summary>
        private void LaunchDefaultBrowser()
        {
            string subKey = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
            string name = "IE.HTTP";
            string value = "";
            string command = "";
            string[] quotes = { "\"", "" };
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(subKey);
            if (regKey != null)
            {
                name = regKey.GetValue("ProgId", "IE.HTTP").ToString();
                regKey.Close();
            }
            regKey = Registry.ClassesRoot.OpenSubKey(String.Format(@"{0}\Shell\Open\Command", name));
            if (regKey != null)
            {
                value = regKey.GetValue("", "").ToString();
                regKey.Close();
            }
            string[] words = value.Split(quotes, StringSplitOptions.RemoveEmptyEntries);
            foreach (string word in words)
            {
                command = word;
                break;
            }
            if (command == String.Empty)
            {
                command = "Explorer.exe";
            }
            ProcessStartInfo info = new ProcessStartInfo(command);
            Process.Start(info);
        }

        /// <summary>
        /// Reads the default mail client name under HKEY_LOCAL_MACHINE\SOFTWARE\Clients\Mail, then
        /// that client's shell\Open\Command, and starts the first quoted piece as the browser
        /// launch does. A missing key, an empty name or an empty command ends in the
        /// no-mail-application message.
        /// </summary>
        private void LaunchDefaultMailClient()
        {
            string subKey = @"SOFTWARE\Clients\Mail";
            string name = "";
            string value = "";
            string command = "";
            string[] quotes = { "\"", "" };
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(subKey);
            if (regKey != null)
            {
                name = regKey.GetValue("", "").ToString();
                regKey.Close();
                if (String.Empty != name)
                {
                    regKey = Registry.LocalMachine.OpenSubKey(String.Format(@"{0}\{1}\shell\Open\Command", subKey, name));
                    if (regKey != null)
                    {
                        value = regKey.GetValue("", "").ToString();
                        regKey.Close();
                        string[] words = value.Split(quotes, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string word in words)
                        {
                            command = word;
                            break;
                        }
                        if (command != String.Empty)
                        {
                            ProcessStartInfo info = new ProcessStartInfo(command);
                            Process.Start(info);
                            return;
                        }
                    }
                }
            }
            System.Windows.MessageBox.Show("There is no mail application.");
        }  

        /// <summary>
        /// Converts a WPF Key to its Win32 virtual-key code, then to an extended scan code through
        /// MapVirtualKey. A result of 0, meaning no mapping, reaches SetKeystrokeWithIndex as make
        /// code 0 with no prefix flag.
        /// </summary>
        private UInt32 WPFKeyToScancode(Key WpfKey)
        {
            int key = KeyInterop.VirtualKeyFromKey(WpfKey);
            UInt32 scancode = MapVirtualKey((UInt32)key, MAPVK_VK_TO_VSC_EX);
            return scancode;
        }
    }
}
