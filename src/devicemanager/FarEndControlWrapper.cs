/*
 * Gives managed code the camera, zoom, microphone, speaker and far-end-control functions of
 * FarEndControlLib.dll through P/Invoke, with one public static wrapper per native import. Each
 * wrapper starts its result at -1 and calls the native function into local out variables. It
 * copies them to the caller's ref arguments only when the status is not -1, and logs a warning on
 * -1 or an error on an exception. Callers therefore get -1 both for a native failure and for a
 * thrown exception, and their ref values stay as they were in either case. GetCameraInfoById and
 * GetSpeakerInfoById combine the count and per-index info calls to find a device by its id.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using ucplugin.logging;

namespace ucplugin.devicemanager
{
    public class FarEndControlWrapper
    {
        #region Wrapper methods
        /// <summary>
        /// Every import uses cdecl and returns a 32-bit int status. The wrappers below treat -1 as
        /// failure and any other value as success. modulePath is marshalled as a BSTR.
        /// </summary>
        [DllImport("FarEndControlLib.dll", EntryPoint = "Initialize", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int initialize([MarshalAs(UnmanagedType.BStr)] string modulePath, [MarshalAs(UnmanagedType.FunctionPtr)] SpeakerPhoneCallback speakerCallback, [MarshalAs(UnmanagedType.FunctionPtr)] PNPEventsCallback pnpCallback, [MarshalAs(UnmanagedType.FunctionPtr)] ExitMessageCallback exitMessageCallback);

        [DllImport("FarEndControlLib.dll", EntryPoint = "Uninitialize", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int uninitialize();

        [DllImport("FarEndControlLib.dll", EntryPoint = "GetCameraDeviceCount", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int getCameraDeviceCount(out int cameraCount);

        /// <summary>
        /// The name comes back as a BSTR, which the marshaller converts to a managed string before
        /// freeing the native copy. The same happens for the microphone and speaker names.
        /// </summary>
        [DllImport("FarEndControlLib.dll", EntryPoint = "GetCameraInfo", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int getCameraInfo(int nIndex, out int device, [MarshalAs(UnmanagedType.BStr)] out string cameraName, out int devicePID);

        [DllImport("FarEndControlLib.dll", EntryPoint = "MoveCamera", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int moveCamera(int device, int MovementType);

        [DllImport("FarEndControlLib.dll", EntryPoint = "StartMoveCamera", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int startMoveCamera(int device, int MovementType);

        [DllImport("FarEndControlLib.dll", EntryPoint = "StopMoveCamera", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int stopMoveCamera(int device, int MovementType);

        /// <summary>
        /// Unlike the movement and zoom calls, this lookup and the two far-end-control calls are
        /// keyed by device PID, not by the device id that the info calls return.
        /// </summary>
        [DllImport("FarEndControlLib.dll", EntryPoint = "IsCameraPresent", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int isCameraPresent(int devicePID, out int pbIsPresent, out int pdevicePID);

        [DllImport("FarEndControlLib.dll", EntryPoint = "GetZoomRange", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int getZoomRange(int device, out int plMin, out int plMax, out int plSteppingSize, out int plDefault);

        [DllImport("FarEndControlLib.dll", EntryPoint = "GetZoom", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int getZoom(int device, out int plCurrentPos);

        [DllImport("FarEndControlLib.dll", EntryPoint = "SetZoom", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int setZoom(int device, int lCurrentPos);

        [DllImport("FarEndControlLib.dll", EntryPoint = "GetMicrophoneCount", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int getMicrophoneCount(out int pnMicrophoneCount);

        [DllImport("FarEndControlLib.dll", EntryPoint = "GetMicrophoneInfo", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int getMicrophoneInfo(int nIndex, out int device, [MarshalAs(UnmanagedType.BStr)] out string microphoneName, out int devicePID);

        [DllImport("FarEndControlLib.dll", EntryPoint = "GetSpeakerDeviceCount", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int getSpeakerDeviceCount(out int pnSpeakerCount);

        [DllImport("FarEndControlLib.dll", EntryPoint = "GetSpeakerInfo", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int getSpeakerInfo(int nIndex, out int device, [MarshalAs(UnmanagedType.BStr)] out string speakerName, out int devicePID);

        [DllImport("FarEndControlLib.dll", EntryPoint = "GetCurrentFarEndControlStatus", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int getCurrentFarEndControlStatus(int nDevicePID, out int pbFarEndControl);

        [DllImport("FarEndControlLib.dll", EntryPoint = "SetCurrentFarEndControlStatus", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int setCurrentFarEndControlStatus(int nDevicePID, int pbFarEndControl);

        [DllImport("FarEndControlLib.dll", EntryPoint = "ResetDevice", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int resetdevice();
        #endregion

        /// <summary>
        /// The device changes that the native library reports through the PNP callback.
        /// </summary>
        public enum PNPEventType
        {
            DEVICE_ARRIVAL = 0x8000,
            DEVICE_REMOVED = 0x8004
        }

        #region Callback methods
        /// <summary>
        /// These delegates are marshalled as stdcall function pointers. The marshaller does not
        /// keep a delegate alive after the call that passed it. If native code stores the pointer,
        /// the caller must hold a managed reference to each delegate for as long as the native side
        /// may invoke it, or the collector can free it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SpeakerPhoneCallback(int eventId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void PNPEventsCallback(int pnpEventType, int deviceType, int deviceId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ExitMessageCallback(int some);
        #endregion

        /// <summary>
        /// HandleProcessCorruptedStateExceptions also lets the catch below receive corrupted-state
        /// exceptions, such as an access violation inside the native code, which managed catch
        /// blocks would otherwise not see. A missing DLL or entry point also throws here; it is
        /// logged and turned into -1.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int Initialize(string modulePath, SpeakerPhoneCallback speakerCallback, PNPEventsCallback pnpCallback, ExitMessageCallback exitMessageCallback)
        {
            int retVal = -1;
            try
            {
                retVal = initialize(modulePath, speakerCallback, pnpCallback, exitMessageCallback);
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::Initialize] - " + ex.Message, Log.LOGTYPE.Error); 
            }
            return retVal;
        }

        /// <summary>
        /// Returns the native status, or -1 if the call threw.
        /// </summary>
        public static int Uninitialize()
        {
            int retVal = -1;
            try
            {
                retVal = uninitialize();
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::Uninitialize] - " + ex.Message, Log.LOGTYPE.Error); 
            }
            return retVal;
        }

        /// <summary>
        /// cameraCount is ref rather than out, so it keeps the caller's value when the native call
        /// returns -1 or throws. GetCameraInfoById starts it at 0 and also checks the status before
        /// looping.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int GetCameraDeviceCount(ref int cameraCount)
        {
            int retVal = -1;
            try
            {
                int iCameraCount;
                retVal = getCameraDeviceCount(out iCameraCount);
                if (retVal != -1)
                {
                    cameraCount = iCameraCount;
                }
                else
                {
                    Log.Write("[FarEndControlLib::GetCameraDeviceCount] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::GetCameraDeviceCount] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;

        }

        /// <summary>
        /// nIndex is a position from 0 to the camera count minus one, not a device id; the id comes
        /// back in deviceId. The three outputs are copied together, so on failure none of the
        /// caller's values change.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int GetCameraInfo(int nIndex, ref int deviceId, ref string cameraName, ref int devicePID)
        {
            int retVal = -1;
            try
            {
                int iDeviceId = 0;
                int iDevicePID = 0;
                string sCameraName = "";
                retVal = getCameraInfo(nIndex, out iDeviceId, out sCameraName, out iDevicePID);
                if (retVal != -1)
                {
                    deviceId = iDeviceId;
                    devicePID = iDevicePID;
                    cameraName = sCameraName;
                }
                else
                {
                    Log.Write("[FarEndControlLib::GetCameraInfo] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::GetCameraInfo] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;

        }

        /// <summary>
        /// MovementType is passed straight through without any checks here. The native result is
        /// logged at debug level before the -1 test.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int MoveCamera(int device, int MovementType)
        {
            int retVal = -1;
            try { 
                retVal = moveCamera(device, MovementType);
                Log.Write("[MoveCamera] - " + retVal, Log.LOGTYPE.Debug);
                if (retVal == -1)
                {
                    Log.Write("[FarEndControlLib::MoveCamera] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::MoveCamera] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;
        }

        /// <summary>
        /// Like MoveCamera, this only forwards the device and MovementType. Its debug log also
        /// records the movement type, which the stop call's log does not.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int StartMoveCamera(int device, int MovementType)
        {
            int retVal = -1;
            try
            {
                retVal = startMoveCamera(device, MovementType);
                Log.Write("[StartMoveCamera] - MoveType: " + MovementType + " Ret: " + retVal, Log.LOGTYPE.Debug);
                if (retVal == -1)
                {
                    Log.Write("[FarEndControlLib::StartMoveCamera] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::StartMoveCamera] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;


        }

        /// <summary>
        /// Takes the same device and MovementType arguments as StartMoveCamera and forwards them
        /// unchanged.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int StopMoveCamera(int device, int MovementType)
        {
            int retVal = -1;
            try
            {
                retVal = stopMoveCamera(device, MovementType);
                Log.Write("[StopMoveCamera] - " + retVal, Log.LOGTYPE.Debug);
                if (retVal == -1)
                {
                    Log.Write("[FarEndControlLib::StopMoveCamera] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::StopMoveCamera] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;
        }

        /// <summary>
        /// The native function's output named pdevicePID on the import is stored into the deviceId
        /// argument. Both local outputs start at -1 but are copied only on success, so after a
        /// failure pbIsPresent and deviceId still hold what the caller passed.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int IsCameraPresent(int devicePID, ref int pbIsPresent, ref int deviceId)
        {
            int retVal = -1;
            try
            {
                int _pbIsPresent = -1;
                int _pdevicePID = -1;
                retVal = isCameraPresent(devicePID, out _pbIsPresent, out _pdevicePID);
                if (retVal != -1)
                {
                    pbIsPresent = _pbIsPresent;
                    deviceId = _pdevicePID;
                }
                else
                {
                    Log.Write("[FarEndControlLib::IsCameraPresent] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::IsCameraPresent] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;
        }

        /// <summary>
        /// The four outputs come in the same order as the parameters of Device.SetZoomRange, so a
        /// caller can pass them straight through. Example: if the native call reports 100, 500, 1
        /// and 100, the four refs take those values. If it returns -1, all four keep the caller's
        /// values.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int GetZoomRange(int device, ref int min, ref int max, ref int steppingSize, ref int ndefault)
        {
            int retVal = -1;
            try 
            {
                int iMin, iMax, iSteppingSize, iDefault;
                retVal = getZoomRange(device, out iMin, out iMax, out iSteppingSize, out iDefault);
                Log.Write("[GetZoomRange] - " + retVal, Log.LOGTYPE.Debug);
                if (retVal != -1)
                {
                    min = iMin;
                    max = iMax;
                    steppingSize = iSteppingSize;
                    ndefault = iDefault;
                }
                else
                {
                    Log.Write("[FarEndControlLib::GetZoomRange] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::GetZoomRange] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;

        }

        /// <summary>
        /// currentPos is set only on success, so a caller that starts it at a sentinel can tell a
        /// failed read from a real position.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int GetZoom(int device, ref int currentPos)
        {
            int retVal = -1;
            try
            {
                int iZoomPos;
                retVal = getZoom(device, out iZoomPos);
                Log.Write("[GetZoom] - " + retVal, Log.LOGTYPE.Debug);
                if (retVal != -1)
                {
                    currentPos = iZoomPos;
                }
                else
                {
                    Log.Write("[FarEndControlLib::GetZoom] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::GetZoom] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;
        
        }

        /// <summary>
        /// lCurrentPos is forwarded unchecked, so keeping it within the limits from GetZoomRange is
        /// up to the caller.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int SetZoom(int device, int lCurrentPos)
        {
            int retVal = -1;
            try
            {
                retVal = setZoom(device, lCurrentPos);
                if (retVal == -1)
                {
                    Log.Write("[FarEndControlLib::SetZoom] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::SetZoom] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;

        }

        /// <summary>
        /// This checks the -1 case first, the reverse of the camera and speaker count wrappers, but
        /// has the same effect: microphoneCount changes only on success.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int GetMicrophoneCount(ref int microphoneCount)
        {
            int retVal = -1;
            try
            {
                int iMicCount;
                retVal = getMicrophoneCount(out iMicCount);
                if (retVal == -1)
                {
                    Log.Write("[FarEndControlLib::GetMicrophoneCount] - Something went wrong...", Log.LOGTYPE.Warn);
                }
                else
                {
                    microphoneCount = iMicCount;
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::GetMicrophoneCount] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;
        }

        /// <summary>
        /// nIndex runs from 0 to the microphone count minus one. Unlike cameras and speakers,
        /// microphones have no by-id lookup helper in this class.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int GetMicrophoneInfo(int nIndex, ref int device, ref string microphoneName, ref int devicePID)
        {
            int retVal = -1;
            try
            {
                int iDevice, iDevicePID;
                string sMicrophoneName;
                retVal = getMicrophoneInfo(nIndex, out iDevice, out sMicrophoneName, out iDevicePID);
                if (retVal == -1)
                {
                    Log.Write("[FarEndControlLib::GetMicrophoneInfo] - Something went wrong...", Log.LOGTYPE.Warn);
                }
                else
                {
                    device = iDevice;
                    devicePID = iDevicePID;
                    microphoneName = sMicrophoneName;
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::GetMicrophoneInfo] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;
        }

        /// <summary>
        /// speakerCount keeps the caller's value on failure, as GetSpeakerInfoById relies on when
        /// it starts it at 0.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int GetSpeakerDeviceCount(ref int speakerCount)
        {
            int retVal = -1;
            try
            {
                int iSpeakerCount;
                retVal = getSpeakerDeviceCount(out iSpeakerCount);
                if (retVal != -1)
                {
                    speakerCount = iSpeakerCount;
                }
                else
                {
                    Log.Write("[FarEndControlLib::GetSpeakerDeviceCount] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::GetSpeakerDeviceCount] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;
        }

        /// <summary>
        /// Copies the id, PID and name only together and only on success, the same as GetCameraInfo
        /// does.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int GetSpeakerInfo(int nIndex, ref int device, ref string speakerName, ref int devicePID)
        {
            int retVal = -1;
            try
            {
                int iDevice, iDevicePID;
                string sSpeakerName;
                retVal = getSpeakerInfo(nIndex, out iDevice, out sSpeakerName, out iDevicePID);
                if (retVal != -1)
                {
                    device = iDevice;
                    devicePID = iDevicePID;
                    speakerName = sSpeakerName;
                }
                else
                {
                    Log.Write("[FarEndControlLib::GetSpeakerInfo] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::GetSpeakerInfo] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;
        }

        /// <summary>
        /// The status is exchanged as an int and keyed by PID. The local's starting value is
        /// overwritten by the native out parameter, and farEndControl is assigned only on success.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int GetCurrentFarEndControlStatus(int nDevicePID, ref int farEndControl)
        {
            int retVal = -1;
            try
            {
                int iFarEndControl = 1;
                retVal = getCurrentFarEndControlStatus(nDevicePID, out iFarEndControl);
                if (retVal != -1)
                {
                    farEndControl = iFarEndControl;
                }
                else
                {
                    Log.Write("[FarEndControlLib::GetCurrentFarEndControlStatus] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::GetCurrentFarEndControlStatus] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;
        }

        /// <summary>
        /// farEndControl is passed by value, so the returned status is the only sign of whether the
        /// native side accepted it.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int SetCurrentFarEndControlStatus(int nDevicePID, int farEndControl)
        {
            int retVal = -1;
            try
            {
                retVal = setCurrentFarEndControlStatus(nDevicePID, farEndControl);
                if (retVal == -1)
                {
                    Log.Write("[FarEndControlLib::GetCurrentFarEndControlStatus] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::GetCurrentFarEndControlStatus] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;
        }

        /// <summary>
        /// Takes no device or PID argument, so nothing here ties the reset to a particular camera.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int ResetDevice()
        {
            int retVal = -1;
            try
            {
                retVal = resetdevice();
                if (retVal == -1)
                {
                    Log.Write("[FarEndControlLib::ResetDevice] - Something went wrong...", Log.LOGTYPE.Warn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("[FarEndControlLib::ResetDevice] - " + ex.Message, Log.LOGTYPE.Error);
            }
            return retVal;
        }

        #region Utilities
        //Get camera name by deviceId
        public static bool GetCameraInfoById(int deviceId, ref string name, ref int pid)
        {
            // Scans indices 0 to count minus one and returns true at the first camera whose id
            // equals deviceId, with that camera's name and PID left in the refs. Every successful
            // GetCameraInfo writes name and pid, so after a false result they may hold the last
            // camera read. Example: with ids 5, 7 and 9, deviceId 7 stops at index 1. deviceId 8
            // reads all three, returns false and leaves id 9's name and pid.
            int retVal = 0;
            int CameraCount = 0;
            retVal = GetCameraDeviceCount(ref CameraCount);
            // A failed count call or a count of zero returns false without any info calls. An
            // index whose info call fails is skipped and the scan goes on.
            if (retVal != -1 && CameraCount > 0)
            {
                for (int i = 0; i < CameraCount; i++)
                {
                    int devId = 0;
                    retVal = GetCameraInfo(i, ref devId, ref name, ref pid);
                    if (retVal != -1 && deviceId == devId)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the same scan as GetCameraInfoById over speaker indices. When no id matches, name
        /// and pid are affected in the same way.
        /// </summary>
        public static bool GetSpeakerInfoById(int deviceId, ref string name, ref int pid)
        {
            int retVal = 0;
            int SpeakerCount = 0;
            retVal = GetSpeakerDeviceCount(ref SpeakerCount);
            if (retVal != -1 && SpeakerCount > 0)
            {
                for (int i = 0; i < SpeakerCount; i++)
                {
                    int devId = 0;
                    retVal = GetSpeakerInfo(i, ref devId, ref name, ref pid);
                    if (retVal != -1 && deviceId == devId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion
    }
}
