using System;

namespace ucplugin.lync
{
    public enum MoveType
    {
        Unknown,
        Start,
        Stop
    }

    /// <summary>
    /// The numbers are the movement types that the camera library takes.
    /// </summary>
    public enum CameraPTZType
    {
        PanLeft = 0,
        PanRight = 1,
        TiltUp = 2,
        TiltDown = 3,
        ZoomIn = 4,
        ZoomOut = 5,
        ResetPanTilt = 6
    }

    /// <summary>
    /// The PTZ members keep CameraPTZType's numbers, since LyncPluginManager casts one to the other.
    /// </summary>
    public enum ContextDataType
    {
        PanLeft = CameraPTZType.PanLeft,
        PanRight = CameraPTZType.PanRight,
        TiltUp = CameraPTZType.TiltUp,
        TiltDown = CameraPTZType.TiltDown,
        ZoomIn = CameraPTZType.ZoomIn,
        ZoomOut = CameraPTZType.ZoomOut,
        AllowFEC = 10,
        SupportsFEC,
        GoodBye,
        Handshake,
        AckHandshake,
        ResendInitialContext
    }

    public enum PTZSource
    {
        PTZSource_Local,
        PTZSource_Remote
    }

    /// <summary>
    /// The camera's far-end events, as the device reports them in the event's low byte.
    /// </summary>
    public enum HID_FAREND
    {
        HID_FAREND_PANLEFT = 1,
        HID_FAREND_PANRIGHT = 2,
        HID_FAREND_TILTUP = 3,
        HID_FAREND_TILTDOWN = 4,
        HID_FAREND_ZOOMIN = 5,
        HID_FAREND_ZOOMOUT = 6,
        HID_FAREND_STOP = 7,
        HID_FAREND_LOCAL = 8,
        HID_FAREND_REMOTE = 9,
        HID_FAREND_LOCALREMOTE_SWITCH = 10
    }

    public enum DeviceState
    {
        DeviceAdded,
        DeviceRemoved
    }

    public enum LyncClientState
    {
        None,
        SignedIn,
        SignOut,
        Exited
    }

    public class PTZUpdateRequestEventArgs : EventArgs
    {
        public PTZUpdateRequestEventArgs(CameraPTZType type, MoveType moveType, PTZSource source)
        {
            Type = type;
            MoveType = moveType;
            PTZSource = source;
        }

        public CameraPTZType Type { get; private set; }

        public MoveType MoveType { get; private set; }

        public PTZSource PTZSource { get; private set; }
    }

    public class ClientStateEventArgs : EventArgs
    {
        public ClientStateEventArgs(LyncClientState state)
        {
            State = state;
        }

        public LyncClientState State { get; private set; }
    }
}
