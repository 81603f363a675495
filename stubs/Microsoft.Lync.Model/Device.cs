// Stand-in for the Lync client SDK (Microsoft.Lync.Model.Device) and the client's device settings:
// the camera that the client uses.
using System;

namespace Microsoft.Lync.Model.Device
{
    public class VideoDevice
    {
        public VideoDevice(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ActiveVideoDeviceChangedEventArgs : EventArgs
    {
        public ActiveVideoDeviceChangedEventArgs(VideoDevice device)
        {
            ActiveVideoDevice = device;
        }

        public VideoDevice ActiveVideoDevice { get; private set; }
    }

    public class DeviceManager
    {
        public event EventHandler<ActiveVideoDeviceChangedEventArgs> ActiveVideoDeviceChanged;

        /// <summary>
        /// Null while the client has no camera.
        /// </summary>
        public VideoDevice ActiveVideoDevice { get; private set; }

        /// <summary>
        /// The user picks another camera in the client, or null for none.
        /// </summary>
        public void SetActiveVideoDevice(string name)
        {
            ActiveVideoDevice = name == null ? null : new VideoDevice(name);
            EventHandler<ActiveVideoDeviceChangedEventArgs> handler = ActiveVideoDeviceChanged;
            if (handler != null)
            {
                handler(this, new ActiveVideoDeviceChangedEventArgs(ActiveVideoDevice));
            }
        }
    }
}
