/*
 * Connects the Lync client to a local camera device manager so that pan, tilt and zoom commands
 * drive either the local camera or the camera at the far end of a conversation. The constructor
 * reads the saved remote-control permission, registers the context registry key, creates the
 * client and device wrappers, and subscribes to their events and to conversation added and removed
 * events. Each conversation gets a ConversationInfo kept in conversationsInfoList, and most
 * queries go through the active one. Commands from the UI and from HID buttons are routed by
 * ToggleIsLocal or the selected user: local commands go to the device manager under a static lock,
 * remote ones leave as context data through OnSendContextData. Deinitialize must be called to
 * unhook the handlers, send goodbyes and dispose both wrappers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Extensibility;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using System.Timers;
using System.Configuration;
using Microsoft.Win32;
using System.Linq;

using ucplugin.devicemanager;
using ucplugin.logging;

namespace ucplugin.lync
{
    /// <summary>
    /// The timers, conversationIds, lastFarEndCommand and the three lock objects are static, so
    /// every instance shares them. Each instance adds its own Elapsed handlers to the static timers
    /// in initialize and removes them in Deinitialize.
    /// </summary>
    public class LyncPluginManager
    {
        /// <summary>
        /// Raised through BeginInvoke in RaiseOnRemoteToggleSwitched, so the handler runs on a
        /// thread-pool thread. A delegate with more than one target cannot be started this way, so
        /// the event must have a single subscriber.
        /// </summary>
        public delegate void RemoteToggleSwitchedHandler();
        /// <summary>
        /// Raised through BeginInvoke with the current ToggleIsLocal value, so the handler runs on
        /// a thread-pool thread. As with any delegate started by BeginInvoke, only one subscriber
        /// may be attached.
        /// </summary>
        public delegate void RemoteToggleChangedHandler(bool remoteToggleValue);
        /// <summary>
        /// The enable argument comes from the active conversation's IsRemoteUserSupportFEC. The
        /// quiet argument is false in every call made in this class.
        /// </summary>
        public delegate void UpdateToggleHandler(bool enable, bool quiet);
        /// <summary>
        /// enablePTZ is false only when the toggle is local and CanEnablePTZ is false. While
        /// commands go to the far end, the buttons stay enabled because they do not need a local
        /// camera.
        /// </summary>
        public delegate void DeviceStateChangedHandler(bool enablePTZ);
        public delegate void ConversationWindowWindowedStateChangedHandler(bool isFullscreen);
        public delegate void DisplayStatusRequestHandler(String message, bool showIcon);
        public delegate void AllowFECStateChangedHandler(string sender, bool enable);
        public delegate void ShowWindowChangedHandler(bool show);
        public delegate void GroupCallExceptionHandler();
        public delegate void CallEndedEventHandler();
        public delegate void FarEndResetRequestHandler();
        public delegate void UpdateAllowRemoteHandler(bool allow);
        /// <summary>
        /// Invoked with LyncClientState.Exited before the conversation list is cleared, and with
        /// SignedIn before it is rebuilt.
        /// </summary>
        public delegate void ClientExitedHandler(LyncClientState state);
        public delegate void ExitMessageEventHandler();


        public delegate void SelectedUserChangedHandler(string newSelectedUser);
        
        /// <summary>
        /// Incremented before each ConversationInfo is created, so the first id handed out is "1".
        /// It is never reset, and it still advances when creating a ConversationInfo throws.
        /// </summary>
        private static int conversationIds = 0;
        /// <summary>
        /// The local user's permission for the far end to move this camera. It is loaded in
        /// ReadSettings, written back by SaveSettings, and forced to true by RestoreSettings.
        /// </summary>
        private bool _allowFEC = false;
        /// <summary>
        /// Started by every SupportFECStateEvent. The Elapsed handler stops it first and then
        /// raises UpdateToggleEvent, so each start leads to one update about 1.5 s later, on a
        /// thread-pool thread.
        /// </summary>
        private static System.Timers.Timer supportFECChangedTimer = new System.Timers.Timer(1500.0);
        /// <summary>
        /// Polls the window's fullscreen state every 10 s while the watcher is enabled.
        /// </summary>
        private static System.Timers.Timer fullscreenWatcherTimer = new System.Timers.Timer(10*1000.0);
        private ClientWrapper clientWrapper;
        /// <summary>
        /// Holds one ConversationInfo per Lync conversation in the order they were added.
        /// initialize creates it, so it is never null afterwards. deinit clears it, and
        /// ConversationManager_ConversationRemoved removes single entries.
        /// </summary>
        private List<ConversationInfo> conversationsInfoList;
        private DeviceManagerWrapper deviceManager;
        /// <summary>
        /// Null when the wrapper could not supply a client. reinit reads it again after each
        /// sign-in, and ClientIsReady reports only whether it is set.
        /// </summary>
        private LyncClient Client;
        /// <summary>
        /// The fullscreen state last seen by the watcher timer, so that
        /// ConversationWindowWindowedStateChanged is raised only when the state changes.
        /// </summary>
        private bool fullscreen;
        /// <summary>
        /// A plain delegate field rather than an event, so callers may also assign it directly.
        /// SetClientExitedCallback adds or removes handlers on it.
        /// </summary>
        public ClientExitedHandler ClientExited;
        private string AppId { get; set; }
        /// <summary>
        /// Set by the AllowFEC setter and by RestoreSettings when it turns permission on. Only
        /// SaveSettings clears it.
        /// </summary>
        public bool IsDirty { get; set; }
        /// <summary>
        /// Read by the AllowFEC setter: context data is sent only after initialize has finished.
        /// </summary>
        public bool Initialized { get; set; }
        /// <summary>
        /// Stays false only while a remote-toggle device has not yet answered
        /// GetFarEndControlStatus. The first LOCAL or REMOTE event from the device sets it to true.
        /// </summary>
        private bool RemoteToggleInitialized { get; set; }
        /// <summary>
        /// True means PTZ commands and HID buttons drive the local camera; false means they are
        /// sent to the far end. It starts true and changes through the device's LOCAL and REMOTE
        /// events, through SetFarEndControlStatus when there is no toggle device, and back to true
        /// when the last conversation is removed.
        /// </summary>
        private bool ToggleIsLocal { get; set; }
        private bool UserIsLocal { get; set; }
        /// <summary>
        /// Makes RaiseFarEndResetRequest fire only once; nothing in this class sets it back to
        /// false.
        /// </summary>
        public bool FarEndResetNotified { get; set; }
        /// <summary>
        /// Records the isLocal value last asked for in SetFarEndControlStatus, including when the
        /// device, rather than this class, performs the switch.
        /// </summary>
        public bool ExpectedToggleValue { get; private set; }
        bool IsSelf { get; set; }
        /// <summary>
        /// Reports only whether a client object exists, not whether the user is signed in.
        /// </summary>
        public bool ClientIsReady
        {
            get
            {
                if (Client == null)
                {
                    return false;
                }
                return true;
            }
        }
        
        private static object lockObject = new object();
        /// <summary>
        /// Static, so PTZ requests from every instance and thread reach the device manager one at a
        /// time.
        /// </summary>
        private static object ptzLock = new object();
        /// <summary>
        /// Static; it keeps DeviceStateChanged handlers from running concurrently when device and
        /// client events arrive on different threads.
        /// </summary>
        private static object deviceStateChangedLock = new Object();

        #region EventDefines

        public event AllowFECStateChangedHandler AllowFECStateChanged;
        public event DisplayStatusRequestHandler DisplayStatusRequest;
        public event ShowWindowChangedHandler ShowWindowChanged;
        public event DeviceStateChangedHandler DeviceStateChanged;
        public event UpdateToggleHandler UpdateToggleEvent;
        public event FarEndResetRequestHandler FarEndResetRequestEvent;
        public event ExitMessageEventHandler ExitMessageEvent;
        public event RemoteToggleChangedHandler RemoteToggleChanged;
        public event RemoteToggleSwitchedHandler RemoteToggleSwitched;
        public event ConversationWindowWindowedStateChangedHandler ConversationWindowWindowedStateChanged;
        public event CallEndedEventHandler CallEndedEvent;
        public event UpdateAllowRemoteHandler UpdateAllowRemote;
        public event GroupCallExceptionHandler GroupCallExceptionEvent;
        public event SelectedUserChangedHandler SelectedUserChanged;


        /// <summary>
        /// The movement last started at the far end from a HID button, or STOP when none is
        /// running. A new movement first sends a stop for this one.
        /// </summary>
        private static HID_FAREND lastFarEndCommand = HID_FAREND.HID_FAREND_STOP;
        #endregion

        /// <summary>
        /// The toggle starts local, and initialize logs its failures instead of throwing, so
        /// construction succeeds even when the client or the device manager is missing.
        /// </summary>
        public LyncPluginManager()
        {
            this.IsSelf = true;
            this.ToggleIsLocal = true;
            fullscreen = false;
            initialize();
        }

        public DeviceManagerWrapper GetDeviceManagerWrapper()
        {
            return deviceManager;
        }

        /// <summary>
        /// The order matters. Settings come first so that AllowFEC is valid; AppId is read before
        /// the registry steps because the key path uses it; the client wrapper is built before the
        /// device manager because the manager is given its default camera name; and Client must be
        /// set before conversation events can be subscribed.
        /// </summary>
        private void initialize()
        {
            ReadSettings();

            AppId = System.Configuration.ConfigurationManager.AppSettings["appid"];
            // If the newer key named by subkey2016 exists, its Addins entry is always written,
            // because CreateSubKey also opens an existing key. Otherwise the older key is created
            // only when it is missing.
            if (context2016RegKeyExists())
            {
                create2016ContextRegkey();
            }
            else if (!contextRegKeyExists())
            {
                createContextRegkey();
            }

            if (null == conversationsInfoList)
            {
                conversationsInfoList = new List<ConversationInfo>();
            }

            try
            {
                clientWrapper = new ClientWrapper();
                this.clientWrapper.ClientStateChangedEvent += new ClientWrapper.ClientStateChangedEventHandler(clientWrapper_ClientStateChangedEvent);
                this.clientWrapper.DefaultVideoDeviceChanged += new ClientWrapper.DefaultVideoDeviceChangedHandler(clientWrapper_DefaultVideoDeviceChanged);
            }
            catch (System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::initialize] - while initializing clientWraper - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Error);
            }

            try
            {
                // If the wrapper constructor threw, clientWrapper is null and Client stays null,
                // so conversation subscription below is skipped.
                if (clientWrapper != null)
                {
                    Client = clientWrapper.Client;
                }
            }
            catch (Microsoft.Lync.Model.LyncClientException e)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::initialize] - " + e.Message, ucplugin.logging.Log.LOGTYPE.Error);
            }
            try
            {
                string sdevices = System.Configuration.ConfigurationManager.AppSettings["devices"];
                // A malformed entry in the devices setting makes SupportedDevices throw. The catch
                // below then leaves deviceManager null, which the methods that use it check for.
                deviceManager = new DeviceManagerWrapper(SupportedDevices(sdevices));
                deviceManager.FarEndControlHidEvent += new DeviceManagerWrapper.FarEndControlHidEventHandler(deviceManager_SpeakerPhoneCallbackEvent);
                deviceManager.DeviceStateChanged += new DeviceManagerWrapper.DeviceStateChangedHandler(deviceManager_DeviceStateChanged);
                // Gives the device manager a reference back to this object.
                deviceManager.SetLyncPluginManager(this);

                if (clientWrapper != null && null != clientWrapper.DefaultVideoDeviceName)
                {
                    deviceManager.SetDefaultDeviceName(clientWrapper.DefaultVideoDeviceName);
                }
            }
            catch (System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::initialize] - while initializing devicemanager - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Error);
            }
            try
            {
                // The timers are static, so each instance constructed adds one more handler to
                // them.
                supportFECChangedTimer.Elapsed += new ElapsedEventHandler(supportFECChangedTimer_Elapsed);
                fullscreenWatcherTimer.Elapsed += new ElapsedEventHandler(fullscreenWatcherTimer_Elapsed);

                if (Client != null)
                {
                    SubscribeForConversationEvents(Client);
                }
            }
            catch (System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::initialize] - whilesubscribing for events - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Error);
            }

            // Initialized is set even when some of the steps above failed and only logged.
            this.Initialized = true;

            // With a remote-toggle device, RemoteToggleInitialized stays false until the device
            // answers with its LOCAL or REMOTE status. Without one, or without a device manager,
            // there is nothing to wait for, so it is set at once.
            if (null != deviceManager && deviceManager.SupportRemoteToggle())
            {
                GetFarEndControlStatus();
            }
            else
            {
                this.RemoteToggleInitialized = true;
            }
        }
        /// <summary>
        /// The timer is stopped while the state is checked so that a slow check cannot overlap the
        /// next tick, and started again at the end. Without an active conversation that can show
        /// UI, the stored state is left unchanged.
        /// </summary>
        private void fullscreenWatcherTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ucplugin.logging.Log.Info("[fullscreenWatcherTimer_Elapsed]");
            fullscreenWatcherTimer.Stop();

            ConversationInfo conversationInfo = GetActiveConversationInfo();

            if (null != conversationInfo && conversationInfo.CanShowUI)
            {
                bool isFullScreen = conversationInfo.IsFullScreen;
                if (isFullScreen != fullscreen)
                {
                    RaiseOnConversationWindowWindowedStateChangeEvent(isFullScreen);
                }
                fullscreen = isFullScreen;
            }

            fullscreenWatcherTimer.Start();
        }
        private void createContextRegkey()
        {
            // The key path is HKCU\<subkey>\<AppId>, built from the subkey setting and the appid
            // setting.
            string keyName = string.Format("{0}\\{1}", System.Configuration.ConfigurationManager.AppSettings["subkey"], AppId);

            string value = System.Configuration.ConfigurationManager.AppSettings["contextname"];
            RegistryKey rk = null;
            try
            {
                // CreateSubKey opens the key if it already exists, so calling this again only
                // rewrites the Name value.
                rk = Registry.CurrentUser.CreateSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (null != rk)
                {
                    rk.SetValue("Name", value);
                    rk.Close();
                }
            }
            catch (System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::createContextRegkey] - while creating context key - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Error);
            }
        }
        /// <summary>
        /// Nothing is written when the subkey2016 setting is absent or its key does not exist under
        /// HKCU. Otherwise the method opens that key for writing and creates Addins\&lt;AppId&gt;
        /// beneath it.
        /// </summary>
        private void create2016ContextRegkey()
        {
            string value = System.Configuration.ConfigurationManager.AppSettings["contextname"];
            string keyName = null;

            if (System.Configuration.ConfigurationManager.AppSettings.AllKeys.Contains("subkey2016"))
            {
                keyName = System.Configuration.ConfigurationManager.AppSettings["subkey2016"];
            }
            RegistryKey rk = null;
            try
            {
                if (null != keyName)
                {
                    rk = Registry.CurrentUser.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (null != rk)
                    {
                        RegistryKey mk = rk.CreateSubKey(string.Format("Addins\\{0}", AppId), RegistryKeyPermissionCheck.ReadWriteSubTree);
                        if (null != mk)
                        {
                            mk.SetValue("Name", value);
                            mk.Close();
                        }
                        rk.Close();
                    }
                }

            }
            catch (System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::createContextRegkey] - while creating context key - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Error);
            }
        }
        /// <summary>
        /// Returns false when the key is absent and also when opening it throws, because the error
        /// is only logged.
        /// </summary>
        private bool contextRegKeyExists()
        {
            string keyName = string.Format("{0}\\{1}", System.Configuration.ConfigurationManager.AppSettings["subkey"], AppId);

            bool retval = false;
            RegistryKey rk = null;
            try
            {
                rk = Registry.CurrentUser.OpenSubKey(keyName);

                retval = (null == rk) ? false : true;
                if (retval)
                {
                    rk.Close();
                }
            }
            catch (System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::contextRegKeyExists] - while querying context key - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Error);
            }
            return retval;
        }
        /// <summary>
        /// Returns false without touching the registry when subkey2016 is not configured, and false
        /// on any registry error.
        /// </summary>
        private bool context2016RegKeyExists()
        {
            string keyName = null;
            if (System.Configuration.ConfigurationManager.AppSettings.AllKeys.Contains("subkey2016"))
            {
                keyName = string.Format("{0}", System.Configuration.ConfigurationManager.AppSettings["subkey2016"]);
            }
            else
            {
                return false;
            }

            bool retval = false;
            RegistryKey rk = null;
            try
            {
                rk = Registry.CurrentUser.OpenSubKey(keyName);

                retval = (null == rk) ? false : true;
                if (retval)
                {
                    rk.Close();
                }
            }
            catch (System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::context2016RegKeyExists] - while querying context key - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Error);
            }
            return retval;
        }
        /// <summary>
        /// False when the device manager failed to initialize.
        /// </summary>
        public bool IsSupportedCamera()
        {
            return null != deviceManager && this.deviceManager.IsSupportedCamera();
        }
        /// <summary>
        /// A null handler is ignored. Removing a handler that was never added leaves the delegate
        /// unchanged.
        /// </summary>
        public void SetClientExitedCallback(ClientExitedHandler handler, bool attach)
        {
            if (handler != null)
            {
                if (attach)
                {
                    ClientExited += handler;
                }
                else
                {
                    ClientExited -= handler;
                }
            }
        }
        /// <summary>
        /// Persists only the permission flag, and marks the state clean.
        /// </summary>
        public void SaveSettings()
        {
            ucplugin.Properties.Settings.Default.AllowFEC = _allowFEC;
            ucplugin.Properties.Settings.Default.Save();
            this.IsDirty = false;
        }
        private void ReadSettings()
        {
            _allowFEC = ucplugin.Properties.Settings.Default.AllowFEC;
        }

        /// <summary>
        /// Zoom goes to the default value returned by GetZoomRanges, but only when the query
        /// succeeds; pan and tilt are reset either way. Allowing remote control is switched on and
        /// marked dirty so that it gets saved later.
        /// </summary>
        public void RestoreSettings()
        {
            try
            {
                int min = 0;
                int max = 0;
                int step = 0;
                int def = 0;

                // GetZoomRanges fills all four values, but only the default, def, is used. With
                // the manager missing, zoom and pan/tilt are left alone.
                if (deviceManager != null)
                {
                    bool success = deviceManager.GetZoomRanges(ref min, ref max, ref step, ref def);
                    if (success)
                    {
                        deviceManager.SetZoomValue(def);
                    }
                    deviceManager.HandlePTZRequest(CameraPTZType.ResetPanTilt);
                }

                // Writes the backing field directly instead of using the AllowFEC setter, so
                // IsDirty becomes true only when the value actually changed.
                if (!this._allowFEC)
                {
                    _allowFEC = true;
                    this.IsDirty = true;
                }

                // UpdateAllowRemote tells the UI the permission is now on, and OnSendContextData
                // sends it to the active conversation.
                UpdateAllowRemote(_allowFEC);
                OnSendContextData(_allowFEC, ContextDataType.AllowFEC);

                // While commands go to the far end, the remote side is asked to restore its camera
                // too. RaiseOnRemoteToggleSwitched does nothing outside a video conversation.
                if (ToggleIsLocal == false)
                {
                    RaiseOnRemoteToggleSwitched();
                }
            }
            catch (System.Exception e)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::RestoreSettings] - " + e.Message, ucplugin.logging.Log.LOGTYPE.Error);
            }
        }
        /// <summary>
        /// Fires at most once, because nothing in this class resets FarEndResetNotified.
        /// </summary>
        public void RaiseFarEndResetRequest()
        {
            if (null != FarEndResetRequestEvent && !FarEndResetNotified)
            {
                FarEndResetNotified = true;
                FarEndResetRequestEvent();
            }
        }
        /// <summary>
        /// Returns false when the wrapper reports failure or throws. It also returns false after
        /// Deinitialize, when the wrapper is null and the resulting exception is caught.
        /// </summary>
        public bool ObtainClient()
        {
            bool retval = false;

            try
            {
                retval = clientWrapper.ObtainClient();
            }
            catch (System.Exception e)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::ObtainClient] - " + e.Message, ucplugin.logging.Log.LOGTYPE.Error);
            }
            return retval;
        }
        /// <summary>
        /// Starting the timer makes fullscreenWatcherTimer_Elapsed run every 10 s; stopping it ends
        /// the checks.
        /// </summary>
        public void EnableFullScreenWatcherTimer(bool enable)
        {
            try
            {
                ucplugin.logging.Log.Info("[EnableFullScreenWatcherTimer] - " + enable.ToString());
                if (enable)
                {
                    fullscreenWatcherTimer.Start();
                }
                else
                {
                    fullscreenWatcherTimer.Stop();
                }
            }
            catch (System.Exception e)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::EnableFullScreenWatcherTimer] - " + e.Message, ucplugin.logging.Log.LOGTYPE.Error);
            }
        }
        /// <summary>
        /// Depends on clientWrapper, which is null after Deinitialize.
        /// </summary>
        public ClientState GetClientState()
        {
            return clientWrapper.GetClientState();
        }
        /// <summary>
        /// Steps run in this order: timer handlers unhooked, client wrapper disposed and set to
        /// null, conversations closed with goodbyes by deinit, and then the device manager
        /// disposed. Methods that dereference clientWrapper, such as GetClientState and
        /// CanEnablePTZ, must not be called afterwards.
        /// </summary>
        public void Deinitialize()
        {
            ucplugin.logging.Log.Write("[LyncPluginManager:Deinitialize]...", ucplugin.logging.Log.LOGTYPE.Info);

            supportFECChangedTimer.Elapsed -= supportFECChangedTimer_Elapsed;
            fullscreenWatcherTimer.Elapsed -= fullscreenWatcherTimer_Elapsed;

            //call clientWrapper finalizer
            try
            {
                if (null != clientWrapper)
                {
                    this.clientWrapper.DefaultVideoDeviceChanged -= new ClientWrapper.DefaultVideoDeviceChangedHandler(clientWrapper_DefaultVideoDeviceChanged);
                    clientWrapper.ClientStateChangedEvent -= clientWrapper_ClientStateChangedEvent;
                    clientWrapper.Dispose();
                    clientWrapper = null;
                }
            }
            catch (System.Exception e)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::Deinitialize] - " + e.Message, ucplugin.logging.Log.LOGTYPE.Info);
            }

            //deinitialie conversationInfo
            this.deinit();

            if (null != deviceManager)
            {
                try
                {
                    // Done only when the device has reported its state and it was remote, so the
                    // device is asked to switch back before it is disposed.
                    if (this.RemoteToggleInitialized && this.ToggleIsLocal == false)
                    {
                        // restore to USB if dongle / handset
                        deviceManager.SetFarEndControlStatus();
                    }

                    deviceManager.FarEndControlHidEvent -= deviceManager_SpeakerPhoneCallbackEvent;
                    deviceManager.DeviceStateChanged -= deviceManager_DeviceStateChanged;
                    deviceManager.Dispose();
                }
                catch (System.Exception e2)
                {
                    ucplugin.logging.Log.Write("[DEinitialize] - error while disposing deviceManasger : " + e2.Message, ucplugin.logging.Log.LOGTYPE.Error);
                }
            }
        }
        /// <summary>
        /// Unhooks conversation added and removed events, sends GoodBye to every conversation for
        /// which CanSendGoodbye is true, unhooks each ConversationInfo's handlers, disposes it and
        /// clears the list. An exception stops the loop and is only logged.
        /// </summary>
        private void deinit()
        {
            try
            {
                if (Client != null)
                {
                    //unsubscribe for conversation added/removed events
                    Client.ConversationManager.ConversationAdded -= this.ConversationManager_ConversationAdded;
                    Client.ConversationManager.ConversationRemoved -= this.ConversationManager_ConversationRemoved;
                }

                List<string> idsCleared = new List<string>();
                foreach (ConversationInfo ci in this.conversationsInfoList)
                {
                    idsCleared.Add(ci.Id);

                    //send good bye to the remote side.
                    if (ci.CanSendGoodbye())
                    {
                        ci.SendContextData(true, ContextDataType.GoodBye);
                    }

                    ci.ConversationStateChanged -= conversationInfo_ConversationStateChangedEvent;
                    ci.PTZUpdateRequestEvent -= conversationInfo_PTZUpdateRequestEvent;
                    ci.ShowWindowChanged -= conversationInfo_ShowWindowChanged;
                    ci.AllowFECChanged -= conversationInfo_AllowFECChanged;
                    ci.SetActiveConversation -= conversationInfo_SetActiveConversation;
                    ci.RequestSwitchUserToLocal -= conversationInfo_RequestSwitchUserToLocal;
                    ci.GroupCallExceptionEvent -= conversationInfo_GroupCallExceptionEvent;

                    ci.Dispose();
                }
                this.conversationsInfoList.Clear();
            }
            catch (System.Exception e)
            {
                ucplugin.logging.Log.Write("[LyncpluginManager::deinit] - " + e.Message, ucplugin.logging.Log.LOGTYPE.Error);
            }

        }
        /// <summary>
        /// Called after sign-in: drops every ConversationInfo and rebuilds the list from the fresh
        /// client, including conversations that already exist. If reading Client throws, the
        /// previous Client is kept and subscribed again.
        /// </summary>
        private void reinit()
        {
            ucplugin.logging.Log.Write("[LyncPluginManager::reinit]", ucplugin.logging.Log.LOGTYPE.Info);

            deinit();

            try
            {
                Client = clientWrapper.Client;
            }
            catch (Microsoft.Lync.Model.LyncClientException e)
            {
                   ucplugin.logging.Log.Write("[LyncPluginManager::initialize] - " + e.Message, ucplugin.logging.Log.LOGTYPE.Error);
            }
            this.SubscribeForConversationEvents(Client);
        }
        /// <summary>
        /// The setter marks the settings dirty even when the value is the same. Once initialized,
        /// it also sends the new value as AllowFEC context data to the active conversation.
        /// </summary>
        public bool AllowFEC 
        {
            get 
            {
                return _allowFEC;
            }
            set 
            {
                _allowFEC = value;
                if (this.Initialized)
                {
                    OnSendContextData(_allowFEC, ContextDataType.AllowFEC);
                }
                this.IsDirty = true;
            }
        }
        /// <summary>
        /// No conversations gives null, and a single conversation is marked active and returned.
        /// With several, the first whose IsActive is set is returned, or null if none is. For
        /// example, with three entries of which only the second is active, the second is returned.
        /// </summary>
        public ConversationInfo GetActiveConversationInfo()
        {
            ConversationInfo retval = null;

            if (conversationsInfoList.Count == 0) 
            {
                return null;
            }
            if (conversationsInfoList.Count == 1)
            {
                conversationsInfoList[0].IsActive = true;
                return conversationsInfoList[0];
            }

            foreach (ConversationInfo ci in  conversationsInfoList)
            {
                if (ci.IsActive)
                {
                    retval = ci;
                    break;
                }
            }
            return retval;
        }
        /// <summary>
        /// Shares lock(this) with SetFarEndControlStatus and ToggleSelectedUser. A single
        /// conversation is marked active whatever the id.
        /// </summary>
        void conversationInfo_SetActiveConversation(string id)
        {
            bool activeIsSet = false;

            lock (this)
            {
                if (conversationsInfoList.Count == 0)
                {
                    return;
                }
                if (conversationsInfoList.Count == 1)
                {
                    conversationsInfoList[0].IsActive = true;
                    return;
                }
                // Every flag is cleared first, so an id that matches nothing leaves all
                // conversations inactive and raises no event.
                foreach (ConversationInfo ci in conversationsInfoList)
                {
                    ci.IsActive = false;
                    if (id == ci.Id)
                    {
                        activeIsSet = true;
                        ci.IsActive = true;
                        ucplugin.logging.Log.Write("[LyncPluginManager::conversationInfo_SetActiveConversation] Id:" + id, ucplugin.logging.Log.LOGTYPE.Info);
                    }
                }
                if (activeIsSet)
                {
                    // Re-sends the current toggle state so the UI redraws for the newly active
                    // conversation.
                    RaiseOnRemoteToggleChanged(this.ToggleIsLocal);
                }
            }
        }
        /// <summary>
        /// More than one participant means the local user plus at least one other person, and the
        /// conversation must also be Active.
        /// </summary>
        public bool IsInConversation()
        {
            ConversationInfo conversationInfo = GetActiveConversationInfo();
            if (conversationInfo == null)
            {
                return false;
            }

            return (conversationInfo.participantInfoList.Count > 1 && conversationInfo.Conversation.State == ConversationState.Active);
        }
        public bool IsInVideoConversation()
        {
            ConversationInfo conversationInfo = GetActiveConversationInfo();
            if (conversationInfo == null)
            {
                return false;
            }

            return (conversationInfo.participantInfoList.Count > 1 && conversationInfo.Conversation.State == ConversationState.Active && conversationInfo.IsInVideoConversation());
        }
        public string GetDefaultCameraName()
        {
            return this.clientWrapper.DefaultVideoDeviceName;
        }
        /// <summary>
        /// Reads the name through GetDefaultVideoDeviceName each time, whereas GetDefaultCameraName
        /// returns the DefaultVideoDeviceName property. Both a non-empty name and a supported
        /// camera are needed.
        /// </summary>
        public bool CanEnablePTZ()
        {
            string defaultCameraName = this.clientWrapper.GetDefaultVideoDeviceName();
            if ( null != defaultCameraName && defaultCameraName.Length > 0 && IsSupportedCamera() )
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Needs an active conversation whose remote user has reported support for far-end control.
        /// </summary>
        public bool CanEnableRemoteToggle()
        {
            ConversationInfo conversationInfo = GetActiveConversationInfo();
            return (null != conversationInfo && conversationInfo.IsActive && conversationInfo.IsRemoteUserSupportFEC);
        }
        public bool CanShowUI()
        {
            ConversationInfo conversationInfo = GetActiveConversationInfo();
            if (null != conversationInfo && conversationInfo.CanShowUI)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Parses the comma-separated devices setting into integers: "12,34" gives [12, 34], and a
        /// null or empty setting gives an empty list. Int32.Parse throws FormatException on an
        /// empty or non-numeric entry such as the middle of "12,,34".
        /// </summary>
        private List<int> SupportedDevices(string 	sdevices)
        {
            List<int> retval = new List<int>();
            if (sdevices != null && sdevices.Length > 0)
            {
                string[] sids = sdevices.Split(new char[] { ',' });
                foreach (string s in sids)
                {
                    retval.Add(System.Int32.Parse(s));
                }
            }
            return retval;
        }

        /// <summary>
        /// An empty name means the client no longer has a default camera: the manager drops its
        /// device and the window is hidden. Afterwards the SupportsFEC state is sent and the PTZ
        /// button state is raised, each in its own try so that one failure does not skip the other.
        /// </summary>
        void clientWrapper_DefaultVideoDeviceChanged(string deviceName)
        {
            ucplugin.logging.Log.Write("[LyncPluginManager::clientWrapper_DefaultVideoDeviceChanged] " + deviceName, ucplugin.logging.Log.LOGTYPE.Info);
            if (null != deviceManager)
            {
                if (deviceName.Length > 0)
                {
                    deviceManager.SetDefaultDeviceName(deviceName);
                }
                else if (deviceName.Length == 0)
                {
                    deviceManager.ResetDefaultDevice();
                    conversationInfo_ShowWindowChanged(false);
                }
            }
            try
            {
                // Throws and is logged when deviceManager is null.
                OnSendContextData(deviceManager.SupportFEC(), ContextDataType.SupportsFEC);
            }
            catch ( System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::clientWrapper_DefaultVideoDeviceChanged] while sending context data - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Info);
            }
            try
            {
                bool enablePtzBtn = true;
                // The buttons are disabled only when they would act on a local camera that cannot
                // move. In remote mode they stay enabled.
                if (CanEnablePTZ() == false && ToggleIsLocal == true)
                {
                    enablePtzBtn = false;
                }
                //send the event regardless of whether or not another watcher found a camera
                RaiseOnDeviceStateChanged(enablePtzBtn);
            }
            catch (System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::clientWrapper_DefaultVideoDeviceChanged] While Calling OnDeviceStateChanged1 - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Info);
            }
        }
        /// <summary>
        /// Depends on deviceManager, which is null when initialize could not create it.
        /// </summary>
        public void OnResumeReenumerateDevices()
        {
            deviceManager.OnResumeReenumerateDevices();
        }
        /// <summary>
        /// The state argument is only logged. The camera name is read again from the client and the
        /// same SupportsFEC and PTZ button steps as in clientWrapper_DefaultVideoDeviceChanged
        /// follow.
        /// </summary>
        void deviceManager_DeviceStateChanged(DeviceState state)
        {
            ucplugin.logging.Log.Write("[LyncPluginManager::deviceManager_DeviceStateChanged] - " + state.ToString(), ucplugin.logging.Log.LOGTYPE.Info);

            string defaultCameraName = this.clientWrapper.GetDefaultVideoDeviceName();
            // A null or empty name means the client has no camera.
            if (null != defaultCameraName && defaultCameraName.Length > 0)
            {
                deviceManager.SetDefaultDeviceName(defaultCameraName);
            }
            else
            {
                deviceManager.ResetDefaultDevice();
                conversationInfo_ShowWindowChanged(false);
            }
            try
            {
                OnSendContextData(deviceManager.SupportFEC(), ContextDataType.SupportsFEC);
            }
            catch (System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::deviceManager_DeviceStateChanged] while sending contrxt data - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Info);
            }
            try
            {
                bool enablePtzBtn = true;
                if (CanEnablePTZ() == false && ToggleIsLocal == true)
                {
                    enablePtzBtn = false;
                }
                //send the event regardless of whether or not another watcher found a camera
                RaiseOnDeviceStateChanged(enablePtzBtn);
            }
            catch (System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::deviceManager_DeviceStateChanged] While Calling OnDeviceStateChanged1 - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Info);
            }
        }
        /// <summary>
        /// Monitor.Enter with lockTaken makes sure Exit runs only when the lock was really taken.
        /// Handlers therefore run while the static lock is held.
        /// </summary>
        private void RaiseOnDeviceStateChanged(bool enablePTZ)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(deviceStateChangedLock, ref lockTaken);
                if (null != DeviceStateChanged)
                {
                    DeviceStateChanged(enablePTZ);
                }
            }
            finally
            {

                if (lockTaken)
                {
                    Monitor.Exit(deviceStateChangedLock);
                }
            }
        }
        /// <summary>
        /// Exited clears the conversations before telling listeners and hiding the window. SignedIn
        /// notifies first, then rebuilds the conversations against the new client, and shows the
        /// window only if the active conversation can show UI. SignOut only hides the window, and
        /// other states are only logged.
        /// </summary>
        void clientWrapper_ClientStateChangedEvent(object sender, ClientStateEventArgs e)
        {
            ucplugin.logging.Log.Write("[LyncPluginManager::clientWrapper_ClientStateChangedEvent] - " + e.State.ToString(), ucplugin.logging.Log.LOGTYPE.Info);
            if (e.State == LyncClientState.Exited)
            {
                deinit();
                ClientExited(e.State);
                ShowWindowChanged(false);
            }
            else if (e.State == LyncClientState.SignedIn)
            {
                ClientExited(e.State);
                reinit();
                bool show = CanShowUI();
                ShowWindowChanged(show);
            }
            else if (e.State == LyncClientState.SignOut)
            {
                ShowWindowChanged(false);
            }
        }
        /// <summary>
        /// Conversations that already exist get a ConversationInfo with the next id, all handlers,
        /// references to this manager and the device manager, and then SendInitialData. A failure
        /// for one conversation is logged and the loop moves on. Added and removed events are
        /// hooked last, so conversations that appear later arrive through
        /// ConversationManager_ConversationAdded.
        /// </summary>
        void SubscribeForConversationEvents(LyncClient _client)
        {
            if (_client != null)
            {
                if (_client.ConversationManager.Conversations.Count > 0) //subscribe for each conversation
                {
                    ConversationInfo conversationInfo;
                    foreach (Conversation c in _client.ConversationManager.Conversations)
                    {
                        LyncPluginManager.conversationIds = LyncPluginManager.conversationIds + 1;
                        try
                        {
                            conversationInfo = new ConversationInfo(c, AppId, LyncPluginManager.conversationIds.ToString());

                            conversationInfo.ConversationStateChanged += new ConversationInfo.ConversationStateChangedHandler(conversationInfo_ConversationStateChangedEvent);
                            conversationInfo.PTZUpdateRequestEvent += new ConversationInfo.PTZUpdateRequestHandler(conversationInfo_PTZUpdateRequestEvent);
                            conversationInfo.ShowWindowChanged += new ConversationInfo.ShowWindowChangedHandler(conversationInfo_ShowWindowChanged);
                            conversationInfo.AllowFECChanged += new ConversationInfo.AllowFECChangedHandler(conversationInfo_AllowFECChanged);
                            conversationInfo.SetActiveConversation += new ConversationInfo.SetActiveConversationHandler(conversationInfo_SetActiveConversation);
                            conversationInfo.RequestSwitchUserToLocal += new ConversationInfo.RequestSwitchUserToLocalDelegate(conversationInfo_RequestSwitchUserToLocal);
                            conversationInfo.GroupCallExceptionEvent += new ConversationInfo.GroupCallExceptionHandler(conversationInfo_GroupCallExceptionEvent);
                            conversationInfo.SupportFECStateEvent += new ConversationInfo.SupportFECStateHandler(conversationInfo_SupportFECStateEvent);
                            conversationInfo.SetPluginManager(this);
                            conversationInfo.SetDeviceManager(deviceManager);

                            this.conversationsInfoList.Add(conversationInfo);
                            ucplugin.logging.Log.Write("[LyncPluginManager::SubscribeForConversationEvents] - This is existing Conversation.", ucplugin.logging.Log.LOGTYPE.Warn);

                            // Sent only after the entry is in the list, so replies to it can
                            // already find this conversation.
                            conversationInfo.SendInitialData();

                        }
                        catch (System.Exception e)
                        {
                            ucplugin.logging.Log.Write("[LyncPluginManager::SubscribeForConversationEvents] - " + e.Message, ucplugin.logging.Log.LOGTYPE.Error);
                        }
                    }
                }

                //subscribe for conversation added/removed events
                try
                {
                    _client.ConversationManager.ConversationAdded += this.ConversationManager_ConversationAdded;
                    _client.ConversationManager.ConversationRemoved += this.ConversationManager_ConversationRemoved;
                }
                catch (System.Exception e)
                {
                    ucplugin.logging.Log.Write("[LyncPluginManager::SubscribeForConversationEvents] - " + e.Message, ucplugin.logging.Log.LOGTYPE.Error);
                }

            }
        }
        /// <summary>
        /// When the peer stops supporting far-end control while commands go to it, a call-ended
        /// event lets the UI reset. In every case the toggle is re-evaluated 1.5 s later by the
        /// timer.
        /// </summary>
        void conversationInfo_SupportFECStateEvent(string sender, bool supportFEC)
        {
            if (supportFEC == false && this.ToggleIsLocal == false)
            {
                RaiseOnCallEndedEvent();
            }
            supportFECChangedTimer.Start();
        }
        /// <summary>
        /// Runs on a thread-pool thread. It stops the timer before raising so that one start yields
        /// one update.
        /// </summary>
        void supportFECChangedTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ucplugin.logging.Log.Write("[LyncPluginManager::supportFECChangedTimer_Elapsed] :", ucplugin.logging.Log.LOGTYPE.Debug);
            supportFECChangedTimer.Stop();
            RaiseOnUpdateToggleEvent(); 
        }
        /// <summary>
        /// Without an active conversation the toggle is disabled. The second argument is always
        /// false here.
        /// </summary>
        public void RaiseOnUpdateToggleEvent()
        {
            if (UpdateToggleEvent != null)
            {
                ConversationInfo conversationInfo = GetActiveConversationInfo();
                bool enableRemoteToggle = null != conversationInfo && conversationInfo.IsRemoteUserSupportFEC;
                ucplugin.logging.Log.Write("[LyncPluginManager::RaiseOnUpdateToggleEvent] :" + enableRemoteToggle.ToString(), ucplugin.logging.Log.LOGTYPE.Info);
                UpdateToggleEvent(enableRemoteToggle, false);
            }
     
        }
        /// <summary>
        /// Only acts while the toggle is remote, and switches back through SetFarEndControlStatus
        /// so a toggle device is updated too.
        /// </summary>
        void conversationInfo_RequestSwitchUserToLocal()
        {
            if (this.ToggleIsLocal == false)
            {
                SetFarEndControlStatus(true);
            }
        }
        /// <summary>
        /// Status from the conversation is passed to the UI only when showStatus is true and a
        /// handler is attached.
        /// </summary>
        void conversationInfo_AllowFECChanged(string sender, bool allow, bool showStatus)
        {
            if (AllowFECStateChanged != null)
            {
                if (showStatus)
                {
                    AllowFECStateChanged(sender, allow);
                }
            }
        }
        void conversationInfo_ShowWindowChanged(bool show)
        {
            if (ShowWindowChanged != null)
            {
                ShowWindowChanged(show);
            }
        }
        /// <summary>
        /// Unlike deviceManager_DeviceStateChanged, the name is passed on even when null or empty,
        /// and the device is not reset. The SupportsFEC and PTZ button steps then match the other
        /// device handlers.
        /// </summary>
        public void ReenumerateDevices()
        {
            deviceManager.ReenumerateDevices();

            string defaultCameraName = clientWrapper.GetDefaultVideoDeviceName();
            deviceManager.SetDefaultDeviceName(defaultCameraName);

            try
            {
                OnSendContextData(deviceManager.SupportFEC(), ContextDataType.SupportsFEC);
            }
            catch (System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::ReenumerateDevices] while sending contrxt data - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Info);
            }
            try
            {
                bool enablePtzBtn = true;
                if (CanEnablePTZ() == false && ToggleIsLocal == true)
                {
                    enablePtzBtn = false;
                }
                //send the event regardless of whether or not another watcher found a camera
                RaiseOnDeviceStateChanged(enablePtzBtn);
            }
            catch (System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::ReenumerateDevices] While Calling OnDeviceStateChanged1 - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Info);
            }
        }
        /// <summary>
        /// Gathers participants from every conversation in the Active state, not only the active
        /// conversation.
        /// </summary>
        public IList<ParticipantInfo> GetParticipants()
        {
            List<ParticipantInfo> participants = new List<ParticipantInfo>();
            foreach (ConversationInfo ci in conversationsInfoList)
            {
                if (ci.Conversation.State == ConversationState.Active)
                {
                    participants.AddRange(ci.ParticipantInfoList);
                }
            }
            return participants;
        }
        /// <summary>
        /// Each case sends the value 1 with the direction of the given lastFarEndCommand, which
        /// shadows the static field, and the given moveType. STOP and the toggle ids fall to the
        /// default case, which only logs.
        /// </summary>
        private void OnSendStopContextData(int value, HID_FAREND lastFarEndCommand, MoveType moveType)
        {
            switch (lastFarEndCommand)
            {
                case HID_FAREND.HID_FAREND_PANLEFT:
                    ucplugin.logging.Log.Write("[LyncPluginManager::OnSendStopContextData] -PAN_LEFT", ucplugin.logging.Log.LOGTYPE.Debug);
                    OnSendContextData(1, ContextDataType.PanLeft, moveType);
                    break;
                case HID_FAREND.HID_FAREND_PANRIGHT:
                    ucplugin.logging.Log.Write("[LyncPluginManager::OnSendStopContextData] -PAN_RIGHT", ucplugin.logging.Log.LOGTYPE.Debug);
                    OnSendContextData(1, ContextDataType.PanRight, moveType);
                    break;
                case HID_FAREND.HID_FAREND_TILTUP:
                    ucplugin.logging.Log.Write("[LyncPluginManager::OnSendStopContextData] -TILTUP", ucplugin.logging.Log.LOGTYPE.Debug);
                    OnSendContextData(1, ContextDataType.TiltUp, moveType);
                    break;
                case HID_FAREND.HID_FAREND_TILTDOWN:
                    ucplugin.logging.Log.Write("[LyncPluginManager::OnSendStopContextData] -TILTDOWN", ucplugin.logging.Log.LOGTYPE.Debug);
                    OnSendContextData(1, ContextDataType.TiltDown, moveType);
                    break;
                case HID_FAREND.HID_FAREND_ZOOMIN:
                    ucplugin.logging.Log.Write("[LyncPluginManager::OnSendStopContextData] -ZOOMIN", ucplugin.logging.Log.LOGTYPE.Debug);
                    OnSendContextData(1, ContextDataType.ZoomIn, moveType);
                    break;
                case HID_FAREND.HID_FAREND_ZOOMOUT:
                    ucplugin.logging.Log.Write("[LyncPluginManager::OnSendStopContextData] -ZOOMOUT", ucplugin.logging.Log.LOGTYPE.Debug);
                    OnSendContextData(1, ContextDataType.ZoomOut, moveType);
                    break;
                default:
                    ucplugin.logging.Log.Write("[LyncPluginManager::OnSendStopContextData] - Unknown", ucplugin.logging.Log.LOGTYPE.Debug);
                    break;
            }
        }
        /// <summary>
        /// Goes to every conversation that has exchanged initial data and was in video, not only
        /// the active one.
        /// </summary>
        public void SendGoodbye()
        {
            if (this.conversationsInfoList.Count == 0)
            {
                ucplugin.logging.Log.Info("[SendGoodbye] - There is no conversation. Skipping send context data.");
                return;
            }
            foreach (ConversationInfo ci in conversationsInfoList)
            {
                if (ci != null && ci.HasReceivedInitialRemoteData && ci.WasInVideoConversation)
                {
                    ucplugin.logging.Log.Info("[SendGoodbye] - Sending goodbye..");
                    ci.SendContextData(true, ContextDataType.GoodBye);
                }
            }
        }
        /// <summary>
        /// Only the active conversation receives data. Configuration types are sent once the
        /// handshake is done and video has been used. PTZ commands go out in demo mode when video
        /// is on and a camera is named but the device lacks far-end support. After that, the send
        /// is dropped if the conversation cannot send, a status is shown if the remote side forbids
        /// control, and a retry follows a fresh handshake if no remote data has come. Otherwise the
        /// data is sent.
        /// </summary>
        public void OnSendContextData(object data, ContextDataType type, MoveType moveType = MoveType.Unknown)
        {
            if (this.conversationsInfoList.Count == 0)
            {
                ucplugin.logging.Log.Info("[OnSendContextData] - There is no conversation. Skipping send context data.");
                return;
            }
            // only send if the current conversation is documented by the current conversation info
            ConversationInfo ci = GetActiveConversationInfo();
            if (null != ci && ci.IsActive)
            {
                // Always allow sending all configuration state during a conversation
                if (type == ContextDataType.AllowFEC ||
                    type == ContextDataType.GoodBye ||
                    type == ContextDataType.AckHandshake ||
                    type == ContextDataType.SupportsFEC)
                {
                    // If this fails, configuration data is not sent here but falls through to the
                    // general checks below.
                    if (ci.HasReceivedInitialRemoteData && ci.WasInVideoConversation)
                    {
                        ucplugin.logging.Log.Info("[OnSendContextData] - Sending " + type.ToString() + " - " + data.ToString());
                        ci.SendContextData(data, type, moveType);
                        return;
                    }
                }
                string cameraName = this.GetDefaultCameraName();
                // Example: ZoomIn during video with a named camera and no far-end support on the
                // device is sent here, before the CanSendContextData check.
                if ( ci.IsInVideoConversation() && null != cameraName && cameraName.Length > 0 && false == ci.DeviceSupportsFEC() && IsPTZCommand(type))
                {
                    ucplugin.logging.Log.Warning("[OnSendContextData] - Sending context for demo mode command.");
                    ci.SendContextData(data, type, moveType);
                    return;
                }

                if (ci.CanSendContextData() == false)
                {
                    ucplugin.logging.Log.Warning("[OnSendContextData] - Skipping sending context data..Returning.");
                    return;
                }
                if (ci.IsRemoteAllowFEC() == false)
                {
                    DisplayStatusRequest("Remote user Allow remote setting is disabled.  Your Far End commands will be ignored. Command will not be sent.", true);
                    return;
                }
                if (ci.HasReceivedInitialRemoteData == false)
                {
                    DisplayStatusRequest("Remote user cannot respond.  Please make sure the Far End Control plugin on the remote side is installed.", true);
                    // Starts the handshake again, then blocks the calling thread for 500 ms before
                    // sending. This send does not pass moveType, so the default is used.
                    ci.SendInitialData();
                    Thread.Sleep(500);//give a little time
                    ci.SendContextData(data, type);
                    return;
                }
                bool supported = ci.SendContextData(data, type, moveType);
                // A false result is reported as a group-call problem only when the conversation
                // confirms it.
                if (!supported && ci.IsGroupCallException())
                {
                    conversationInfo_GroupCallExceptionEvent();
                }
            }
        }
        /// <summary>
        /// True for the six movement types. ResetPanTilt and the configuration types give false.
        /// </summary>
        private bool IsPTZCommand(ContextDataType type)
        {
            return (type == ContextDataType.PanLeft ||
                type == ContextDataType.PanRight ||
                type == ContextDataType.TiltDown ||
                type == ContextDataType.TiltUp ||
                type == ContextDataType.ZoomIn ||
                type == ContextDataType.ZoomOut);
        }
        public void SetZoomValue(int pos)
        {
            if (null != deviceManager)
            {
                deviceManager.SetZoomValue(pos);
            }
        }
        /// <summary>
        /// Routes by the selected user of the active conversation, not by ToggleIsLocal. The cast
        /// keeps the numeric value, so each CameraPTZType must share its number with the matching
        /// ContextDataType.
        /// </summary>
        public void HandlePTZRequest(CameraPTZType type)
        {
            if (IsSelectedUserLocal() == false)
            {
                OnSendContextData(1, (ContextDataType)type);
                return;
            }
            _handlePTZRequest(type);
        }
        /// <summary>
        /// Routes by ToggleIsLocal, and local requests are marked as coming from the local source.
        /// The same numeric match between CameraPTZType and ContextDataType is needed for the cast.
        /// </summary>
        public void HandlePTZRequest(CameraPTZType type, MoveType moveType)
        {
            if (this.ToggleIsLocal == false)
            {
                OnSendContextData(1, (ContextDataType)type, moveType);
                return;
            }
            _handlePTZRequest(type, moveType, PTZSource.PTZSource_Local);
        }
        /// <summary>
        /// Holds the static ptzLock so the device never handles two requests at once. A missing
        /// device manager makes this a no-op.
        /// </summary>
        private void _handlePTZRequest(CameraPTZType type)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(ptzLock, ref lockTaken);
                if (null != deviceManager)
                {
                    deviceManager.HandlePTZRequest(type);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ptzLock);
                }
            }
        }
        /// <summary>
        /// Same locking as the one-argument overload, and the move type and source are passed to
        /// the device.
        /// </summary>
        private void _handlePTZRequest(CameraPTZType type, MoveType moveType, PTZSource source = PTZSource.PTZSource_Local)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(ptzLock, ref lockTaken);
                if (null != deviceManager)
                {
                    deviceManager.HandlePTZRequest(type, moveType, source);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ptzLock);
                }
            }
        }
        /// <summary>
        /// The answer does not come back here; it arrives later as a LOCAL or REMOTE event in
        /// deviceManager_SpeakerPhoneCallbackEvent.
        /// </summary>
        public void GetFarEndControlStatus()
        {
            if (null != deviceManager)
            {
                deviceManager.GetFarEndControlStatus();
            }
        }
        /// <summary>
        /// With a toggle device, the device switch is called without an argument, so isLocal is
        /// only recorded and ToggleIsLocal changes when the device reports back. Without one, the
        /// state is applied at once and the toggle and PTZ button events are raised here.
        /// </summary>
        public void SetFarEndControlStatus(bool isLocal)
        {
            lock (this)
            {
                this.ExpectedToggleValue = isLocal;            
                if (null != deviceManager &&  deviceManager.SupportRemoteToggle())
                {
                    ucplugin.logging.Log.Write("[LynPluginManager::SetFarEndControlStatus] Device support remote toggle.", ucplugin.logging.Log.LOGTYPE.Info);
                    deviceManager.SetFarEndControlStatus();
                }
                else
                {
                    ucplugin.logging.Log.Write("[LynPluginManager::SetFarEndControlStatus] Device does not support remote toggle.  Will set user and UI", ucplugin.logging.Log.LOGTYPE.Info);
                    ToggleIsLocal = isLocal;
                    RaiseOnRemoteToggleChanged(this.ToggleIsLocal);

                    bool enablePtzBtn = true;
                    if (ToggleIsLocal == true && CanEnablePTZ() == false)
                    {
                        enablePtzBtn = false;
                    }
                    RaiseOnDeviceStateChanged(enablePtzBtn);
                }
            }
        }
        /// <summary>
        /// Terminated, Inactive and Parked all count as the end of a call.
        /// </summary>
        void conversationInfo_ConversationStateChangedEvent(ConversationState state)
        {
            ucplugin.logging.Log.Info("[LynPluginManager::conversationInfo_ConversationStateChangedEvent]:" + state.ToString());
            if (state == ConversationState.Terminated ||
                state == ConversationState.Inactive ||
                state == ConversationState.Parked)
            {
                RaiseOnCallEndedEvent();
            }
        }
        private void RaiseOnCallEndedEvent()
        {
            if (null != CallEndedEvent)
            {
                CallEndedEvent();
            }
        }
        /// <summary>
        /// The matching entry is found by comparing Conversation references. It gets a goodbye if
        /// it can still send, is unhooked and disposed, and is removed from the list only after the
        /// loop so that the foreach does not see the list change.
        /// </summary>
        void ConversationManager_ConversationRemoved(object sender, ConversationManagerEventArgs e)
        {
            ucplugin.logging.Log.Write("[LyncPluginManager:ConversationManager_ConversationRemoved] -  Enter", ucplugin.logging.Log.LOGTYPE.Debug);
            ConversationInfo ci_removed = null;
            try
            {
                foreach (ConversationInfo ci in this.conversationsInfoList)
                {
                    if (ci.Conversation == e.Conversation)
                    {
                        ci_removed = ci;
                        try
                        {
                            //send good bye to the remote side.
                            if (ci.CanSendContextData())
                            {
                                ci.SendContextData(true, ContextDataType.GoodBye);
                            }

                            ci.ConversationStateChanged -= conversationInfo_ConversationStateChangedEvent;
                            ci.PTZUpdateRequestEvent -= conversationInfo_PTZUpdateRequestEvent;
                            ci.ShowWindowChanged -= conversationInfo_ShowWindowChanged;
                            ci.AllowFECChanged -= conversationInfo_AllowFECChanged;
                            ci.SetActiveConversation -= conversationInfo_SetActiveConversation;
                            ci.GroupCallExceptionEvent -= conversationInfo_GroupCallExceptionEvent;
                            ci.SupportFECStateEvent -= conversationInfo_SupportFECStateEvent;

                            ci.Dispose();
                        }
                        catch ( System.Exception e2 )
                        {
                            ucplugin.logging.Log.Write("[LyncPluginManager:ConversationManager_ConversationRemoved] - while deinitializing conversation - " + e2.Message, ucplugin.logging.Log.LOGTYPE.Info);
                        }
                        break;
                    }
                }
            }
            catch ( System.Exception e1 )
            {
                ucplugin.logging.Log.Write("[LyncPluginManager:ConversationManager_ConversationRemoved] - while deinitializing conversation from list - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Info);

            }
            try
            {
                if (null != ci_removed)
                {
                    this.conversationsInfoList.Remove(ci_removed);
                }
            }
            catch (System.Exception e3)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager:ConversationManager_ConversationRemoved] - while removing conversation from list - " + e3.Message, ucplugin.logging.Log.LOGTYPE.Info);
            }
            ucplugin.logging.Log.Write(" [LyncPluginManager:ConversationManager_ConversationRemoved] - Leave...", ucplugin.logging.Log.LOGTYPE.Info);

            // When the last conversation is gone, settings are saved, the toggle goes back to
            // local, and the window is hidden.
            if (this.conversationsInfoList.Count == 0)
            {
                SaveSettings();
                this.ToggleIsLocal = true;
                RaiseOnRemoteToggleChanged(true);
                conversationInfo_ShowWindowChanged(false);
            }
        }
        /// <summary>
        /// True as soon as any entry reports IsValid; an empty list gives false.
        /// </summary>
        private bool HasValidConversations()
        {
            foreach (ConversationInfo ci in conversationsInfoList)
            {
                if (ci.IsValid)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Hooks the same handlers as SubscribeForConversationEvents except
        /// RequestSwitchUserToLocal, and does not call SendInitialData. A failure is logged, and
        /// the id it took is not reused.
        /// </summary>
        void ConversationManager_ConversationAdded(object sender, ConversationManagerEventArgs e)
        {
            ucplugin.logging.Log.Write("[LyncPluginManager::ConversationManager_ConversationAdded]", ucplugin.logging.Log.LOGTYPE.Info);
            try
            {
                LyncPluginManager.conversationIds = LyncPluginManager.conversationIds + 1;
                ConversationInfo conversationInfo = new ConversationInfo(e.Conversation, AppId, LyncPluginManager.conversationIds.ToString());

                conversationInfo.ConversationStateChanged += new ConversationInfo.ConversationStateChangedHandler(conversationInfo_ConversationStateChangedEvent);
                conversationInfo.PTZUpdateRequestEvent += new ConversationInfo.PTZUpdateRequestHandler(conversationInfo_PTZUpdateRequestEvent);
                conversationInfo.ShowWindowChanged += new ConversationInfo.ShowWindowChangedHandler(conversationInfo_ShowWindowChanged);
                conversationInfo.AllowFECChanged += new ConversationInfo.AllowFECChangedHandler(conversationInfo_AllowFECChanged);
                conversationInfo.SetActiveConversation += new ConversationInfo.SetActiveConversationHandler(conversationInfo_SetActiveConversation);
                conversationInfo.GroupCallExceptionEvent += new ConversationInfo.GroupCallExceptionHandler(conversationInfo_GroupCallExceptionEvent);
                conversationInfo.SupportFECStateEvent += new ConversationInfo.SupportFECStateHandler(conversationInfo_SupportFECStateEvent);
                conversationInfo.SetPluginManager(this);
                conversationInfo.SetDeviceManager(deviceManager);

                this.conversationsInfoList.Add(conversationInfo);
            }
            catch (System.Exception e1)
            {
                ucplugin.logging.Log.Write("[LyncPluginManager::ConversationManager_ConversationAdded] - " + e1.Message, ucplugin.logging.Log.LOGTYPE.Info);
            }
        }
        void conversationInfo_GroupCallExceptionEvent()
        {
            if (null != GroupCallExceptionEvent)
            {
                GroupCallExceptionEvent();
            }
        }
        /// <summary>
        /// A request from the far end. While the local user forbids remote control, the only answer
        /// is the current AllowFEC value, so the far end learns why nothing moved. Otherwise
        /// movement types are run with the source given in the event, and ResetPanTilt is ignored.
        /// </summary>
        void conversationInfo_PTZUpdateRequestEvent(object sender, PTZUpdateRequestEventArgs e)
        {
            if (this.AllowFEC == false)
            {
                OnSendContextData(_allowFEC, ContextDataType.AllowFEC);
            }
            else
            {
                switch (e.Type)
                {
                    case CameraPTZType.ResetPanTilt:
                        break;
                    case CameraPTZType.PanLeft:
                    case CameraPTZType.PanRight:
                    case CameraPTZType.TiltUp:
                    case CameraPTZType.TiltDown:
                    case CameraPTZType.ZoomIn:
                    case CameraPTZType.ZoomOut:
                        this._handlePTZRequest(e.Type, e.MoveType, e.PTZSource);
                        break;
                }
            }
        }
        /// <summary>
        /// Maps a HID event id to HID_FAREND. Movement buttons act only while the toggle is remote,
        /// and each one first stops the movement already running. For example, PANLEFT while TILTUP
        /// is running sends TiltUp with value 1 and MoveType.Stop, records PANLEFT, then sends
        /// PanLeft with MoveType.Start.
        /// </summary>
        private void deviceManager_SpeakerPhoneCallbackEvent(int eventId)
        {
            ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] - " + eventId.ToString());
            ConversationInfo conversationInfo = GetActiveConversationInfo();

            HID_FAREND id = (HID_FAREND)eventId;
            bool enablePtzBtn, skipSwitch;
            switch (id)
            {
                case HID_FAREND.HID_FAREND_PANLEFT:
                    if (this.ToggleIsLocal == false)
                    {
                        if (LyncPluginManager.lastFarEndCommand != HID_FAREND.HID_FAREND_STOP)
                        {
                            OnSendStopContextData(1, LyncPluginManager.lastFarEndCommand, MoveType.Stop);
                        }
                        ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] - Will send PAN_LEFT command");
                        LyncPluginManager.lastFarEndCommand = HID_FAREND.HID_FAREND_PANLEFT;
                        OnSendContextData(1, ContextDataType.PanLeft, MoveType.Start);
                    }
                    else
                    {
                        ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] -PAN_LEFT event.. Ignored");
                    }
                    break;
                case HID_FAREND.HID_FAREND_PANRIGHT:
                    if (this.ToggleIsLocal == false)
                    {
                        if (LyncPluginManager.lastFarEndCommand != HID_FAREND.HID_FAREND_STOP)
                        {
                            OnSendStopContextData(1, LyncPluginManager.lastFarEndCommand, MoveType.Stop);
                        }
                        ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] - Will send PAN_RIGHT command");
                        LyncPluginManager.lastFarEndCommand = HID_FAREND.HID_FAREND_PANRIGHT;
                        OnSendContextData(1, ContextDataType.PanRight, MoveType.Start);
                    }
                    else
                    {
                        ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] -PAN_RIGHT event..Ignored");
                    }
                    break;
                case HID_FAREND.HID_FAREND_TILTUP:
                    if (this.ToggleIsLocal == false)
                    {
                        if (LyncPluginManager.lastFarEndCommand != HID_FAREND.HID_FAREND_STOP)
                        {
                            OnSendStopContextData(1, LyncPluginManager.lastFarEndCommand, MoveType.Stop);
                        }
                        ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] -Will send TILT_UP command");
                        LyncPluginManager.lastFarEndCommand = HID_FAREND.HID_FAREND_TILTUP;
                        OnSendContextData(1, ContextDataType.TiltUp, MoveType.Start);
                    }
                    else
                    {
                        ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] -TILT_UP event..Ignored");
                    }
                    break;
                case HID_FAREND.HID_FAREND_TILTDOWN:
                    if (this.ToggleIsLocal == false)
                    {
                        if (LyncPluginManager.lastFarEndCommand != HID_FAREND.HID_FAREND_STOP)
                        {
                            OnSendStopContextData(1, LyncPluginManager.lastFarEndCommand, MoveType.Stop);
                        }
                        ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] - Will send TILT_DOWN command");
                        // Unlike the other starts, this movement is sent with the value -1.
                        LyncPluginManager.lastFarEndCommand = HID_FAREND.HID_FAREND_TILTDOWN;
                        // this is hard coded to -1 due to 442208
                        OnSendContextData(-1, ContextDataType.TiltDown, MoveType.Start);
                    }
                    else
                    {
                        ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] -TILT_DOWN event..Ignored");
                    }
                    break;
                case HID_FAREND.HID_FAREND_ZOOMIN:
                    if (this.ToggleIsLocal == false)
                    {
                        if (LyncPluginManager.lastFarEndCommand != HID_FAREND.HID_FAREND_STOP)
                        {
                            OnSendStopContextData(1, LyncPluginManager.lastFarEndCommand, MoveType.Stop);
                        }
                        ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] -Will send ZOOMIN command");
                        LyncPluginManager.lastFarEndCommand = HID_FAREND.HID_FAREND_ZOOMIN;
                        OnSendContextData(1, ContextDataType.ZoomIn, MoveType.Start);
                    }
                    else
                    {
                        ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] -ZOOMIN event..Ignored");
                    }
                    break;
                case HID_FAREND.HID_FAREND_ZOOMOUT:
                    if (this.ToggleIsLocal == false)
                    {
                        if (LyncPluginManager.lastFarEndCommand != HID_FAREND.HID_FAREND_STOP)
                        {
                            OnSendStopContextData(1, LyncPluginManager.lastFarEndCommand, MoveType.Stop);
                        }
                        ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] - Will send ZOOMOUT command");
                        LyncPluginManager.lastFarEndCommand = HID_FAREND.HID_FAREND_ZOOMOUT;
                        // This is hard coded to -1 due to 442235
                        OnSendContextData(-1, ContextDataType.ZoomOut, MoveType.Start);
                    }
                    else
                    {
                        ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] -ZOOMOUT event..Ignored");
                    }
                    break;
                // The device reports local mode. This also completes toggle initialization, after
                // which the PTZ buttons follow the local camera's abilities.
                case HID_FAREND.HID_FAREND_LOCAL:
                    if (this.RemoteToggleInitialized == false)
                    {
                        this.RemoteToggleInitialized = true;
                    }
                    ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] -" + HID_FAREND.HID_FAREND_LOCAL.ToString());
                    this.ToggleIsLocal = true;
                    RaiseOnRemoteToggleChanged(this.ToggleIsLocal);

                    enablePtzBtn = true;
                    if (CanEnablePTZ() == false && ToggleIsLocal == true)
                    {
                        enablePtzBtn = false;
                    }
                    RaiseOnDeviceStateChanged(enablePtzBtn);
                    break;
                // The device reports remote mode. During initialization it is asked to switch back
                // once, and skipSwitch stops a second request below.
                case HID_FAREND.HID_FAREND_REMOTE:
                    skipSwitch = false;
                    ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] -" + HID_FAREND.HID_FAREND_REMOTE.ToString());
                    if (this.RemoteToggleInitialized == false)
                    {
                        ucplugin.logging.Log.Write("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] - plugin is still in initialization mode, but in remote.  Setting to local", ucplugin.logging.Log.LOGTYPE.Info);
                        this.RemoteToggleInitialized = true;

                        //switch to local
                        if (deviceManager != null)
                        {
                            deviceManager.SetFarEndControlStatus();
                            skipSwitch = true;
                        }
                    }
                    // In a conversation the remote state is accepted, even if a switch back was
                    // just requested, and the buttons are enabled. Outside one, the device is
                    // asked to return to local mode.
                    if (IsInConversation())
                    {
                        this.ToggleIsLocal = false;
                        RaiseOnRemoteToggleChanged(this.ToggleIsLocal);
                        RaiseOnDeviceStateChanged(true);
                    }
                    else
                    {
                        ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] - !in conversation && !IsRemoteUserSupportFEC.  This will revert to local");
                        if (deviceManager != null && skipSwitch == false)
                        {
                            deviceManager.SetFarEndControlStatus();
                        }
                    }
                    break;
                // Passed on only during a video conversation, as RaiseOnRemoteToggleSwitched
                // checks.
                case HID_FAREND.HID_FAREND_LOCALREMOTE_SWITCH:
                    ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] -LOCAL_REMOTE_SWITCH");
                    RaiseOnRemoteToggleSwitched();
                    break;
                // Sends a stop for the recorded movement and clears it. If nothing was running,
                // the stop falls to the default case and only logs.
                case HID_FAREND.HID_FAREND_STOP:
                    ucplugin.logging.Log.Info("[LyncPluginManager::deviceManager_SpeakerPhoneCallbackEvent] -STOP");
                    // This is hard coded to -1 due to 442235
                    //442208
                    if (this.ToggleIsLocal == false)
                    {
                        OnSendStopContextData(-1, LyncPluginManager.lastFarEndCommand, MoveType.Stop);
                        LyncPluginManager.lastFarEndCommand = HID_FAREND.HID_FAREND_STOP;
                    }
                    break;
            }
        }
        /// <summary>
        /// Runs the handler asynchronously, and RemoteToggleChangedAsyncCallback calls EndInvoke to
        /// complete it. BeginInvoke needs the event to have exactly one subscriber.
        /// </summary>
        private void RaiseOnRemoteToggleChanged(bool remoteToggle)
        {
            if (RemoteToggleChanged != null)
            {
                RemoteToggleChanged.BeginInvoke(remoteToggle, new AsyncCallback(RemoteToggleChangedAsyncCallback), null);
            }
        }
        public void RaiseOnConversationWindowWindowedStateChangeEvent(bool isFullscreen)
        {
            if (ConversationWindowWindowedStateChanged != null)
            {
                ucplugin.logging.Log.Debug("[RaiseOnConversationWindowWindowedStateChangeEvent] - " + isFullscreen.ToString());
                ConversationWindowWindowedStateChanged(isFullscreen);
            }
        }
        public void RaiseOnExitMessage()
        {
            if (ExitMessageEvent != null)
            {
                ExitMessageEvent();
            }
        }
        public bool IsDeviceSupportRemoteToggle()
        {
            return null != deviceManager && deviceManager.SupportRemoteToggle();
        }
        /// <summary>
        /// Delegate BeginInvoke returns a Remoting AsyncResult, whose AsyncDelegate gives back the
        /// delegate that EndInvoke must be called on.
        /// </summary>
        static private void RemoteToggleChangedAsyncCallback(IAsyncResult iar)
        {
            System.Runtime.Remoting.Messaging.AsyncResult ar = (System.Runtime.Remoting.Messaging.AsyncResult)iar;
            LyncPluginManager.RemoteToggleChangedHandler d = (LyncPluginManager.RemoteToggleChangedHandler)ar.AsyncDelegate;
            d.EndInvoke(iar);
        }
        /// <summary>
        /// Raised only during a video conversation and only when a handler is attached, again
        /// through BeginInvoke.
        /// </summary>
        private void RaiseOnRemoteToggleSwitched()
        {
            if (IsInVideoConversation() && null != RemoteToggleSwitched)
            {
                this.RemoteToggleSwitched.BeginInvoke(new AsyncCallback(RemoteToggleSwitchedAsyncCallback), null);
            }
        }
        /// <summary>
        /// Completes the asynchronous call started in RaiseOnRemoteToggleSwitched, in the same way
        /// as RemoteToggleChangedAsyncCallback.
        /// </summary>
        static private void RemoteToggleSwitchedAsyncCallback(IAsyncResult iar)
        {
            System.Runtime.Remoting.Messaging.AsyncResult ar = (System.Runtime.Remoting.Messaging.AsyncResult)iar;
            LyncPluginManager.RemoteToggleSwitchedHandler d = (LyncPluginManager.RemoteToggleSwitchedHandler)ar.AsyncDelegate;
            d.EndInvoke(iar);
        }
        /// <summary>
        /// With no active conversation, or one that is not in the Active state, the local camera
        /// counts as selected.
        /// </summary>
        public bool IsSelectedUserLocal()
        {
            ConversationInfo conversationInfo = GetActiveConversationInfo();
            if (null == conversationInfo)
            {
                return true;
            }
            else if (conversationInfo.Conversation.State != ConversationState.Active)
            {
                return true;
            }
            return conversationInfo.IsSelectedUserLocal();
        }
        /// <summary>
        /// "Local" is returned when there is no active conversation.
        /// </summary>
        public string GetSelectedUser()
        {
            ConversationInfo ci = GetActiveConversationInfo();
            if (null != ci)
            {
                return ci.GetSelectedUser();
            }
            return "Local";
        }
        /// <summary>
        /// Runs under lock(this), shared with SetFarEndControlStatus and
        /// conversationInfo_SetActiveConversation. With no active conversation it returns "Local"
        /// and leaves isLocal unchanged.
        /// </summary>
        public string ToggleSelectedUser(ref bool isLocal)
        {
            lock (this)
            {
                ConversationInfo ci = GetActiveConversationInfo();
                if (null != ci)
                {
                    return ci.ToggleSelectedUser(ref isLocal);
                }
                return "Local";
            }
        }
        /// <summary>
        /// "Local" is returned when there is no active conversation; otherwise the conversation
        /// decides the result for the given name.
        /// </summary>
        public string SetSelectedUser(string name)
        {
            ConversationInfo ci = GetActiveConversationInfo();
            string retval = "Local";
            if (null != ci)
            {
                retval = ci.SetSelectedUser(name);
            }
            return retval;
        }
        /// <summary>
        /// Same fallback to "Local" as the name overload; otherwise the conversation selects by the
        /// flag.
        /// </summary>
        public string SetSelectedUser(bool IsLocal)
        {
            ConversationInfo ci = GetActiveConversationInfo();
            string retval = "Local";
            if (null != ci)
            {
                retval = ci.SetSelectedUser(IsLocal);
            }
            return retval;
        }
    }
}
