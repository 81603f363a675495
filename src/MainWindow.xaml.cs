/*
 * Hosts the far-end camera control window: it creates a LyncPluginManager, subscribes to its
 * events, and turns each event into changes to the PTZ buttons, the remote-toggle button, the
 * allow-remote checkbox, the status bar and the tray icon. Plugin events and System.Timers.Timer
 * ticks can arrive off the UI thread, so each UI update is sent through Dispatcher.Invoke using
 * one of the private delegates. State shared across handlers includes Toggle (true means local),
 * windowRect (the last known conversation window rectangle, read by PositionWindow), IsFullScreen
 * and the status bar message that the crawler timer trims. Shutdown may start from the tray menu,
 * a registered window message or the plugin's exit event. In each case it runs ShutDownPlugin,
 * which says goodbye and deinitializes before closing, so Window_Closing later sees initialized
 * false and skips its own goodbye and save prompt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using Microsoft.Lync.Model;
using Microsoft.Win32;

using ucplugin.devicemanager;
using ucplugin.lync;
using ucplugin.util;
using log4net;
using ucplugin.logging;

namespace ucplugin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region constants
        /// <summary>
        /// String passed to RegisterWindowMessage in InitExitMessage; the resulting id is stored in
        /// customExitMessage and matched in WndProcHook. Any process registering the same string
        /// gets the same id, so it can post this message to ask the window to shut down.
        /// </summary>
        const string exitMessage = "C1B19129-2E15-45eb-8FEA-6C4669A53BEE";
        #endregion

        #region member variables
        // member variables
        uint customExitMessage = 0;
        /// <summary>
        /// Serializes lyncPlugin_AllowFECStateChanged so two concurrent notifications cannot
        /// interleave their updates to the status bar message, icon flag and crawler timer.
        /// </summary>
        private static object allowFECStateObjectLock = new Object();
        /// <summary>
        /// Held by obtainClientTimer_Elapsed around its synchronous Dispatcher.Invoke, so a later
        /// tick waits until the previous ObtainClientHandler call finishes.
        /// </summary>
        private static object obtainClientLock = new Object();
        /// <summary>
        /// Text currently shown in the status bar; the crawler in statusBarUpdater_Elapsed removes
        /// one leading character per tick until it is empty.
        /// </summary>
        private string StatusBarMessage { get; set; }
        /// <summary>
        /// Tray icons loaded once in InitializeTrayIcon; UpdateButtonStyle swaps between them,
        /// showing iconRemote while the toggle is on remote.
        /// </summary>
        private System.Drawing.Icon iconLocal, iconRemote;

        // timer used to update status bar after FEC switch
        private static System.Timers.Timer statusBarUpdater = new System.Timers.Timer(7000);

        // timer used to obtain the Lync client after it has exited
        private static System.Timers.Timer obtainClientTimer = new System.Timers.Timer(4500);

        // this timer will trigger after WM_CLOSE is about to trigger
        private static System.Timers.Timer exitMessageTimer = new System.Timers.Timer(1000);

        /// <summary>
        /// Style dictionary loaded from a versioned path; UpdateButtonStyle and UpdateWindowState
        /// look styles up by key here. It is not merged into the window's resources, so styles are
        /// only applied where code reads them explicitly.
        /// </summary>
        ResourceDictionary rd;

        // handle to Lync plugin
        ucplugin.lync.LyncPluginManager lyncPlugin = null;

        /// <summary>
        /// Set true at the end of Initialize and false in Deinitialize; Window_Closing only sends
        /// goodbye, prompts and deinitializes while it is true, which keeps the shutdown path from
        /// running twice.
        /// </summary>
        bool initialized { get; set; }
        /// <summary>
        /// Whether the status bar icon is shown with the current message; the crawler clears it
        /// when the message runs out.
        /// </summary>
        bool ShowStatusBarIcon { get; set; }
        /// <summary>
        /// True selects the local camera and false the remote one, as logged in
        /// lyncPlugin_RemoteToggleChanged. It starts as true and is updated from
        /// RemoteToggleChanged events and, in one case, by RevertToLocal.
        /// </summary>
        bool Toggle { get; set; }
        bool PTZEnabled { get; set; }
        /// <summary>
        /// Tracks whether the pointer is over the window, so MainWindow_MouseDown only starts a
        /// drag from inside it.
        /// </summary>
        bool IsInClientArea { get; set; }
        /// <summary>
        /// Mirrors the conversation window's full-screen state. PositionWindow and the mouse enter
        /// and leave handlers read it to choose placement and background.
        /// </summary>
        bool IsFullScreen { get; set; }
        /// <summary>
        /// Last known screen rectangle of the conversation window. It is refreshed before the
        /// window is shown, on a windowed-state change, and inside PositionWindow for full screen.
        /// </summary>
        Win32Api.RECT windowRect;

        /// <summary>
        /// Kept from Window_SourceInitialized so Window_Closing can remove the same WndProcHook it
        /// added.
        /// </summary>
        HwndSource hwndSource = null;

        /// <summary>
        /// Grid background captured after InitializeComponent, restored when leaving full-screen
        /// mode.
        /// </summary>
        Brush defaultBrush;
        /// <summary>
        /// Alpha of 1 makes this brush almost invisible but not fully transparent. It is swapped in
        /// on mouse enter while in full-screen mode and replaced by Brushes.Transparent on leave.
        /// </summary>
        Brush semiTransparentBrush; // used for ptz (semitransarant)

        /// <summary>
        /// Stored so the same delegate instance can be passed to SetClientExitedCallback both when
        /// registering and when unregistering in Deinitialize.
        /// </summary>
        private LyncPluginManager.ClientExitedHandler clientExitedHandler;

        // these macros are used for the system tray iccon
        private System.Windows.Forms.NotifyIcon notificationIcon = null;
        #endregion

        #region delegates
        /// <summary>
        /// These delegates wrap UI methods for Dispatcher.Invoke, which runs them synchronously on
        /// the UI thread with arguments passed as an object array in parameter order.
        /// </summary>
        private delegate void SetStatusBarTextDelegate(string message, bool showIcon);
        private delegate void ShowWindowDelegate(bool show);
        private delegate void UpdateAllowRemoteCBDelegate(bool isChecked);
        private delegate void UpdateButtonStyleDelegate(bool isLocal);
        private delegate void UpdateCameraNameDelegate(string cameraname);
        private delegate void UpdateEnableRemoteCBDelegate(bool isChecked);
        private delegate void UpdatePTZDelegate(bool enable);
        private delegate void UpdateToggleEventDelegate(bool enable);
        private delegate void UpdateUserToolTipDelegate(string user, bool showNotification);
        private delegate void UpdateWindowStateDelegate(bool isFullscreen);
        #endregion

        #region constructor and initialization
        /// <summary>
        /// All setup runs in Initialize; if any step throws, the window still exists but the
        /// remaining steps, including setting initialized, are skipped.
        /// </summary>
        public MainWindow()
        {
            Initialize();
        }

        private void Initialize()
        {
            try
            {
                // Runs first so the log file path is set before any other step writes to the log.
                // A failure here skips everything after it, including InitializeComponent.
                InitializeLogger();
                Title = "Far End Control";        // Naming this app "Far End Control" instead of "JalroFen"
                // Must precede the resource, tray and plugin steps because InitializePlugin and
                // later handlers reference named controls such as allowRemoteCB, ptzControl and
                // cameraName.
                InitializeComponent();
                InitializeResourceDictionary();
                InitializeTrayIcon();
                // Subscribes to all plugin events and applies the plugin's initial state; it needs
                // the tray icon and resource dictionary from the two previous calls.
                InitializePlugin();

                // Watch for signal to exit
                InitExitMessage();

                // subscribe to power state
                SubscribeToPowerModeChange(true);

                // Reached only if every earlier step succeeded; until then Window_Closing treats
                // the window as uninitialized and skips goodbye and Deinitialize.
                initialized = true;
                Toggle = true;
                ShowStatusBarIcon = false;
                // Read after InitializeComponent, so this is the XAML-defined grid background that
                // UpdateWindowState restores when leaving full screen.
                defaultBrush = grid0.Background;
                semiTransparentBrush = new SolidColorBrush(Color.FromArgb(0x01, 0x00, 0x00, 0x00));
            }
            catch (Exception ex)
            {
                // Initialization failures are only logged; the caller receives no exception.
                Log.Write("[MainWindow] - " + ex.Message, Log.LOGTYPE.Info);
            }
        }

        /// <summary>
        /// Adds or removes the power-mode handler. SystemEvents is static, so Deinitialize must
        /// remove it or the static event would keep referencing this window.
        /// </summary>
        void SubscribeToPowerModeChange(bool subscribe)
        {
            if (subscribe)
            {
                SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            }
            else
            {
                SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            }
        }

        /// <summary>
        /// This event fires when the computer starts suspend or resume.
        /// We want to clean up UI on suspend and reenumerate devices on Resume.
        /// </summary>
        void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // On suspend and resume the toggle is reverted to local and the window hidden; on
            // resume devices are also re-enumerated. Other power modes are ignored.
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    Log.Info("[SystemEvents_PowerModeChanged - Resume]");
                    RevertToLocal();
                    lyncPlugin_ShowWindowChanged(false);
                    OnResumeReenumerateDevices();
                    break;

                //This is going to suspend. Clean up UI
                case PowerModes.Suspend:
                    Log.Info("[SystemEvents_PowerModeChanged - Suspend");
                    RevertToLocal();
                    lyncPlugin_ShowWindowChanged(false);
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Errors from re-enumeration are logged as warnings so the power event handler completes.
        /// </summary>
        private void OnResumeReenumerateDevices()
        {
            try
            {
                lyncPlugin.OnResumeReenumerateDevices();
            }
            catch (Exception ex)
            {
                Log.Warning("[OnResumeReenumerateDevices] - " + ex.Message);
            }
        }

        /// <summary>
        /// Exceptions from Close are swallowed; it is reached through CloseThisWindow on the UI
        /// thread.
        /// </summary>
        void CloseWindow()
        {
            try
            {
                Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Order matters: goodbye is sent while the plugin is still initialized, Deinitialize then
        /// clears initialized, and the final close therefore skips the goodbye and save prompt in
        /// Window_Closing. Callers include the tray Quit item, WndProcHook and
        /// exitMessageTimer_Elapsed, which runs on a timer thread.
        /// </summary>
        private void ShutDownPlugin()
        {
            Goodbye();
            Deinitialize();
            CloseThisWindow();
        }

        private void Goodbye()
        {
            lyncPlugin.SendGoodbye();
        }

        /// <summary>
        /// The path is built from the resourceversion app setting, for example
        /// ResourceDictionary/v2/ResourceDictionary.xaml for a value of v2. A missing setting
        /// formats as an empty segment. Errors are logged and rd stays an empty dictionary.
        /// </summary>
        private void InitializeResourceDictionary()
        {
            // load style resources
            rd = new ResourceDictionary();
            try
            {
                String version = ConfigurationManager.AppSettings["resourceversion"];
                // Assigning Source loads the dictionary at once, so a bad path or invalid XAML
                // throws here and is caught below.
                rd.Source = new Uri(String.Format("ResourceDictionary/{0}/ResourceDictionary.xaml", version), UriKind.RelativeOrAbsolute);
            }
            catch (Exception ex)
            {
                Log.Write("[MainWindow::InitializeResourceDictionary] - " + ex.Message, Log.LOGTYPE.Error);
            }
        }
        #endregion

        /// <summary>
        /// Builds the tray icon with the local icon, a tooltip built from the clientdescription
        /// setting, a left-click handler and a context menu. Nothing is configured unless both icon
        /// resources load.
        /// </summary>
        private void InitializeTrayIcon()
        {
            try
            {
                notificationIcon = new System.Windows.Forms.NotifyIcon();
                // Both icon streams come from the application's packaged resources; the remote
                // icon is shown while the toggle is on remote.
                StreamResourceInfo sriLocal = Application.GetResourceStream(new System.Uri("Icon/icon.ico", System.UriKind.Relative));
                StreamResourceInfo sriRemote = Application.GetResourceStream(new System.Uri("Icon/iconremote.ico", System.UriKind.Relative));

                if ((notificationIcon != null) && (sriLocal != null) && (sriRemote != null))
                {
                    iconLocal = new System.Drawing.Icon(sriLocal.Stream);
                    iconRemote = new System.Drawing.Icon(sriRemote.Stream);
                    if ((iconLocal != null) && (iconRemote != null))
                    {
                        // For example, a clientdescription of "Desk Cam" gives the tooltip "Far
                        // End Control for Desk Cam".
                        string tooltip = "Far End Control for " + ConfigurationManager.AppSettings["clientdescription"];
                        notificationIcon.Icon = iconLocal;
                        notificationIcon.Visible = true;
                        notificationIcon.Text = tooltip;
                        notificationIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(notificationIcon_MouseClick);

                        // The first item shows the assembly version and has no handler. Items with
                        // text "-" become separators. Open shows the window, Restart launches the
                        // restart helper without a prompt, and Quit runs the full shutdown path.
                        notificationIcon.ContextMenu = new System.Windows.Forms.ContextMenu(new System.Windows.Forms.MenuItem[]
                        {
                            new System.Windows.Forms.MenuItem("Version:  " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()),
                            new System.Windows.Forms.MenuItem("Open", (s, e) => lyncPlugin_ShowWindowChanged(true)),
                            new System.Windows.Forms.MenuItem("-"),
                            new System.Windows.Forms.MenuItem("Restart", (s, e) => farEndResetRequest()),
                            new System.Windows.Forms.MenuItem("-"),
                            new System.Windows.Forms.MenuItem("Quit", (s, e) => ShutDownPlugin())
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("[MainWindow::InitializeTrayIcon] - " + e.Message, Log.LOGTYPE.Error);
            }
        }

        /// <summary>
        /// Only a left click shows the window; a right click opens the context menu through the
        /// NotifyIcon itself.
        /// </summary>
        void notificationIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                lyncPlugin_ShowWindowChanged(true);
            }
        }

        #region deinitialization
        /// <summary>
        /// Undoes InitializePlugin and Initialize: it stops power notifications, hides the tray
        /// icon, removes every plugin, checkbox and timer handler, then deinitializes the plugin.
        /// The timers are static, so leaving their handlers attached would keep this window
        /// reachable.
        /// </summary>
        private void Deinitialize()
        {
            try
            {
                // Runs before the lyncPlugin null check so power events stop even when plugin
                // creation failed.
                SubscribeToPowerModeChange(false);

                if (notificationIcon != null)
                {
                    // Hiding the NotifyIcon removes it from the notification area, so it does not
                    // remain after exit.
                    notificationIcon.Visible = false;
                    notificationIcon.MouseClick -= new System.Windows.Forms.MouseEventHandler(notificationIcon_MouseClick);
                }

                if (lyncPlugin != null)
                {
                    // unregister plugin delegates
                    lyncPlugin.ExitMessageEvent -= lyncPlugin_ExitMessageEvent;
                    lyncPlugin.SetClientExitedCallback(clientExitedHandler, false);

                    // Removing a newly built delegate works because delegate equality compares
                    // target and method, so each line removes the handler added in
                    // InitializePlugin.
                    lyncPlugin.DeviceStateChanged -= new LyncPluginManager.DeviceStateChangedHandler(lyncPlugin_DeviceStateChanged);
                    lyncPlugin.ShowWindowChanged -= new LyncPluginManager.ShowWindowChangedHandler(lyncPlugin_ShowWindowChanged);
                    lyncPlugin.AllowFECStateChanged -= new LyncPluginManager.AllowFECStateChangedHandler(lyncPlugin_AllowFECStateChanged);
                    lyncPlugin.UpdateToggleEvent -= new LyncPluginManager.UpdateToggleHandler(lyncPlugin_UpdateToggleEvent);
                    lyncPlugin.CallEndedEvent -= new LyncPluginManager.CallEndedEventHandler(lyncPlugin_CallEndedEvent);
                    lyncPlugin.SelectedUserChanged -= new LyncPluginManager.SelectedUserChangedHandler(lyncPlugin_SelectedUserChanged);
                    lyncPlugin.DisplayStatusRequest -= new LyncPluginManager.DisplayStatusRequestHandler(lyncPlugin_DisplayStatus);
                    lyncPlugin.GroupCallExceptionEvent -= new LyncPluginManager.GroupCallExceptionHandler(lyncPlugin_GroupCallExceptionEvent);
                    lyncPlugin.RemoteToggleChanged -=  new LyncPluginManager.RemoteToggleChangedHandler(lyncPlugin_RemoteToggleChanged);
                    lyncPlugin.RemoteToggleSwitched -= new LyncPluginManager.RemoteToggleSwitchedHandler(lyncPlugin_RemoteToggleSwitched);
                    lyncPlugin.FarEndResetRequestEvent -= new LyncPluginManager.FarEndResetRequestHandler(farEndResetRequestHandler);
                    lyncPlugin.ConversationWindowWindowedStateChanged -= new LyncPluginManager.ConversationWindowWindowedStateChangedHandler(lyncPlugin_ConversationWindowWindowedStateChanged);

                    allowRemoteCB.Checked -= new System.Windows.RoutedEventHandler(allowRemoteCB_Checked);
                    allowRemoteCB.Unchecked -= new System.Windows.RoutedEventHandler(allowRemoteCB_Unchecked);

                    lyncPlugin.UpdateAllowRemote -= new LyncPluginManager.UpdateAllowRemoteHandler(UpdateEnableRemoteCBHandler);

                    obtainClientTimer.Elapsed -= new ElapsedEventHandler(obtainClientTimer_Elapsed);
                    statusBarUpdater.Elapsed -= new ElapsedEventHandler(statusBarUpdater_Elapsed);
                    exitMessageTimer.Elapsed -= new ElapsedEventHandler(exitMessageTimer_Elapsed);

                    // Called last, after every handler is removed, so no plugin event reaches this
                    // window while the plugin shuts down.
                    lyncPlugin.Deinitialize();
                }
            }
            catch (Exception e)
            {
                Log.Warning(String.Format("[Deinitialize] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", e.Message, e.InnerException, e.StackTrace, e.Source));
            }
            // Runs even when unsubscription threw, so initialized is always cleared and a later
            // Window_Closing skips a second deinitialize.
            Log.Write("[MainWindow::Deinitialized] - Bye", Log.LOGTYPE.Info);
            initialized = false;
        }

        #endregion

        #region initialize lync plugin

        /// <summary>
        /// Creates the plugin manager, registers every event handler, then applies the plugin's
        /// current state: checkbox value, user tooltip, camera name, client readiness, camera
        /// support, toggle availability, UI visibility and local selection. Handlers are registered
        /// first so state changes caused by the startup checks reach the window.
        /// </summary>
        private void InitializePlugin()
        {
            lyncPlugin = new LyncPluginManager();

            // Delegate to handle changes in ClientState
            clientExitedHandler = new LyncPluginManager.ClientExitedHandler(ClientExitedHandler);
            // The true argument registers the callback; Deinitialize passes the same instance with
            // false to remove it.
            lyncPlugin.SetClientExitedCallback(clientExitedHandler, true);

            // subscribe to clientState inside SIP plugin
            // set UI States based on client state
            lyncPlugin.DeviceStateChanged += new LyncPluginManager.DeviceStateChangedHandler(lyncPlugin_DeviceStateChanged);
            lyncPlugin.ShowWindowChanged += new LyncPluginManager.ShowWindowChangedHandler(lyncPlugin_ShowWindowChanged);
            lyncPlugin.AllowFECStateChanged += new LyncPluginManager.AllowFECStateChangedHandler(lyncPlugin_AllowFECStateChanged);
            lyncPlugin.UpdateToggleEvent += new LyncPluginManager.UpdateToggleHandler(lyncPlugin_UpdateToggleEvent);
            lyncPlugin.CallEndedEvent += new LyncPluginManager.CallEndedEventHandler(lyncPlugin_CallEndedEvent);
            lyncPlugin.SelectedUserChanged += new LyncPluginManager.SelectedUserChangedHandler(lyncPlugin_SelectedUserChanged);
            lyncPlugin.DisplayStatusRequest += new LyncPluginManager.DisplayStatusRequestHandler(lyncPlugin_DisplayStatus);
            lyncPlugin.GroupCallExceptionEvent += new LyncPluginManager.GroupCallExceptionHandler(lyncPlugin_GroupCallExceptionEvent);
            lyncPlugin.RemoteToggleChanged += new LyncPluginManager.RemoteToggleChangedHandler(lyncPlugin_RemoteToggleChanged);
            lyncPlugin.RemoteToggleSwitched += new LyncPluginManager.RemoteToggleSwitchedHandler(lyncPlugin_RemoteToggleSwitched);
            lyncPlugin.UpdateAllowRemote += new LyncPluginManager.UpdateAllowRemoteHandler(UpdateEnableRemoteCBHandler);
            lyncPlugin.FarEndResetRequestEvent += farEndResetRequestHandler;
            lyncPlugin.ExitMessageEvent += lyncPlugin_ExitMessageEvent;
            lyncPlugin.ConversationWindowWindowedStateChanged += new LyncPluginManager.ConversationWindowWindowedStateChangedHandler(lyncPlugin_ConversationWindowWindowedStateChanged);

            // Set before Checked and Unchecked are attached so this initial value does not call
            // back into AllowFEC or mark the settings dirty.
            allowRemoteCB.IsChecked = lyncPlugin.AllowFEC;
            allowRemoteCB.Checked += new System.Windows.RoutedEventHandler(allowRemoteCB_Checked);
            allowRemoteCB.Unchecked += new System.Windows.RoutedEventHandler(allowRemoteCB_Unchecked);

            //Initialize status bar updater (used to display message on status bar, then clear it after elapsed)
            statusBarUpdater.Elapsed += new ElapsedEventHandler(statusBarUpdater_Elapsed);

            //Initialize timer used to obtain the Lync client
            obtainClientTimer.Elapsed += new ElapsedEventHandler(obtainClientTimer_Elapsed);

            exitMessageTimer.Elapsed += new ElapsedEventHandler(exitMessageTimer_Elapsed);

            // Get current user
            string currentUser = lyncPlugin.GetSelectedUser();
            ptzControl.RemoteToggle.ToolTip = currentUser;

            // camera name
            cameraName.Text = lyncPlugin.GetDefaultCameraName();

            // If the client is not ready at startup this follows the same path as a client exit,
            // starting obtainClientTimer to retry ObtainClient every 4.5 seconds.
            if (!lyncPlugin.ClientIsReady)
            {
                clientExitedHandler(LyncClientState.Exited);
            }

            // Unsupported cameras start with every PTZ button disabled;
            // lyncPlugin_DeviceStateChanged or lyncPlugin_ShowWindowChanged can enable them later.
            if (!lyncPlugin.IsSupportedCamera())
            {
                EnablePTZ(false);
            }

            // can't enable remote Toggle but can't show UI, just disable toggle in device.xml
            // until dialog is visible
            if (!lyncPlugin.CanEnableRemoteToggle())
            {
                // The quiet flag suppresses the status message, so startup only disables the
                // remote-toggle button and may hide the window.
                lyncPlugin_UpdateToggleEvent(false, true);
            }

            if (!lyncPlugin.CanShowUI())
            {
                lyncPlugin_ShowWindowChanged(false);
            }

            // Starting with a remote user selected runs RevertToLocal, which only acts while
            // Toggle is false; Toggle was already set to true in Initialize by the time this runs,
            // so nothing is sent then.
            if (!lyncPlugin.IsSelectedUserLocal())
            {
                Log.Info("[InitializePlugin] - Selected user is not local - " + currentUser + ", will toggle.");
                RevertToLocal();
            }
        }

        /// <summary>
        /// Must run on the UI thread. Full screen hides the labels, checkbox, status area, icon,
        /// name and close button, makes backgrounds transparent, switches the minimize style and
        /// keeps the window on top. Windowed mode reverses each change. The window is hidden while
        /// restyling and repositioned before it is shown again.
        /// </summary>
        private void UpdateWindowState(bool isFullscreen)
        {
            Log.Debug("[UpdateWindowState] - fullscreen: " + isFullscreen.ToString());
            try
            {
                if (isFullscreen == true)
                {
                    // Hiding first keeps the intermediate restyle off screen; the window is made
                    // visible again only after PositionWindow.
                    this.Visibility = Visibility.Hidden;

                    // Set all controls to transparent background
                    grid0.Background = Brushes.Transparent;
                    ptzControl.LayoutRoot.Background = Brushes.Transparent;

                    cameraName.Visibility = Visibility.Hidden;
                    allowRemoteCB.Visibility = Visibility.Hidden;
                    statusStackPanel.Visibility = Visibility.Hidden;

                    appIcon.Visibility = Visibility.Hidden;
                    appName.Visibility = Visibility.Hidden;

                    closeButton.Visibility = Visibility.Hidden;

                    // Style keys are looked up in rd; if the key is absent the indexer returns
                    // null and the button falls back to its default style.
                    minimizeButton.Style = (Style)rd["MinimzeButtonStyleFS"];

                    // PositionWindow reads IsFullScreen, which the caller sets before dispatching
                    // here, so full-screen placement is chosen.
                    PositionWindow();
                    Topmost = true;
                    this.Visibility = Visibility.Visible;
                }
                else
                {
                    this.Visibility = Visibility.Hidden;

                    Topmost = false;

                    // Restore the default background on all controls
                    grid0.Background = defaultBrush;
                    ptzControl.LayoutRoot.Background = defaultBrush;

                    cameraName.Visibility = Visibility.Visible;
                    allowRemoteCB.Visibility = Visibility.Visible;
                    statusStackPanel.Visibility = Visibility.Visible;

                    appIcon.Visibility = Visibility.Visible;
                    appName.Visibility = Visibility.Visible;

                    closeButton.Visibility = Visibility.Visible;

                    minimizeButton.Style = (Style)rd["MinimzeButtonStyle"];

                    PositionWindow();
                    this.Visibility = Visibility.Visible;
                }
            }
            catch (Exception e)
            {
                Log.Warning(String.Format("[lyncPlugin_ConversationWindowWindowedStateChanged] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", e.Message, e.InnerException, e.StackTrace, e.Source));
            }
        }

        /// <summary>
        /// Stores the new state before dispatching, because UpdateWindowState and PositionWindow
        /// both read IsFullScreen. For windowed mode the conversation rectangle is refreshed here;
        /// for full screen PositionWindow refreshes it itself.
        /// </summary>
        private void lyncPlugin_ConversationWindowWindowedStateChanged(bool isFullscreen)
        {
            IsFullScreen = isFullscreen;

            try
            {
                // Without an active conversation windowRect keeps its previous value and the
                // window is placed relative to that.
                if (IsFullScreen == false)
                {
                    // get new localtion of main window now that we are have switched to windowed mode.
                    ConversationInfo info = lyncPlugin.GetActiveConversationInfo();
                    if (info != null)
                    {
                        windowRect = info.GetConversationWindowRect();
                    }
                }

                // Fullscreen handled in UpdateWindowState
                // Windowed show MainWindow w/ solid background
                this.Dispatcher.Invoke(new UpdateWindowStateDelegate(UpdateWindowState), new object[] { IsFullScreen });
            }
            catch (Exception e)
            {
                Log.Warning(String.Format("[lyncPlugin_ConversationWindowWindowedStateChanged] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", e.Message, e.InnerException, e.StackTrace, e.Source));
            }
        }

        /// <summary>
        /// Stops first, because System.Timers.Timer repeats by default and the shutdown must run
        /// only once. The handler runs on a thread-pool thread; ShutDownPlugin marshals only the
        /// final close to the UI thread.
        /// </summary>
        void exitMessageTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            exitMessageTimer.Stop();
            ShutDownPlugin();
        }

        void lyncPlugin_ExitMessageEvent()
        {
            // The exit event only starts the one-second exitMessageTimer; shutdown happens on its
            // tick rather than inside the plugin's event.
            Log.Info("[MainWindow::lyncPlugin_ExitMessageEvent]");

            // sometimes main window doesn't close when lync closes.  Augument close request.
            // shot window after small delay
            exitMessageTimer.Start();
        }

        delegate bool IsPTZEnabledDelegate();
        /// <summary>
        /// Reports true only if all six direction and zoom buttons are enabled; RoundButton is not
        /// checked. Returns false when the dispatcher call throws.
        /// </summary>
        private bool PTZControlIsEnabled()
        {
            bool enabled = false;
            try
            {
                // Dispatcher.Invoke returns the delegate's result as object, so it is unboxed to
                // bool; the check runs on the UI thread because control properties are
                // thread-bound.
                enabled = (bool)this.Dispatcher.Invoke(new IsPTZEnabledDelegate(() => ptzControl.ZoomIn.IsEnabled &&
                                                                                ptzControl.ZoomOut.IsEnabled &&
                                                                                ptzControl.UpArrow.IsEnabled &&
                                                                                ptzControl.DownArrow.IsEnabled &&
                                                                                ptzControl.LeftArrow.IsEnabled &&
                                                                                ptzControl.RightArrow.IsEnabled)) ;
            }
            catch (Exception e)
            {
                Log.Warning(String.Format("[PTZControlIsEnabled] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", e.Message, e.InnerException, e.StackTrace, e.Source));
            }

            return enabled;
        }

        /// <summary>
        /// Enables or disables the remote-toggle button, then shows the window when enabled and the
        /// plugin allows UI, or hides it when disabled and the PTZ buttons are not all enabled. The
        /// status message appears only when disabling outside a conversation and quiet is false.
        /// </summary>
        void lyncPlugin_UpdateToggleEvent(bool enable, bool quiet = false)
        {
            Log.Write("[lyncPlugin_UpdateToggleEvent] - Enable: " + enable.ToString(), Log.LOGTYPE.Info);

            // For example, a disable event with no active conversation and quiet false shows the
            // unsupported-camera message. InitializePlugin passes quiet true so startup stays
            // silent.
            if (!enable && !lyncPlugin.IsInConversation() && !quiet)
            {
                lyncPlugin_DisplayStatus("Remote users camera does not support Far End Control. Disabling Far End button.", ShowStatusBarIcon);
            }

            try
            {
                this.Dispatcher.Invoke(new UpdateToggleEventDelegate(UpdateToggleEvent), new object[] { enable });
            }
            catch (Exception e)
            {
                Log.Warning(String.Format("[lyncPlugin_UpdateToggleEvent] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", e.Message, e.InnerException, e.StackTrace, e.Source));
            }

            // Showing depends on CanShowUI, so an enable event alone does not force the window
            // open.
            if (enable && lyncPlugin.CanShowUI())
            {
                lyncPlugin_ShowWindowChanged(true);
            }
            else if (!enable && !this.PTZControlIsEnabled())
            {
                lyncPlugin_ShowWindowChanged(false);
            }
        }

        /// <summary>
        /// Must run on the UI thread; it is reached only through Dispatcher.Invoke from
        /// lyncPlugin_UpdateToggleEvent.
        /// </summary>
        void UpdateToggleEvent(bool enable)
        {
            ptzControl.RemoteToggle.IsEnabled = enable;
        }

        void lyncPlugin_GroupCallExceptionEvent()
        {
            Log.Write("[MainWindow::lyncPlugin_GroupCallExceptionEvent]", Log.LOGTYPE.Info);
            // The message box is modal and Invoke is synchronous, so the thread raising the
            // group-call event stays blocked until the user clicks OK.
            this.Dispatcher.Invoke(new GroupCallExceptionDelegate(OnGroupCallException));
        }

        private delegate void GroupCallExceptionDelegate();
        private void OnGroupCallException()
        {
            ShowMessageBox("Far End Control is not enabled in Group Calls.  Restart your conversation in a 1-to-1 conversation to re-enable Far End Control.", "Far End Control", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
        #endregion

        /// <summary>
        /// Requests the opposite of the current Toggle; the window's Toggle changes only when
        /// lyncPlugin_RemoteToggleChanged reports the result.
        /// </summary>
        void lyncPlugin_RemoteToggleSwitched()
        {
            Log.Write("[MainWindow::lyncPlugin_RemoteToggleSwitched]", Log.LOGTYPE.Info);
            lyncPlugin.SetFarEndControlStatus(!Toggle);
        }

        /// <summary>
        /// Applies a toggle reported by the plugin: stores it, asks the plugin to select the
        /// matching user, shows that user in the status bar and tooltip, then restyles the button
        /// and tray icon.
        /// </summary>
        void lyncPlugin_RemoteToggleChanged(bool toggle)
        {
            Toggle = toggle;

            Log.Write(String.Format("[MainWindow::lyncPlugin_RemoteToggleChanged] - Toggle is {0} ", Toggle ? "Local" : "Remote"), Log.LOGTYPE.Info);

            // SetSelectedUser returns the newly selected user's name; OnSelectedUserChange ignores
            // null.
            String newUser = lyncPlugin.SetSelectedUser(Toggle);
            OnSelectedUserChange(newUser);

            try
            {
                this.Dispatcher.Invoke(new UpdateButtonStyleDelegate(UpdateButtonStyle), new object[] { Toggle });
            }
            catch (Exception e)
            {
                Log.Warning(String.Format("[lyncPlugin_RemoteToggleChanged] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", e.Message, e.InnerException, e.StackTrace, e.Source));
            }
        }

        /// <summary>
        /// Acts only while Toggle is false. If the device does not support the remote toggle,
        /// Toggle is set to true before being sent; otherwise the current false value is passed to
        /// SetFarEndControlStatus.
        /// </summary>
        private void RevertToLocal()
        {
            if (!Toggle)
            {
                Log.Write("[MainWindow::RevertToLocal]", Log.LOGTYPE.Info);

                if (!lyncPlugin.IsDeviceSupportRemoteToggle())
                {
                    Toggle = true; // toggle will be set to remote so we need to set it back to local
                }
                lyncPlugin.SetFarEndControlStatus(Toggle);
            }
        }

        /// <summary>
        /// Ending a call runs the same revert as suspend and resume.
        /// </summary>
        void lyncPlugin_CallEndedEvent()
        {
            RevertToLocal();
        }

        void lyncPlugin_UpdateAllowFEC(bool allow)
        {
            UpdateEnableRemoteCBHandler(allow);
        }

        void lyncPlugin_SelectedUserChanged(string newSelectedUser)
        {
            OnSelectedUserChange(newSelectedUser);
        }

        /// <summary>
        /// Retried by obtainClientTimer on the UI thread. The timer is stopped only when
        /// ObtainClient succeeds and the client state is not Invalid; otherwise it fires again
        /// after 4.5 seconds.
        /// </summary>
        void ObtainClientHandler()
        {
            ClientState clientState = ClientState.Uninitialized;
            if (lyncPlugin != null)
            {
                if (lyncPlugin.ObtainClient() == true)
                {
                    Log.Write("[MainWindow::ObtainClientHandler] Got client", Log.LOGTYPE.Info);
                    clientState = lyncPlugin.GetClientState();
                    if (clientState != ClientState.Invalid)
                    {
                        Log.Write("[MainWindow::ObtainClientHandler] client state is good..stopping timer", Log.LOGTYPE.Info);
                        obtainClientTimer.Stop();
                    }
                }
            }
        }

        delegate void ObtainClientDelegate();
        /// <summary>
        /// Runs on a thread-pool thread; the lock plus the synchronous Invoke keep one
        /// ObtainClientHandler at a time, and an exception is logged without stopping the timer.
        /// </summary>
        void obtainClientTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (obtainClientLock)
            {
                try
                {
                    this.Dispatcher.Invoke(new ObtainClientDelegate(ObtainClientHandler));
                }
                catch (Exception ex)
                {
                    Log.Warning(String.Format("[obtainClientTimer_Elapsed] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", ex.Message, ex.InnerException, ex.StackTrace, ex.Source));
                }
            }
        }

        /// <summary>
        /// isLocal receives Toggle, so true selects the default style and the local tray icon.
        /// </summary>
        void UpdateButtonStyle(bool isLocal)
        {
            // Returns without changes until both the tray icon and the style dictionary exist,
            // since both are read below.
            if ((notificationIcon == null) || (rd == null))
            {
                return;
            }
            try
            {
                if (isLocal)
                {
                    ptzControl.RemoteToggle.Style = (Style)rd["RemoteToggleStyle"];
                    notificationIcon.Icon = iconLocal;
                }
                else
                {
                    ptzControl.RemoteToggle.Style = (Style)rd["SelectedRemote"];
                    notificationIcon.Icon = iconRemote;
                }
            }
            catch (Exception e)
            {
                Log.Write("[MainWindow::UpdateButtonStyle] - Unable to change style : " + e.Message, Log.LOGTYPE.Info);
                return;
            }
        }

        // Logs the OS and plugin version.
        void InitializeLogger()
        {
            // [tmp][logfolder]\[logfilename]_[version]_[machine].log
            string tempFolder = System.IO.Path.GetTempPath() + ConfigurationManager.AppSettings["logfolder"];
            // The file path is built as temp folder plus logfolder, then logfilename, assembly
            // version and machine name. For example, logfolder "Logs", logfilename "plugin" and
            // machine "PC1" give a path like %TEMP%Logs\plugin_<version>_PC1.log; GetTempPath ends
            // in a separator, so the plain concatenation forms a valid folder.
            string client = ConfigurationManager.AppSettings["clientdescription"];
            string filename = ConfigurationManager.AppSettings["logfilename"];
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            String machineName = Environment.MachineName;

            // Make sure the temp folder exists
            if (!System.IO.Directory.Exists(tempFolder))
            {
                // CreateDirectory also creates any missing parent folders, so a nested logfolder
                // value works.
                System.IO.Directory.CreateDirectory(tempFolder);
            }

            // Log output is redirected to this file before the header lines below, so they open
            // the new file.
            Log.UpdateLogFileLocation(String.Format(@"{0}\{1}_{2}_{3}.log", tempFolder, filename, version, machineName));
            Log.Write("", Log.LOGTYPE.Info);
            Log.Write(String.Format("Lync plugin for {0}", client), Log.LOGTYPE.Info);
            Log.Write(String.Format("Version: {0}", version), Log.LOGTYPE.Info);
            Log.Write(String.Format("Runtime: {0}", System.Reflection.Assembly.GetExecutingAssembly().ImageRuntimeVersion), Log.LOGTYPE.Info);
            Log.Write(String.Format("Location: {0}", System.Reflection.Assembly.GetExecutingAssembly().Location), Log.LOGTYPE.Info);
            Log.Write(String.Format("OS: {0}", Environment.OSVersion), Log.LOGTYPE.Info);
            Log.Write(String.Format("Bitness: {0}-bit", OSInfo.Is64BitOperatingSystem() ? "64" : "32"), Log.LOGTYPE.Info);
            Log.Write(String.Format("Machine name: {0}", machineName), Log.LOGTYPE.Info);
            Log.Write(String.Format("Language Info: {0}", System.Globalization.CultureInfo.CurrentCulture.Name), Log.LOGTYPE.Info);
            Log.Write("", Log.LOGTYPE.Info);
        }

        /// <summary>
        /// A balloon is requested only during an active video conversation; otherwise only the
        /// tooltip changes. Errors, including from GetActiveConversationInfo, are logged.
        /// </summary>
        void OnUpdateUserToolTip(String user)
        {
            try
            {
                bool showNotification = false;
                // Without an active conversation only the tooltip is updated, with no balloon.
                ConversationInfo info = lyncPlugin.GetActiveConversationInfo();

                // The null check comes first, so no active conversation yields showNotification
                // false.
                if (null != info && info.IsInVideoConversation())
                {
                    showNotification = true;
                }
                this.Dispatcher.Invoke(new UpdateUserToolTipDelegate(UpdateUserToolTip), new object[] { user, showNotification });
            }
            catch (Exception e)
            {
                Log.Warning(String.Format("[OnUpdateUserToolTip] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", e.Message, e.InnerException, e.StackTrace, e.Source));
            }
        }

        /// <summary>
        /// Runs on the UI thread. A null user leaves the tooltip unchanged; the balloon shows the
        /// user name for 3500 ms only when requested.
        /// </summary>
        void UpdateUserToolTip(String user, bool showNotification)
        {
            if (user != null)
            {
                ptzControl.RemoteToggle.ToolTip = user;
            }
            if (notificationIcon != null)
            {
                if (showNotification)
                {
                    notificationIcon.BalloonTipText = user;
                    notificationIcon.ShowBalloonTip(3500);
                }
            }
        }
        
        // Indicate if the remote party allows FEC to be controlled
        void lyncPlugin_AllowFECStateChanged(string sender, bool enable)
        {
            // display message to notify the state of AllowFar End Control
            lock (allowFECStateObjectLock)
            {
                // The three leading spaces are the first characters the crawler removes, so
                // scrolling starts with a short pause before the text moves. For example, "alice"
                // disabling gives "   alice has disabled Far End Control. You cannot send  Far End
                // commands".
                string message = String.Format("   {0} has {1} Far End Control. You {2} ",
                                                    sender,
                                                     enable ? "enabled" : "disabled",
                                                     enable ? "can send Far End commands." : "cannot send  Far End commands");

                // Shows the message with the icon and restarts the crawler timer at its current
                // interval, 7000 ms unless a crawl had set it to 300 ms.
                ShowStatusBarIcon = true;
                StatusBarMessage = message;
                OnUpdateStatusBarText(message, ShowStatusBarIcon);
                statusBarUpdater.Start();
            }
        }

        /// <summary>
        /// Crawler for the status bar. The first tick after a message shows it for 7000 ms; later
        /// ticks run every 300 ms and remove one character each. A 20-character message shows for 7
        /// s, then crawls for 20 ticks, about 6 s, before the bar is cleared and the interval reset
        /// to 7000 ms.
        /// </summary>
        void statusBarUpdater_Elapsed(object sender, ElapsedEventArgs e)
        {
            // permform a crawler on status bar message
            statusBarUpdater.Stop();

            // An empty or null message clears the bar straight away, hides the icon and resets the
            // interval for the next message.
            if ((StatusBarMessage == null) || (StatusBarMessage.Length == 0))
            {
                ShowStatusBarIcon = false;
                statusBarUpdater.Stop();
                statusBarUpdater.Interval = 7000;
                OnUpdateStatusBarText(" ", ShowStatusBarIcon); // cleer status bar
                return;
            }

            // Set while stopped, so the Start below uses the 300 ms crawl interval.
            statusBarUpdater.Interval = 300;

            // first character of StatusBarMessage is always removed
            string message = StatusBarMessage;
            // Safe from an empty string because the check above returned for length zero, so at
            // least one character remains to remove.
            message = message.Remove(0, 1);
            StatusBarMessage = message;
            OnUpdateStatusBarText(message, ShowStatusBarIcon);
            // When the last character has gone, the bar is cleared and the timer is left stopped
            // at 7000 ms, ready for the next message.
            if ((message != null) && (message.Length > 0))
            {
                statusBarUpdater.Start(); // continue animation 
            }
            else
            {
                ShowStatusBarIcon = false;
                statusBarUpdater.Interval = 7000;
                OnUpdateStatusBarText(" ", ShowStatusBarIcon); // cleer status bar
            }
        }

        /// <summary>
        /// Called from timer and plugin threads; the synchronous Invoke makes SetStatusBarText run
        /// on the UI thread before this returns.
        /// </summary>
        void OnUpdateStatusBarText(string message, bool showIcon = false)
        {
            try
            {
                this.Dispatcher.Invoke(new SetStatusBarTextDelegate(SetStatusBarText), new object[] { message, showIcon });
            }
            catch (Exception e)
            {
                Log.Warning(String.Format("[OnUpdateStatusBarText] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", e.Message, e.InnerException, e.StackTrace, e.Source));
            }
        }

        /// <summary>
        /// Shows "Selected User: name" without the icon, updates the tooltip and may show a
        /// balloon. A null user changes nothing.
        /// </summary>
        void OnSelectedUserChange(String newUser)
        {
            // May be Null if log off side when a call is still active
            if (newUser != null)
            {
                StatusBarMessage = "Selected User: " + newUser;

                OnUpdateUserToolTip(newUser);
                // The timer is started before the text is set; it fires after its current interval
                // and begins the crawl.
                statusBarUpdater.Start();
                OnUpdateStatusBarText(StatusBarMessage);
            }
        }

        /// <summary>
        /// Replaces whatever is showing, including a crawl in progress: the timer is stopped, the
        /// interval reset to 7000 ms, the new message shown and the timer restarted.
        /// </summary>
        void lyncPlugin_DisplayStatus(String statusMessage, bool showIcon)
        {
            statusBarUpdater.Stop(); //stop crawler
            
            statusBarUpdater.Interval = 7000;
            ShowStatusBarIcon = showIcon;
            StatusBarMessage = statusMessage;
            OnUpdateStatusBarText(statusMessage, showIcon);
            statusBarUpdater.Start();
        }
 
        /// <summary>
        /// Must run on the UI thread; called only through Dispatcher.Invoke from
        /// lyncPlugin_DeviceStateChanged.
        /// </summary>
        void UpdateCameraName(String scameraname)
        {
            cameraName.Text = scameraname;
        }

        /// <summary>
        /// Places the window next to the conversation window on the monitor nearest windowRect. The
        /// new position is applied only when the DPI query succeeded; otherwise the window stays
        /// where it is.
        /// </summary>
        private void PositionWindow()
        {
            // These start as the current size and position, so a branch that sets nothing keeps
            // the window in place.
            int height = (int)this.Height;
            int width = (int)this.Width;
            int left = (int)this.Left;
            int top = (int)this.Top;

            uint dpiX = 1;
            uint dpiY = 1;
            bool bSuccess = false;

            uint scaleFactorX = 1;
            uint scaleFactorY = 1;

            try
            {
                // Nearest guarantees a monitor handle even when windowRect lies off every screen.
                IntPtr monitor = Win32Api.MonitorFromRect(ref windowRect, (uint)Win32Api.Monitor_DefaultTo.Nearest);

                // get dpiX/dpiY
                bSuccess = Win32Api.GetDpiForMonitor(monitor,
                                                            Win32Api.DpiType.Effective,
                                                             out dpiX,
                                                              out dpiY);

                if (bSuccess)
                {
                    // The scale factors are read only to test whether scaling is above 100
                    // percent.
                    Win32Api.GetScaleFactor(dpiX, dpiY, out scaleFactorX, out scaleFactorY);
                    
                    // check if monitor has enough room on left or right side
                    Win32Api.MONITORINFOEX mi = new Win32Api.MONITORINFOEX();
                    // Supplies the monitor bounds used to measure the free space beside the
                    // conversation window.
                    bool HasMonitorInfo = Win32Api.GetMonitorInfo(monitor, mi);

                    // If there is no solution to the initial placement, paste Far End conrtols in the Conversation Window
                    if (HasMonitorInfo)
                    {
                        // Windowed placement aligns the top 5 units below the conversation
                        // window's top. The window goes on the left if the gap from the monitor's
                        // left edge is wider than the window, otherwise on the right if that gap
                        // is wider, otherwise Left keeps its current value.
                        if (!IsFullScreen)
                        {
                            // Gap between this window and the conversation window; also the fixed
                            // left edge used when scaling is above 100 percent.
                            int padding = 7;
                            top = windowRect.Top + 5;
                            Win32Api.RECT rc = mi.rcMonitor;

                            // do we have room on left side of conversation window
                            int leftDelta = windowRect.Left - rc.Left;

                            // do we have room on right side of conversartion window
                            int rightDelta = rc.Right - windowRect.Right;
                            // For example, monitor left 0, conversation Left 500 and width 300
                            // give leftDelta 500, so left = 500 - 300 - 7 = 193.
                            if (leftDelta > width)
                                left = windowRect.Left - width - padding; // default - place on left side

                            else if (rightDelta > width)
                                left = windowRect.Right + padding;

                            // if scaling is not 100% then we will put our window at the left edge
                            if (scaleFactorX > 1)
                            {
                                // Scaling above 100 percent overrides both side choices and places
                                // the window at x 7, keeping the top computed above.
                                left = padding;
                            }
                        }
                        else
                        {
                            // Full screen refreshes the rectangle here, because
                            // lyncPlugin_ConversationWindowWindowedStateChanged only refreshes it
                            // for windowed mode.
                            ConversationInfo info = lyncPlugin.GetActiveConversationInfo();
                            if (info != null)
                            {
                                windowRect = info.GetConversationWindowRect();
                            }

                            left = windowRect.Left;
                            // Places the window against the bottom-left corner: a bottom of 1080
                            // and height 200 give a top of 880.
                            top = windowRect.Bottom - height;

                            // if scaling is not 100% then we will put our window at 7,7
                            if (scaleFactorX > 1)
                            {
                                left = 7;
                                top = 7;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("[PositionWindow] - " + e.Message, Log.LOGTYPE.Info);
            }

            // Only a successful DPI query applies the position; an exception after that query
            // still applies whatever top and left had been computed.
            if (bSuccess)
            {
                Top = top;
                Left = left;
            }
        }

        /// <summary>
        /// Must run on the UI thread. Showing restores Normal state, positions the window, then
        /// shows and activates it. Hiding first restores a minimized window to Normal, so it does
        /// not reappear minimized the next time it is shown.
        /// </summary>
        private void ShowWindow(bool show)
        {
            try
            {
                // ShowInTaskbar is tied to Visibility - set it synchronously
                ShowInTaskbar = show;

                Visibility visibility = Visibility.Visible;
                if (!show)
                {
                    visibility = Visibility.Hidden;

                    // make sure window is not minimized before hidding it
                    if (this.WindowState == WindowState.Minimized)
                    {
                        // Setting Normal raises StateChanged, but Window_StateChanged only acts on
                        // Minimized, so this does not recurse.
                        this.WindowState = WindowState.Normal;
                    }
                }

                if (show) // show window
                {
                    this.Visibility = visibility;
                    this.WindowState = WindowState.Normal;

                    // position window
                    PositionWindow();

                    // Make sure the app is on top
                    Show();
                    // Activate brings the window to the foreground after Show.
                    Activate();
                }
                else // hide window
                {         
                    this.Visibility = visibility;
                }
            }
            catch (Exception e)
            {
                Log.Warning(String.Format("[ShowWindow] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", e.Message, e.InnerException, e.StackTrace, e.Source));
            }
        }

        /// <summary>
        /// Exited starts the 4.5-second retry of ObtainClient and None stops it; any other state is
        /// only logged.
        /// </summary>
        internal void ClientExitedHandler(LyncClientState state)
        {
            Log.Write("[ClientExitedHandler] - " + state.ToString(), Log.LOGTYPE.Info);

            if (state == LyncClientState.Exited)
            {
                obtainClientTimer.Start();
            }
            else if (state == LyncClientState.None)
            {
                obtainClientTimer.Stop();
            }
        }

        /// <summary>
        /// Shows or hides the window. Before showing it refreshes the conversation rectangle,
        /// enumerates devices if none are known, and enables PTZ when the plugin allows it. Hiding
        /// while a remote user is selected switches back to local.
        /// </summary>
        void lyncPlugin_ShowWindowChanged(bool show)
        {
            ConversationInfo info = null;
            try
            {
                // The rectangle is refreshed before ShowWindow because ShowWindow calls
                // PositionWindow, which reads windowRect. A failure here is logged and the window
                // is still shown at the old rectangle.
                if (show)
                {
                    info = lyncPlugin.GetActiveConversationInfo();
                    if (info != null)
                    {
                        windowRect = info.GetConversationWindowRect();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning(String.Format("[lyncPlugin_ShowWindowChanged] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", e.Message, e.InnerException, e.StackTrace, e.Source));
            }

            try
            {
                this.Dispatcher.Invoke(new ShowWindowDelegate(ShowWindow), new object[] { show });

                // CSPEC-143.  On mid-call join, don't assume devices are ready on show window.  
                // get list of devices if we don't have any.
                if (show && !lyncPlugin.GetDeviceManagerWrapper().HasDevices())
                {
                    // After enumeration the default camera name is pushed to the device manager
                    // wrapper so it has a current default.
                    lyncPlugin.GetDeviceManagerWrapper().EnumerateDevices();
                    lyncPlugin.GetDeviceManagerWrapper().SetDefaultDeviceName(lyncPlugin.GetDefaultCameraName());
                }

                bool ptzcontrol = lyncPlugin.CanEnablePTZ();
                // This only enables PTZ on show; a false result leaves the buttons as they were,
                // so disabling is left to other paths such as lyncPlugin_DeviceStateChanged.
                if (show)
                {
                    // Check if the camera needs to be enabled or disabled
                    if (ptzcontrol)
                    {
                        this.Dispatcher.Invoke(new UpdatePTZDelegate(EnablePTZ), new object[] { ptzcontrol });
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning(String.Format("[lyncPlugin_ShowWindowChanged] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", e.Message, e.InnerException, e.StackTrace, e.Source));
            }

            // Runs outside both try blocks, so hiding with a remote user selected always asks the
            // plugin to switch to local, even if the dispatcher call failed.
            if (!show && !lyncPlugin.IsSelectedUserLocal())
            {
                // revert back to the local camera when hiding window.
                lyncPlugin.SetFarEndControlStatus(true);
            }
        }

        /// <summary>
        /// Enables or disables every PTZ button and refreshes the camera name. The name is read on
        /// the calling thread and passed in a second, separate Invoke.
        /// </summary>
        void lyncPlugin_DeviceStateChanged(bool enable)
        {
            // Check if the camera needs to be enabled or disabled
            try
            {
                this.Dispatcher.Invoke(new UpdatePTZDelegate(EnablePTZ), new object[] { enable });
                String cameraname = lyncPlugin.GetDefaultCameraName();
                this.Dispatcher.Invoke(new UpdateCameraNameDelegate(UpdateCameraName), new object[] { cameraname });
            }
            catch (Exception e)
            {
                Log.Warning(String.Format("[lyncPlugin_DeviceStateChanged] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", e.Message, e.InnerException, e.StackTrace, e.Source));
            }
        }
   
        /// <summary>
        /// Sets all seven PTZ buttons, including RoundButton, which PTZControlIsEnabled does not
        /// check.
        /// </summary>
        void EnablePTZ(bool enable)
        {           
            ptzControl.ZoomIn.IsEnabled = enable;
            ptzControl.ZoomOut.IsEnabled = enable;
            ptzControl.RoundButton.IsEnabled = enable;
            ptzControl.UpArrow.IsEnabled = enable;
            ptzControl.DownArrow.IsEnabled = enable;
            ptzControl.LeftArrow.IsEnabled = enable;
            ptzControl.RightArrow.IsEnabled = enable;
        }

        void UpdateEnableRemoteCB(bool ischecked)
        {
            // Setting IsChecked in code raises Checked or Unchecked, so plugin-pushed values also
            // run the handlers below; unchecking in this way sets IsDirty.
            allowRemoteCB.IsChecked = ischecked;
        }

        /// <summary>
        /// Checking only sets AllowFEC; unlike unchecking, it does not mark the settings dirty.
        /// </summary>
        void allowRemoteCB_Checked(object sender, RoutedEventArgs e)
        {
            // update AllowFEC to the state of peer
            lyncPlugin.AllowFEC = true;
        }

        /// <summary>
        /// Receives the plugin's UpdateAllowRemote event from any thread and applies the value to
        /// the checkbox on the UI thread.
        /// </summary>
        void UpdateEnableRemoteCBHandler(bool isChecked)
        {
            try
            {
                this.Dispatcher.Invoke(new UpdateAllowRemoteCBDelegate(UpdateEnableRemoteCB), new object[] { isChecked });
            }
            catch (Exception e)
            {
                Log.Warning(String.Format("[UpdateEnableRemoteCBHandler] Description:{0}\nInnerException:{1}\nStackTrace:{2}\nSource:{3}", e.Message, e.InnerException, e.StackTrace, e.Source));
            }
        }

        void allowRemoteCB_Unchecked(object sender, RoutedEventArgs e)
        {
            // Marks the settings dirty before changing AllowFEC, so Window_Closing can offer to
            // save.
            lyncPlugin.IsDirty = true;
            lyncPlugin.AllowFEC = false;
        }
        
        private void SetStatusBarText(String message, bool showIcon)
        {
            // The icon is hidden rather than collapsed, so the text does not shift when it
            // toggles.
            statusBarIcon.Visibility = showIcon ? Visibility.Visible : Visibility.Hidden;
            if ((message != null) && (message.Length >= 0))
            {
                statusBarTextblock.Text = message;
            }
        }

        void Window_StateChanged(object sender, EventArgs e)
        {
            // Minimizing hides the window through the same path as the minimize button, so it
            // never stays minimized on the taskbar.
            if (this.WindowState == WindowState.Minimized)
            {
                lyncPlugin_ShowWindowChanged(false);
            }
        }

        private void InitExitMessage()
        {
            try
            {
                // Register a unique message
                customExitMessage = Win32Api.RegisterWindowMessage(exitMessage); //Message unqiue to specific instance number
                // A nonzero id means registration succeeded; WndProcHook compares incoming
                // messages against it.
                if (customExitMessage > 0)
                {
                    Log.Info("Successfully registered exit message.");
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[Window_Loaded] - " + ex.Message);
            }

        }
        /// <summary>
        /// Attached to this window's message loop in Window_SourceInitialized. It returns zero for
        /// every message, and only the registered exit message is marked handled.
        /// </summary>
        private IntPtr WndProcHook(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Sent when Lync closes this plugin
            if (msg == customExitMessage)
            {
                handled = true;
                // Runs on the UI thread, so the Dispatcher.Invoke inside CloseThisWindow runs the
                // close inline.
                ShutDownPlugin();
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Removes the message hook, then, if still initialized, sends goodbye, offers to save
        /// unsaved changes while the window is visible, and deinitializes. On the ShutDownPlugin
        /// path initialized is already false, so only the hook removal runs.
        /// </summary>
        void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                if (hwndSource != null)
                {
                    // A new delegate for the same method compares equal, so this removes the hook
                    // added in Window_SourceInitialized.
                    hwndSource.RemoveHook(new HwndSourceHook(WndProcHook));
                }

                if (initialized == true)
                {
                    // Goodbye is sent before the save prompt, so the plugin is told about the exit
                    // even if the user takes time to answer.
                    lyncPlugin.SendGoodbye();
                    MessageBoxResult result = MessageBoxResult.None;
                    
                    // If user close the window before Lync, make sure they want to save changes
                    if (this.Visibility == Visibility.Visible && lyncPlugin.IsDirty)
                    {
                        result = ShowMessageBox("Would you like to save your changes before exiting?", "Far End Control", MessageBoxButton.YesNo);
                        if (result == MessageBoxResult.Yes)
                        {
                            lyncPlugin.SaveSettings();
                        }
                    }

                    // Clears initialized, so a repeated Closing skips this block.
                    Deinitialize();
                }
            }
            catch (Exception ex)
            {
                Log.Write("[MainWindow::Window_Closing] - " + ex.Message, Log.LOGTYPE.Error);
            }
        }

        /// <summary>
        /// Asks the user before restarting. OK launches PluginRestart.exe from this assembly's
        /// folder; Cancel clears FarEndResetNotified on the plugin.
        /// </summary>
        private void farEndResetRequestHandler()
        {
            MessageBoxResult result = ShowMessageBox("An issue has been encountered controlling the camera device. To help remedy this issue, Far End Control has to be restarted. Do you want to restart Far End Control?", "Far End Control", MessageBoxButton.OKCancel);
            string fileName = "PluginRestart.exe";
            if (result == MessageBoxResult.OK)
            {
                string pDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string path = pDir + @"\" + fileName;

                // When the file exists it is started by name with pDir as the directory; otherwise
                // the full path is passed after a warning.
                if (File.Exists(path))
                {
                    utils.Executor.ExecuteCommand(pDir, fileName, "", false, 0);
                }
                else
                {
                    Log.Warning("[farEndResetRequestHandler] - Unable to find " + path);
                    utils.Executor.ExecuteCommand(pDir, path, "", false, 0); //Try to restart anyways, it may work
                }
            }
            else
            {
                lyncPlugin.FarEndResetNotified = false;
            }
        }

        /// <summary>
        /// Same launch as farEndResetRequestHandler but without a prompt; used by the tray Restart
        /// item.
        /// </summary>
        private void farEndResetRequest()
        {
            string fileName = "PluginRestart.exe";
            string pDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string path = pDir + @"\" + fileName;

            if (File.Exists(path))
            {
                utils.Executor.ExecuteCommand(pDir, fileName, "", false, 0);
            }
            else
            {
                Log.Warning("[farEndResetRequestHandler] - Unable to find " + path);
                utils.Executor.ExecuteCommand(pDir, path, "", false, 0); //Try to restart anyways, it may work
            }
        }


        #region Message Boxes
        /// <summary>
        /// Modal and blocking; defaults to an OK button and no icon. Callers outside the UI thread
        /// reach it through Dispatcher.Invoke.
        /// </summary>
        private MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxButton messageBoxButton = MessageBoxButton.OK, MessageBoxImage messageBoxImage = MessageBoxImage.None)
        {
            return MessageBox.Show(message, caption, messageBoxButton, messageBoxImage);
        }
        #endregion

        #region FEC Hook ups
        /// <summary>
        /// Pressing a direction or zoom button starts movement. The button's Name selects the PTZ
        /// type, and each Stop is sent by PTZControl_MyMouseUpClick on release. Unknown names are
        /// ignored and left unhandled.
        /// </summary>
        private void PTZControl_MyMouseDownClick(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;

            switch (name)
            {
                case "UpArrow":
                    lyncPlugin.HandlePTZRequest(CameraPTZType.TiltUp, MoveType.Start);
                    e.Handled = true;
                    break;
                case "DownArrow":
                    lyncPlugin.HandlePTZRequest(CameraPTZType.TiltDown, MoveType.Start);
                    e.Handled = true;
                    break;
                case "LeftArrow":
                    lyncPlugin.HandlePTZRequest(CameraPTZType.PanLeft, MoveType.Start);
                    e.Handled = true;
                    break;
                case "RightArrow":
                    lyncPlugin.HandlePTZRequest(CameraPTZType.PanRight, MoveType.Start);
                    e.Handled = true;
                    break;
                case "ZoomIn":
                    lyncPlugin.HandlePTZRequest(CameraPTZType.ZoomIn, MoveType.Start);
                    e.Handled = true;
                    break;
                case "ZoomOut":
                    lyncPlugin.HandlePTZRequest(CameraPTZType.ZoomOut, MoveType.Start);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Releasing a button stops the movement started on press; RemoteToggle is handled only
        /// here, so it acts once per click on release.
        /// </summary>
        private void PTZControl_MyMouseUpClick(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;

            switch (name)
            {
                case "UpArrow":
                    lyncPlugin.HandlePTZRequest(CameraPTZType.TiltUp, MoveType.Stop);
                    e.Handled = true;
                    break;
                case "DownArrow":
                    lyncPlugin.HandlePTZRequest(CameraPTZType.TiltDown, MoveType.Stop);
                    e.Handled = true;
                    break;
                case "LeftArrow":
                    lyncPlugin.HandlePTZRequest(CameraPTZType.PanLeft, MoveType.Stop);
                    e.Handled = true;
                    break;
                case "RightArrow":
                    lyncPlugin.HandlePTZRequest(CameraPTZType.PanRight, MoveType.Stop);
                    e.Handled = true;
                    break;
                case "ZoomIn":
                    lyncPlugin.HandlePTZRequest(CameraPTZType.ZoomIn, MoveType.Stop);
                    e.Handled = true;
                    break;
                case "ZoomOut":
                    lyncPlugin.HandlePTZRequest(CameraPTZType.ZoomOut, MoveType.Stop);
                    e.Handled = true;
                    break;
                
                // The toggle is sent only during a video conversation. For cameras that
                // IsSupportedCamera rejects, the PTZ buttons are set from ExpectedToggleValue:
                // true disables them and false enables them.
                case "RemoteToggle":
                    {
                        // send the request as long as we are in video conversation
                        if (lyncPlugin.IsInVideoConversation())
                        {                        
                            // Asks for the opposite of the current Toggle; Toggle itself updates
                            // when lyncPlugin_RemoteToggleChanged reports back.
                            lyncPlugin.SetFarEndControlStatus(!Toggle);

                            // camera will be temporarily disabled while switching to remote.  set status bar to expected device state
                            if (lyncPlugin.ExpectedToggleValue && !lyncPlugin.IsSupportedCamera())
                            {
                                // brute force to disable PTZ controls since we're switching to remote and we're not sending video yet
                                lyncPlugin_DeviceStateChanged(false);
                            }
                            else if (!lyncPlugin.ExpectedToggleValue && !lyncPlugin.IsSupportedCamera())
                            {
                                // switching back to local - enable PTZ controls
                                lyncPlugin_DeviceStateChanged(true);
                            }
                        }
                        else
                        {
                            Log.Write("[PTZControl_MyMouseUpClick] - not in active video conversation.  ignoring FarEndButton toggle request", Log.LOGTYPE.Info);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Restore reloads settings through the plugin. Save first shows or hides the window
        /// according to CanShowUI, then saves. Other button names are ignored.
        /// </summary>
        private void settingsButton_Click(object sender, RoutedEventArgs e)
        {
            string name = ((Button)sender).Name;

            bool show = false;

            switch (name)
            {
                case "restoreButton":
                    lyncPlugin.RestoreSettings();
                    e.Handled = true;
                    break;
                case "saveButton":
                    show = lyncPlugin.CanShowUI();
                    lyncPlugin_ShowWindowChanged(show);
                    lyncPlugin.SaveSettings();
                    e.Handled = true;
                    break;
            }            
        }

        /// <summary>
        /// While full screen, entering swaps in the almost invisible brush so the grid has a faint
        /// background under the pointer.
        /// </summary>
        private void MainWindow_MouseEnter(object sender, MouseEventArgs e)
        {
            IsInClientArea = true;
            if (IsFullScreen)
            {
                grid0.Background = semiTransparentBrush;
            }
        }

        /// <summary>
        /// Leaving restores the fully transparent background in full-screen mode; windowed mode
        /// keeps the default brush.
        /// </summary>
        private void MainWindow_MouseLeave(object sender, MouseEventArgs e)
        {
            IsInClientArea = false;
            if (IsFullScreen)
            {
                grid0.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// DragMove throws unless the left button is down, so the ChangedButton check guards it;
        /// dragging starts only while the pointer is inside the window.
        /// </summary>
        private void MainWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsInClientArea && e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private delegate void CloseWindowHandler();
        /// <summary>
        /// Invoke is synchronous: from the UI thread CloseWindow runs inline, and from a timer
        /// thread the caller waits until the close and Window_Closing have finished.
        /// </summary>
        private void CloseThisWindow()
        {
            // CloseWindow requires a delegate to be executed on a seperate thread, so we re-queue it back to the main thread.
            this.Dispatcher.Invoke(new CloseWindowHandler(CloseWindow));
        }

        /// <summary>
        /// The close button goes through the normal Closing path, so an initialized window sends
        /// goodbye and may prompt to save.
        /// </summary>
        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            CloseThisWindow();
        }

        /// <summary>
        /// Hides the window and, when a remote user is selected, switches back to local, instead of
        /// minimizing.
        /// </summary>
        private void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Hide Far End Control app instead of minimize
            lyncPlugin_ShowWindowChanged(false);
        }

        #endregion

        /// <summary>
        /// The window handle exists from SourceInitialized on, so the message hook for the
        /// registered exit message is attached here and stored in hwndSource for removal on close.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            try
            {
                WindowInteropHelper wih = new WindowInteropHelper(this);
                if (wih.Handle != IntPtr.Zero)
                {
                    this.hwndSource = HwndSource.FromHwnd(wih.Handle);
                    if (this.hwndSource != null)
                    {
                        this.hwndSource.AddHook(new HwndSourceHook(WndProcHook));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[Window_Loaded] - " + ex.Message);
            }
        }
    }
}
