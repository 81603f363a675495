/*
 * Manages the supported cameras behind the native FarEndControlWrapper layer and routes pan, tilt
 * and zoom requests to one chosen default camera. The constructor loads a PID-to-keyword map from
 * configuration, initializes the native layer with three callbacks and enumerates cameras into the
 * nested DeviceList. Plug-and-play arrivals are queued in deviceIdList under pnpCallbackLock, and
 * a restartable 1.1 s timer defers their enumeration. Each timer tick then resets the native
 * device, adds the queued cameras, picks the default again by the plugin manager's camera name and
 * raises DeviceAdded. Removals take effect at once and raise DeviceRemoved. SetLyncPluginManager
 * has to run before the timer fires or any PTZ request is made, because those paths dereference
 * pluginManager.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using System.Runtime.Remoting.Messaging;
using ucplugin.logging;
using System.Configuration;
using jalrofen.configurations;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Extensibility;
using System.Diagnostics;
using System.Windows.Forms;
using ucplugin.lync;

namespace ucplugin.devicemanager
{
    /// <summary>
    /// Owns the native layer's lifetime: the constructor's initialize call starts it, and Dispose,
    /// called directly or from the finalizer, uninitializes it.
    /// </summary>
    public class DeviceManagerWrapper : IDisposable
    {
        /// <summary>
        /// Set at the end of Dispose so that the finalizer skips a second Dispose.
        /// </summary>
        private bool bDisposed = false;

        /// <summary>
        /// Failures must exceed this count, so the ninth counted PTZ failure is the one that
        /// triggers a far-end reset request.
        /// </summary>
        private static int MAX_PTZ_ERROR_COUNT = 8;
        /// <summary>
        /// Static and public, so all instances share one count. It is cleared after a reset request
        /// or after a successful non-Stop continuous move.
        /// </summary>
        public static int ptzErrorCount = 0;
        /// <summary>
        /// Static list filled by the constructor from the "devicePidNameMap" config section. Each
        /// entry pairs a PID with a keyword and is appended on every construction.
        /// </summary>
        private static List<Device> devicePidNameMap = new List<Device>();
        /// <summary>
        /// Restarted on each arrival, so enumeration runs only once a burst of arrivals has been
        /// quiet for the full interval.
        /// </summary>
        private System.Timers.Timer reenumTimer = new System.Timers.Timer(1100); // 1.1 sec timeout.

        /// <summary>
        /// These fields are handed to FarEndControlWrapper.Initialize. Speaker-phone events go to
        /// RaiseOnSpeakerPhoneCallback, PnP events to OnPNPDeviceCallback and exit messages to
        /// OnExitMessageCallback.
        /// </summary>
        private FarEndControlWrapper.SpeakerPhoneCallback speakerPhoneCallback;
        private FarEndControlWrapper.PNPEventsCallback pnpEventsCallback;
        private FarEndControlWrapper.ExitMessageCallback exitMessageCallback;

        #region PROPERTIES

        /// <summary>
        /// Linear scan in which the first entry with a matching PID wins. An empty string is
        /// returned when none matches, and a device with an empty keyword can then only become
        /// default by an exact name match.
        /// </summary>
        private string getDeviceKeywordFromPid(int devicePid)
        {
            string key = "";
            foreach ( Device device in devicePidNameMap)
            {
                if (device.DevicePID == devicePid)
                {
                    key = device.DeviceKeyword;
                    break;
                }
            }
            return key;
        }

        /// <summary>
        /// Read by IsSupported, which only looks at the first element.
        /// </summary>
        public List<int> SupportedDevices { get; set; }

        /// <summary>
        /// Raised synchronously on the native callback's thread with the device id taken from the
        /// packed event value.
        /// </summary>
        public event FarEndControlHidEventHandler FarEndControlHidEvent;

        /// <summary>
        /// Each subscriber is started separately through BeginInvoke, so handlers run on
        /// thread-pool threads, not on the raising thread.
        /// </summary>
        public event DeviceStateChangedHandler DeviceStateChanged;

        private int DefaultDeviceId { get; set; }

        /// <summary>
        /// Updated only by SetDefaultDeviceName, mirroring whether a default device was found.
        /// </summary>
        public bool DeviceFound { get; private set; }


        #endregion // PROPERTIES

        #region EVENTS

        public delegate void DeviceStateChangedHandler(DeviceState state);
        public delegate void FarEndControlHidEventHandler(int eventId);

        #endregion // EVENTS

        #region METHODS

        /// <summary>
        /// The map must be built before initialize so that the first enumeration can attach
        /// keywords. If the config section is missing, the map stays as it was and keywords come
        /// back empty.
        /// </summary>
        public DeviceManagerWrapper(List<int> supportedDevices) : base()
        { 
            SupportedDevices = supportedDevices;

            // create pid name dictionary
            CustomConfigSection configSection = ConfigurationManager.GetSection("devicePidNameMap") as CustomConfigSection;

            if (configSection != null)
            {
                // A running counter that starts at 1 and follows config order. It is not a native
                // device id.
                int deviceId = 0;
                foreach (CustomConfigInstanceElement iElement in configSection.Instances)
                {
                    devicePidNameMap.Add(new Device(++deviceId, iElement.DeviceId, "", iElement.Keyword));
                }
            }

            initialize();

        }

        private DeviceList deviceList = new DeviceList();
        private List<int> deviceIdList = new List<int>();

        /// <summary>
        /// Subscribes the timer, builds the callback delegates, initializes the native layer and
        /// then enumerates cameras. A camera is kept only when its info, zoom range and current
        /// zoom all read without returning -1.
        /// </summary>
        private void initialize()
        {
            int deviceCount = 0;
            int retVal = -1;

            // The application's base directory, passed to the native layer as its path.
            string dllPath = AppDomain.CurrentDomain.BaseDirectory;
 
            // Detached again in Dispose.
            reenumTimer.Elapsed += reenumTimer_Elapsed;  

            try
            {
                // DO NOT make them a method variable since they will get GC'd after we leave this scope. 
                speakerPhoneCallback = new FarEndControlWrapper.SpeakerPhoneCallback(RaiseOnSpeakerPhoneCallback);
                pnpEventsCallback = new FarEndControlWrapper.PNPEventsCallback(OnPNPDeviceCallback);
                exitMessageCallback = new FarEndControlWrapper.ExitMessageCallback(OnExitMessageCallback);
            }
            catch (Exception e)
            {
                Log.Error("[DeviceManagerWrapper::initialize] - " + e.Message);
            }

            // The native layer must be initialized before any of the count, info or zoom calls
            // below.
            retVal = FarEndControlWrapper.Initialize(dllPath, speakerPhoneCallback, pnpEventsCallback, exitMessageCallback);

            // Get device info for default camera
            retVal = FarEndControlWrapper.GetCameraDeviceCount(ref deviceCount);

            // -1 is the failure value of the native calls throughout this class.
            if (retVal != -1 && deviceCount > 0)
            {
                for (int i = 0; i < deviceCount; ++i)
                {
                    int deviceId = 0;
                    int devicePid = 0;
                    string deviceName = "";

                    // i is only the enumeration index; the deviceId returned here is the handle
                    // that all later native calls use.
                    retVal = FarEndControlWrapper.GetCameraInfo(i, ref deviceId, ref deviceName, ref devicePid);

                    // discovered camera is one of our supported!
                    if (retVal != -1 && IsSupported(devicePid))
                    {
                        // Device returns a true zoom between a range, i.e. 100 - 500
                        int zmin = 0;
                        int zmax = 0;
                        int zdef = 0;
                        int zstep = 0;

                        if (FarEndControlWrapper.GetZoomRange(deviceId, ref zmin, ref zmax, ref zstep, ref zdef) != -1)
                        {
                            // GetZoom writes into zdef, so ZDefault becomes the current zoom
                            // rather than the range's default. For example, a range default of 100
                            // with the camera sitting at 300 stores 300.
                            if (FarEndControlWrapper.GetZoom(deviceId, ref zdef) != -1)
                            {
                                Device device = new Device(deviceId, devicePid, deviceName, getDeviceKeywordFromPid(devicePid));
                                device.ZMin = zmin;
                                device.ZMax = zmax;
                                device.ZDefault = zdef;
                                device.ZStep = zstep;

                                // DeviceList.Add ignores an id that is already present, so the
                                // first entry for an id stays.
                                deviceList.Add(device);
                            }
                        }

                    }

                } // for

            }


        }

        /// <summary>
        /// True only when a default device is set and it reports SupportFEC.
        /// </summary>
        public bool IsSupportedCamera()
        {
            return deviceList.IsSupportedCamera();
        }
        
        public bool SupportRemoteToggle()
        {
            return deviceList.SupportRemoteToggle();
        }

        /// <summary>
        /// Clears the list, resets the native device, enumerates every camera again and picks the
        /// default again. DeviceAdded is raised even if no default matched. Exceptions, including a
        /// null camera name reaching SetDefaultDeviceName, are logged at Info level.
        /// </summary>
        public void OnResumeReenumerateDevices()
        {
            try
            {
                // Reset devices and re-enumerate them...
                deviceList.Clear();
                FarEndControlWrapper.ResetDevice();
                EnumerateDevices();

                // Requires SetLyncPluginManager to have been called; otherwise this throws and the
                // catch below logs it.
                string name = pluginManager.GetDefaultCameraName();
                deviceList.SetDefaultDeviceName(name);
                RaiseOnDeviceStateChanged(DeviceState.DeviceAdded);

            }
            catch (Exception e)
            {
                Log.Write("[DeviceManager::OnResumeReenumerateDevices] - " + e.Message, Log.LOGTYPE.Info);
            }
        }


        public bool HasDevices()
        {
            return deviceList.Count > 0;
        }

        /// <summary>
        /// Uses the same acceptance rules as initialize but does not clear the list first. Ids that
        /// are already known keep their existing Device entries.
        /// </summary>
        public void EnumerateDevices()
        {

            try
            {
                int devicecount = 0;

                int retVal = FarEndControlWrapper.GetCameraDeviceCount(ref devicecount);

                if (retVal != -1 && devicecount > 0)
                {
                    for (int i = 0; i < devicecount; ++i)
                    {
                        int deviceId = 0;
                        int devicePid = 0;
                        string deviceName = "";

                        retVal = FarEndControlWrapper.GetCameraInfo(i, ref deviceId, ref deviceName, ref devicePid);

                        // discovered camera is one of our supported!
                        if (retVal != -1 && IsSupported(devicePid))
                        {
                            // Device returns a true zoom between a range, i.e. 100 - 500
                            int zmin = 0;
                            int zmax = 0;
                            int zdef = 0;
                            int zstep = 0;

                            if (FarEndControlWrapper.GetZoomRange(deviceId, ref zmin, ref zmax, ref zstep, ref zdef) != -1)
                            {
                                if (FarEndControlWrapper.GetZoom(deviceId, ref zdef) != -1)
                                {
                                    Device device = new Device(deviceId, devicePid, deviceName, getDeviceKeywordFromPid(devicePid));
                                    device.ZMin = zmin;
                                    device.ZMax = zmax;
                                    device.ZDefault = zdef;
                                    device.ZStep = zstep;

                                    deviceList.Add(device);
                                }
                            }

                        }

                    } // for
                }
            }
            catch (Exception err)
            {
                Log.Warning("[EnumerateDevices] - " + err.Message);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread once the arrival burst has gone quiet. Stopping first means
        /// the timer fires once per burst instead of repeating every 1.1 s.
        /// </summary>
        void reenumTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                reenumTimer.Stop();

                // The native device is reset before queued arrivals are read, in the same order as
                // OnResumeReenumerateDevices.
                FarEndControlWrapper.ResetDevice();
                ReenumerateDevices();
                string name = pluginManager.GetDefaultCameraName();
                deviceList.SetDefaultDeviceName(name);
                // Raised even when none of the queued ids turned out to be a supported camera.
                RaiseOnDeviceStateChanged(DeviceState.DeviceAdded);

            }
            catch (Exception err)
            {
                Log.Write("[DeviceManager::reenumTimer_Elapsed] - " + err.Message, Log.LOGTYPE.Info);
            }
        }

        // For BCC950 and possibly other cameras.  These cameras do not provide true zoom (small zoom steps).
        private int AdjustZoomStep( int min, int max, int step )
        {
            int retVal = step;
            if (min == 100)
            {
                retVal = min / 4;   // convert a 100 based zoom step to a 25 step.
            }

            return retVal;
        }


        /// <summary>
        /// Runs on the finalizer thread and disposes only when Dispose was never called.
        /// </summary>
        ~DeviceManagerWrapper()
        {
            if (!bDisposed)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Returns the cached range of the default device. Without a default it returns false and
        /// leaves the ref arguments untouched.
        /// </summary>
        public bool GetZoomRanges(ref int min, ref int max, ref int step, ref int def)
        {
            return deviceList.GetZoomRanges(ref min, ref max, ref step, ref def);
        }

        /// <summary>
        /// Reads the live zoom from the camera rather than the cached ZPos.
        /// </summary>
        public bool GetZoomValue(ref int zpos)
        {
            return deviceList.GetZoomValue(ref zpos);
        }

        /// <summary>
        /// A PID counts as supported when it is at least the first entry of SupportedDevices; later
        /// entries are not consulted. With a first entry of 2000, PID 1999 gives false while 2000
        /// and 5000 give true. An empty list or a first entry of 0 gives false.
        /// </summary>
        private bool IsSupported(int devicePid)
        {
            if (SupportedDevices.Count == 0)
            {
                return false;
            }

            int minSupportedDevicePid = 0;
            // we need at least 1, just take the first one.
            foreach (int pid in SupportedDevices)
            {
                minSupportedDevicePid = pid;
                break;
            }
          
            if (minSupportedDevicePid == 0)
            {
                return false;
            }

            if (devicePid >= minSupportedDevicePid)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Detaches the timer handler, drops the devices, uninitializes the native layer and then
        /// releases the timer.
        /// </summary>
        public void Dispose()
        {
            // cleanup      
            reenumTimer.Elapsed -= reenumTimer_Elapsed;
            deviceList.Clear();
            FarEndControlWrapper.Uninitialize();
            reenumTimer.Dispose();

            // Read by the finalizer to avoid a second Dispose.
            bDisposed = true;
            Log.Write("[DeviceManagerWrapper::Dispose]", Log.LOGTYPE.Info);
        }

        /// <summary>
        /// Serves as the completion callback for the handlers started in RaiseOnDeviceStateChanged;
        /// it takes no action.
        /// </summary>
        void EndAsyncEvent(IAsyncResult result)
        {
        }

        private void RaiseOnDeviceStateChanged(DeviceState state)
        {
            // look ma, fire and forget!

            if (DeviceStateChanged != null)
            {
                try
                {
                    // BeginInvoke needs a delegate with a single target, so each subscriber is
                    // started on its own. An exception while starting one of them skips the rest
                    // and is logged.
                    Delegate[] invocationList = DeviceStateChanged.GetInvocationList();
                    foreach (DeviceStateChangedHandler handler in invocationList)
                    {
                        handler.BeginInvoke(state, new AsyncCallback(this.EndAsyncEvent), null);
                    }
                }
                catch (Exception err)
                {
                    Log.Write("[OnDeviceStateChanged] - " + err.Message, Log.LOGTYPE.Error);
                }
            }
        }
         
        /// <summary>
        /// The native argument is ignored; the exit notice is passed straight to the plugin
        /// manager.
        /// </summary>
        private void OnExitMessageCallback(int some)
        {
            pluginManager.RaiseOnExitMessage();
        }

        /// <summary>
        /// The event value packs the PID in its upper 16 bits and the device id in its lowest byte;
        /// bits 8 to 15 are dropped. For example, 0x00120005 gives pid 18 and devId 5. Only devId
        /// reaches the handlers, and the PID is just logged.
        /// </summary>
        private void RaiseOnSpeakerPhoneCallback(int eventId)
        {
            if (FarEndControlHidEvent != null)
            {
                int pid = eventId >> 16;
                int devId = eventId & 0x000000FF;
                Log.Info("[RaiseOnSpeakerPhoneCallback] - pid:" + pid.ToString());
                FarEndControlHidEvent(devId);
            }
        }

        /// <summary>
        /// deviceType is only logged. Arrivals are deferred to the timer, removals are handled at
        /// once, and any other event type is ignored.
        /// </summary>
        private void OnPNPDeviceCallback(Int32 eventType, Int32 deviceType, Int32 deviceId)
        {
            Log.Write(string.Format("[DeviceManager::PNPDeviceCallback] - eventType:{0} deviceType:{1} deviceId:{2}", eventType.ToString(), deviceType.ToString(), deviceId.ToString()), Log.LOGTYPE.Info);

            switch (eventType)
            {
                case ((int)FarEndControlWrapper.PNPEventType.DEVICE_ARRIVAL):
                {
                    // Stop-then-Start restarts the countdown. Three arrivals 0.5 s apart lead to
                    // one enumeration 1.1 s after the third.
                    reenumTimer.Stop();
                    // Locked because the timer thread copies and trims this list in
                    // ReenumerateDevices.
                    lock (pnpCallbackLock)
                    {
                        deviceIdList.Add(deviceId);
                    }
                    reenumTimer.Start();
                    break;
                }

                case ((int)FarEndControlWrapper.PNPEventType.DEVICE_REMOVED):                
                {
                    // Remove returns true only if the id was in the list, so unrelated removals
                    // neither reset the device nor raise an event.
                    if (deviceList.Remove(deviceId))
                    {
                        FarEndControlWrapper.ResetDevice();
                        RaiseOnDeviceStateChanged(DeviceState.DeviceRemoved);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Static, so every instance shares one lock over its arrival queue.
        /// </summary>
        static object pnpCallbackLock = new object();

        // Use pnp device id list.  THe list is populated by the OnPNPDeviceCallback event (arrivals only).
        // The reason we do not just re-enumerate the devices within the callback event is that the device 
        // arrival event fires too soon r.t.t. the operating system handshakes w/ the device.  If we tried
        // to enum in the callback event, our firmware would report a device failure.
        public void ReenumerateDevices()
        {
            // Walks a snapshot of queued arrival ids and adds each one that reads by id, is
            // supported and reports a zoom range. Unlike full enumeration, it does not read the
            // current zoom, so ZDefault keeps the range's default.
            if (deviceIdList.Count > 0)
            {
                Log.Write("[DeviceManager::ReenumerateDevices]", Log.LOGTYPE.Debug);

                List<int> removeDeviceIdList = new List<int>();

                string dname = "";
                int dpid = 0;

                // Arrivals may be queued meanwhile, so the ids are walked from a copy.
                int[] queuedIds;
                lock (pnpCallbackLock)
                {
                    queuedIds = deviceIdList.ToArray();
                }

                foreach (int deviceId in queuedIds)
                {
                    // Every processed id is dequeued whether or not it was accepted, so a failed
                    // or unsupported arrival is not retried.
                    removeDeviceIdList.Add(deviceId);
                    // This call reports success as a bool, unlike the -1 convention of the other
                    // native calls.
                    if (FarEndControlWrapper.GetCameraInfoById(deviceId, ref dname, ref dpid))
                    {
                        // device arrival is one of our supported cameras
                        if (IsSupported(dpid))
                        {
                            int zmin = 0;
                            int zmax = 0;
                            int zstep = 0;
                            int def = 0;
                            int retVal = FarEndControlWrapper.GetZoomRange(deviceId, ref zmin, ref zmax, ref zstep, ref def);

                            Log.Write(string.Format("[DeviceManager][GetCameraInfo] name:{0} min:{1} max:{2} step:{3} def:{4} ", dname, zmin, zmax, zstep, def), Log.LOGTYPE.Debug);

                            if (retVal != -1)
                            {
                                Device device = new Device(deviceId, dpid, dname, getDeviceKeywordFromPid(dpid));
                                device.ZMin = zmin;
                                device.ZMax = zmax;
                                device.ZDefault = def;
                                device.ZStep = zstep;

                                deviceList.Add(device);
                            }
                        }

                    }
                }

                // Only ids from the snapshot are removed. Ids queued during the walk stay for the
                // next tick, which their arrival has already scheduled by restarting the timer.
                if (removeDeviceIdList.Count > 0)
                {
                    lock (pnpCallbackLock)
                    {
                        foreach (int deviceId in removeDeviceIdList)
                        {
                            deviceIdList.Remove(deviceId);
                        }
                    }
                }
            }
        }


        public bool SupportFEC()
        {
            return deviceList.SupportFEC();
        }

        private bool SetZoomRange(int deviceId, int min, int max, int step, int def)
        {
            bool retVal = false;
            if (deviceList.Count > 0)
            {
                retVal = deviceList.SetZoomRange(deviceId, min, max, step, def);
            }

            return retVal;
        }

        LyncPluginManager pluginManager;
        /// <summary>
        /// A null argument is ignored, so any previously set manager is kept.
        /// </summary>
        public void SetLyncPluginManager(LyncPluginManager pluginManager_)
        {
            if (pluginManager_ != null)
            {
                pluginManager = pluginManager_;
            }
        }

        /// <summary>
        /// A null name returns false before the native reset, so native state is left alone.
        /// Otherwise the device is reset and DeviceFound follows the match result.
        /// </summary>
        public bool SetDefaultDeviceName(string deviceName)
        {
            if (deviceName == null)
            {
                return false;
            }

            FarEndControlWrapper.ResetDevice();
            bool retVal = deviceList.SetDefaultDeviceName(deviceName);
            DeviceFound = retVal;

            return retVal;
        }

        /// <summary>
        /// Clears only the default device; the list of cameras is kept.
        /// </summary>
        public void ResetDefaultDevice()
        {
            deviceList.ResetDefaultDevice();
        }

        /// <summary>
        /// True only when the native SetZoom returns exactly 0. It is false without a default
        /// device.
        /// </summary>
        public bool SetZoomValue(int pos)
        {
            return deviceList.SetZoomValue(pos);
        }

        /// <summary>
        /// Single-step request. A -1 result counts as a failure only while no far-end reset has
        /// been notified. Once the count passes 8, for example on the ninth failure, a reset is
        /// requested and the count returns to 0. Success does not clear the count here.
        /// </summary>
        public void  HandlePTZRequest(CameraPTZType type)
        {
            int retVal = deviceList.HandlePTZRequest(type);
            if (retVal == -1)
            {
                if (!pluginManager.FarEndResetNotified)
                {
                    ptzErrorCount += 1;
                }

                if (ptzErrorCount > MAX_PTZ_ERROR_COUNT)
                {
                    if (pluginManager != null && !pluginManager.FarEndResetNotified)
                    {
                        pluginManager.RaiseFarEndResetRequest();
                        ptzErrorCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Continuous request with the same failure counting as the single-step version. Here a
        /// successful Start also clears the count, while Stop does not. With no default device the
        /// inner call returns 0 and counts as success.
        /// </summary>
        public void HandlePTZRequest(CameraPTZType type, MoveType moveType, PTZSource source)
        {
            int retVal = deviceList.HandlePTZRequest(type, moveType, source);
            
            if (retVal == -1)
            {
                if (!pluginManager.FarEndResetNotified)
                {
                    ptzErrorCount += 1;
                }

                if (ptzErrorCount > MAX_PTZ_ERROR_COUNT)
                {
                    if (pluginManager != null && !pluginManager.FarEndResetNotified)
                    {
                        pluginManager.RaiseFarEndResetRequest();
                        ptzErrorCount = 0;
                    }
                }
            }
            else
            {
                // reset the error count on valid move.
                if (moveType != MoveType.Stop)
                {
                    ptzErrorCount = 0;
                }
            }
        }

        /// <summary>
        /// True means the native status query succeeded; the status value itself is not returned.
        /// </summary>
        public bool GetFarEndControlStatus()
        {
            return deviceList.GetFarEndControlStatus();
        }

        public bool SetFarEndControlStatus()
        {
            return deviceList.SetFarEndControlStatus();
        }

        #endregion // METHODS

        /// <summary>
        /// Holds the accepted cameras and the default device that all PTZ and zoom calls target.
        /// Add, Remove and SetDefaultDeviceName take listLock. Continuous zoom runs as a loop on a
        /// thread-pool thread, started through the private events and stopped by clearing static
        /// flags.
        /// </summary>
        class DeviceList
        {
            public DeviceList()
                : base()
            {
                // Each event gets exactly one handler, which is what lets RaiseOnStartZoomIn and
                // RaiseOnStartZoomOut call BeginInvoke on it directly.
                StartZoomIn += new ZoomInHandler(DeviceList_StartZoomIn);
                StartZoomOut += new ZoomOutHandler(DeviceList_StartZoomOut);
            }

            /// <summary>
            /// Runs on the finalizer thread; it empties the list and detaches the two zoom
            /// handlers.
            /// </summary>
            ~DeviceList()
            {
                list.Clear();

                StartZoomIn -= DeviceList_StartZoomIn;
                StartZoomOut -= DeviceList_StartZoomOut;
            }


            private List<Device> list = new List<Device>();

            /// <summary>
            /// Target of every PTZ, zoom and far-end call. While it is null, those calls return
            /// false or 0 and touch no camera.
            /// </summary>
            private Device defaultDevice;
 
            /// <summary>
            /// Static, so all DeviceList instances share them. A running zoom loop checks its flag
            /// before each step, so a stop takes effect within about 125 ms.
            /// </summary>
            static bool zoomIn = false;
            static bool zoomOut = false;

            // Event
            private event ZoomInHandler StartZoomIn;

            //// Delegate
            private delegate void ZoomInHandler();

            // Event
            private event ZoomOutHandler StartZoomOut;

            //// Delegate
            private delegate void ZoomOutHandler();

            public int Count
            {
                get { return list.Count; }
            }

            /// <summary>
            /// Returns the cached values of the default device; the camera itself is not queried.
            /// </summary>
            public bool GetZoomRanges( ref int min, ref int max, ref int step, ref int def )
            {
                if (defaultDevice != null)
                {
                    min = defaultDevice.ZMin;
                    max = defaultDevice.ZMax;
                    step = defaultDevice.ZStep;
                    def = defaultDevice.ZDefault;

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Used only by single-step zoom. A minimum of 100 always yields 25 whatever the step
            /// is, so min 100 with step 100 gives 25. Any other minimum keeps the step, so min 0
            /// with step 10 gives 10.
            /// </summary>
            private int AdjustZoomStep(int min, int max, int step)
            {
                int retVal = step;
                if (min == 100)
                {
                    retVal = min / 4;   // convert a 100 based zoom step to a 25 step.
                }

                return retVal;
            }


            /// <summary>
            /// Static, so one lock guards every DeviceList instance.
            /// </summary>
            static object listLock = new object();
            public void ResetDefaultDevice()
            {
                defaultDevice = null;
            }

            /// <summary>
            /// Picks the first device whose keyword occurs inside the given name, or else whose
            /// name equals it exactly; a device without a keyword is taken by its name alone. The
            /// previous default is cleared first, so a failed match leaves no default. A null name
            /// throws.
            /// </summary>
            public bool SetDefaultDeviceName(string name)
            {
                bool retVal = false;
                lock (listLock)
                {
                    defaultDevice = null;
                    if (list.Count > 0)
                    {
                        foreach (Device d in list)
                        {
                            if (!string.IsNullOrEmpty(d.DeviceKeyword) && name.Contains(d.DeviceKeyword))
                            {
                                Log.Write("[DeviceList::SetDefaultDeviceName] - Set default device to: " + name, Log.LOGTYPE.Info);
                                defaultDevice = d;
                                retVal = true;
                                break;
                            }
                            else if (name == d.DeviceName)
                            {
                                Log.Write("[DeviceList::SetDefaultDeviceName] - Set default device to: " + name, Log.LOGTYPE.Info);
                                defaultDevice = d;
                                retVal = true;
                                break;
                            }
                        }
                    }
                   
                    return retVal;
                }
            }

            public bool HasDevices()
            {
                return list.Count > 0;
            }

            public bool IsSupportedCamera()
            {
                if( defaultDevice != null )
                {
                    return (defaultDevice.SupportFEC);
                }

                return false;
            }


            /// <summary>
            /// The match is found first and removed after the loop, so the list is never modified
            /// while being enumerated. Only the first device with the id is removed.
            /// </summary>
            public bool Remove(int deviceId)
            {
                bool retVal = false;
                lock (listLock)
                {
                    Device removeMe = null;
                    foreach (Device item in list)
                    {
                        if (item.DeviceId == deviceId)
                        {
                            removeMe = item;
                            retVal = true;
                            break;
                        }
                    }
                    try
                    {
                        if (removeMe != null)
                        {
                            list.Remove(removeMe);
                        }
                    }
                    catch (Exception err)
                    {
                        Log.Write("[DeviceList::Remove] - Error removing item " + err.Message, Log.LOGTYPE.Error);
                    }

                    return retVal;
                }
            }

            /// <summary>
            /// Takes no lock of its own; Add calls it while holding listLock.
            /// </summary>
            public bool Contains(int deviceId)
            {
                foreach (Device d in list)
                {
                    if (d.DeviceId == deviceId)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// A device whose id is already present is dropped without a log entry.
            /// </summary>
            public void Add(Device device)
            {
                lock (listLock)
                {
                    if (!Contains(device.DeviceId))
                    {
                        Log.Write(string.Format("[DeviceList::Add] - Name:{0} PID:{1} Id:{2}", device.DeviceName, device.DevicePID, device.DeviceId), Log.LOGTYPE.Info);
                        list.Add(device);
                    }
                }
            }

            public bool SetZoomValue(int pos)
            {
                int retVal = -1;
                if (defaultDevice != null)
                {
                    retVal = FarEndControlWrapper.SetZoom(defaultDevice.DeviceId, pos);
                }

                if (retVal != 0)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// False without a default device; otherwise the default's SupportFEC flag.
            /// </summary>
            public bool SupportFEC()
            {
                if (defaultDevice == null)
                {
                    return false;
                }
                else
                {

                    if (defaultDevice != null && defaultDevice.SupportFEC)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Pan, tilt and reset pass the enum value cast to int as the native direction code.
            /// Each zoom reads the current position, moves one adjusted step, caches ZPos and
            /// writes it back. For example, with ZMin 100, ZMax 500 and current 310, zoom in uses
            /// step 25: 335 snaps to 325. Without a default device, or for other types, the result
            /// is 0.
            /// </summary>
            public int HandlePTZRequest(CameraPTZType type)
            {
                int retVal = 0;

                if (defaultDevice != null)
                {
                    switch (type)
                    {
                        case CameraPTZType.PanLeft:
                        case CameraPTZType.PanRight:
                        case CameraPTZType.TiltUp:
                        case CameraPTZType.TiltDown:
                        case CameraPTZType.ResetPanTilt:
                            {
                                retVal = FarEndControlWrapper.MoveCamera(defaultDevice.DeviceId, (int)type);
                                break;
                            }
                        case CameraPTZType.ZoomIn:
                            {
                                int zpos = 0;
                                int ret = FarEndControlWrapper.GetZoom(defaultDevice.DeviceId, ref zpos);
                                if (ret != -1)
                                {
                                    int zstep = AdjustZoomStep(defaultDevice.ZMin, defaultDevice.ZMax, defaultDevice.ZStep);
                                    zpos = ZoomPos(zpos, defaultDevice.ZMin, defaultDevice.ZMax, zstep, true);
                                    defaultDevice.ZPos = zpos;
                                    retVal = FarEndControlWrapper.SetZoom(defaultDevice.DeviceId, zpos);
                                }
                                break;

                            }
                        case CameraPTZType.ZoomOut:
                            {
                                int zpos = 0;
                                int ret = FarEndControlWrapper.GetZoom(defaultDevice.DeviceId, ref zpos);
                                if (ret != -1)
                                {
                                    int zstep = AdjustZoomStep(defaultDevice.ZMin, defaultDevice.ZMax, defaultDevice.ZStep);
                                    zpos = ZoomPos(zpos, defaultDevice.ZMin, defaultDevice.ZMax, zstep, false);
                                    defaultDevice.ZPos = zpos;
                                    retVal = FarEndControlWrapper.SetZoom(defaultDevice.DeviceId, zpos);
                                }
                                break;
                            }

                    }
                }

                return retVal;
            }

            /// <summary>
            /// Pan and tilt start a native continuous move on Start and stop it for any other move
            /// type. Zoom starts or stops the background loop and returns 0 at once. ResetPanTilt
            /// has no case here and also returns 0.
            /// </summary>
            public int HandlePTZRequest(CameraPTZType type, MoveType moveType, PTZSource source)
            {
                if (moveType == MoveType.Unknown)
                {
                    Log.Warning("[HandlePTZRequest] - Unrecognized moveType.  Defaulting to single step.");
                    return HandlePTZRequest(type);
                }

                int retVal = 0;

                if (defaultDevice != null)
                {
                    switch (type)
                    {
                        case CameraPTZType.PanLeft:
                        case CameraPTZType.PanRight:
                        case CameraPTZType.TiltUp:
                        case CameraPTZType.TiltDown:
                            {
                                Log.Write(string.Format("[HandlePTZRequest] - type:{0} moveType:{1} source:{2}", type, moveType, source), Log.LOGTYPE.Debug);
                                if (moveType == MoveType.Start)
                                {
                                    retVal = FarEndControlWrapper.StartMoveCamera(defaultDevice.DeviceId, (int)type);
                                }
                                else
                                {
                                    retVal = FarEndControlWrapper.StopMoveCamera(defaultDevice.DeviceId, (int)type);
                                }
                                 
                                break;
                            }
                        case CameraPTZType.ZoomIn:
                            {
                                if (moveType == MoveType.Start)
                                {
                                    RaiseOnStartZoomIn();
                                }
                                else
                                {
                                    OnStopZoomIn();
                                }
                                 
                                break;

                            }
                        case CameraPTZType.ZoomOut:
                            {
                                if (moveType == MoveType.Start)
                                {
                                    RaiseOnStartZoomOut();
                                }
                                else
                                {
                                    OnStopZoomOut();
                                }
                                break;
                            }
                    }
                }
                return retVal;
            }

            /// <summary>
            /// Returns a pos in multiples of step between min and max.
            /// Adjusts for zoom steps; 100 is default.
            /// BCC camera has single step of 25 therefore zoom pos = number of steps user increments.
            /// </summary>
            /// <param name="curr"></param>
            /// <param name="min"></param>
            /// <param name="max"></param>
            /// <param name="step"></param>
            /// <param name="add"></param>
            /// <returns></returns>
            private int ZoomPos(int curr, int min, int max, int step, bool add)
            {
                int pos = curr;
                if (add)
                {
                    curr += step;
                }
                else
                {
                    curr -= step;
                }

                // Integer division truncates toward zero, snapping the moved position to a
                // multiple of step measured from 0, not from min. With step 100, zooming out from
                // 250 gives 150 and then 100. Zooming in from 480 gives 580, which is clamped to
                // max 500. With min 50, zooming in from 50 gives 150, which snaps to 100.
                pos = (curr / step) * step;

                // Clamped to max first and then to min, so min decides the result if the two ever
                // cross.
                if (pos > max)
                {
                    pos = max;
                }

                if (pos < min)
                {
                    pos = min;
                }

                return pos;
            }


            /// <summary>
            /// Clears the flag only; the loop sees it at its next check and ends.
            /// </summary>
            private void OnStopZoomOut()
            {
                Log.Write("[DeviceList::OnStopZoomOut]", Log.LOGTYPE.Debug);
                zoomOut = false;
            }

            private void OnStopZoomIn()
            {
                Log.Write("[DeviceList::OnStopZoomIn]", Log.LOGTYPE.Debug);
                zoomIn = false;
            }

            /// <summary>
            /// The flag is set before the loop starts so that its first check passes. The call
            /// returns immediately, and the loop runs on a thread-pool thread.
            /// </summary>
            private void RaiseOnStartZoomOut()
            {
                zoomOut = true;
                StartZoomOut.BeginInvoke(new AsyncCallback(DeviceList_StartZoomOutAsyncCallback), null);
            }

            private void RaiseOnStartZoomIn()
            {
                zoomIn = true;
                StartZoomIn.BeginInvoke(new AsyncCallback(DeviceList_StartZoomInAsyncCallback), null);
            }

            /// <summary>
            /// Steps zoom out every 125 ms until stopped or until ZMin is reached. The loop keeps
            /// to the default device it started with, even if the default is reset meanwhile, and
            /// does nothing if there was none by then.
            /// </summary>
            void DeviceList_StartZoomOut()
            {
                int zPos = 0;
                Device device = defaultDevice;
                if (device == null)
                {
                    return;
                }
                FarEndControlWrapper.GetZoom(device.DeviceId, ref zPos);
                Log.Write("[DeviceList::DeviceList_StartZoomOut] zPos:" + zPos, Log.LOGTYPE.Debug);
                while (zoomOut)
                {
                    // Uses the device's raw ZStep, unlike single-step zoom, which adjusts it
                    // through AdjustZoomStep first.
                    zPos = ZoomPos(zPos, device.ZMin, device.ZMax, device.ZStep, false);
                    device.ZPos = zPos;
                    FarEndControlWrapper.SetZoom(device.DeviceId, zPos);
                    // The loop ends by itself at the limit, but zoomOut stays true until a Stop
                    // request clears it.
                    if (zPos <= device.ZMin)
                    {
                        Log.Write("[DeviceList::DeviceList_StartZoomOut] Will break", Log.LOGTYPE.Debug);
                        break;
                    }

                    System.Threading.Thread.Sleep(125);

                }
 
            }
             
            /// <summary>
            /// Steps zoom in every 125 ms until stopped or until ZMax is reached. SetZoom results
            /// are ignored, so a failing camera keeps looping until the stop request arrives. As
            /// when zooming out, the loop keeps to the default device it started with.
            /// </summary>
            void DeviceList_StartZoomIn()
            {
                int zPos = 0;
                Device device = defaultDevice;
                if (device == null)
                {
                    return;
                }
                FarEndControlWrapper.GetZoom(device.DeviceId, ref zPos);
                Log.Write("[DeviceList::DeviceList_StartZoomIn] zPos:" + zPos, Log.LOGTYPE.Debug);

                while (zoomIn)
                {
                    zPos = ZoomPos(zPos, device.ZMin, device.ZMax, device.ZStep, true);
                    device.ZPos = zPos;
                    FarEndControlWrapper.SetZoom(device.DeviceId, zPos);
                    // As with zooming out, reaching ZMax ends the loop while zoomIn stays true
                    // until OnStopZoomIn runs.
                    if (zPos >= device.ZMax)
                    {
                        Log.Write("[DeviceList::DeviceList_StartZoomIn] Will break", Log.LOGTYPE.Debug);
                        break;
                    }

                    System.Threading.Thread.Sleep(125);

                }
            }


            /// <summary>
            /// The AsyncResult from System.Runtime.Remoting.Messaging gives back the delegate that
            /// was started. EndInvoke completes the call and rethrows any exception from the zoom
            /// loop on this callback thread.
            /// </summary>
            static void DeviceList_StartZoomInAsyncCallback(IAsyncResult iar)
            {
                AsyncResult asynchronousResult = (AsyncResult)iar;
                ZoomInHandler work = (ZoomInHandler)asynchronousResult.AsyncDelegate;

                work.EndInvoke(iar);

                Log.Write("[DeviceList::DeviceList_StartZoomInAsyncCallback] called completed", Log.LOGTYPE.Debug);
            }

            /// <summary>
            /// Same completion step for the zoom-out loop.
            /// </summary>
            static void DeviceList_StartZoomOutAsyncCallback(IAsyncResult iar)
            {
                AsyncResult asynchronousResult = (AsyncResult)iar;
                ZoomOutHandler work = (ZoomOutHandler)asynchronousResult.AsyncDelegate;

                work.EndInvoke(iar);

                Log.Write("[DeviceList::DeviceList_StartZoomOutAsyncCallback] called completed", Log.LOGTYPE.Debug);
            }

            
            /// <summary>
            /// False without a default device or when the native read returns -1. On success zpos
            /// holds the live zoom.
            /// </summary>
            public bool GetZoomValue(ref int zpos)
            {
                if (defaultDevice != null)
                {
                    int retVal = FarEndControlWrapper.GetZoom(defaultDevice.DeviceId, ref zpos);
                    if (retVal == -1)
                    {
                        return false;
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Empties the list without taking listLock and leaves defaultDevice as it was.
            /// </summary>
            public void Clear()
            {
                list.Clear();
            }

            /// <summary>
            /// Changes the stored range of the device with the given id. It returns false when no
            /// device has that id.
            /// </summary>
            internal bool SetZoomRange(int deviceId, int min, int max, int step, int def)
            {
                bool retVal = false;

                Device device = FindDevice(deviceId);
                if (device != null)
                {
                    retVal = true;
                    device.SetZoomRange(min, max, step, def);
                }

                return retVal;
            }

            /// <summary>
            /// Linear search by native id, returning the first match or null.
            /// </summary>
            private Device FindDevice(int deviceId)
            {
                Device retVal = null;
                foreach (Device d in list)
                {
                    if (d.DeviceId == deviceId)
                    {
                        return d;
                    }
                }

                return retVal;
            }

            /// <summary>
            /// Only devices that report SupportRemoteToggle are queried, and they are addressed by
            /// PID rather than device id. The status read into the local is discarded.
            /// </summary>
            internal bool GetFarEndControlStatus()
            {
                if (defaultDevice != null && defaultDevice.SupportRemoteToggle)
                {
                    int status = 0;
                    int retVal = FarEndControlWrapper.GetCurrentFarEndControlStatus(defaultDevice.DevicePID, ref status);
                    if (retVal == -1)
                    {
                        return false;
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Writes a status of 0 to the default device's PID. The result is true unless the
            /// native call returns -1 or no toggle-capable default device is set.
            /// </summary>
            internal bool SetFarEndControlStatus()
            {
                if (defaultDevice != null && defaultDevice.SupportRemoteToggle)
                {
                    int status = 0;
                    int retVal = FarEndControlWrapper.SetCurrentFarEndControlStatus(defaultDevice.DevicePID, status);
                    if (retVal == -1)
                    {
                        return false;
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// True only when a default device is set and it reports SupportRemoteToggle.
            /// </summary>
            internal bool SupportRemoteToggle()
            {
                if (defaultDevice != null && defaultDevice.SupportRemoteToggle)
                {
                    return true;
                }

                return false;
            }

            private string TempDefaultDeviceName { get; set; }

        }

    }
}
