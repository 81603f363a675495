/*
 * Holds one device's identity, zoom range and two capability flags, and the full constructor works
 * out both flags from the product ID. SupportRemoteToggle comes from a fixed list of PIDs and
 * SupportFEC from a PID threshold, and the result is then logged. SetZoomRange fills the zoom
 * limits separately, after construction.
 */
namespace ucplugin.devicemanager
{
    using ucplugin.logging;
    using ucplugin.lync;

    public class Device
    {
        /// <summary>
        /// These are the known PIDs. Seven of them are listed in the constructor's switch to enable
        /// remote toggle, and OrbitAliPID2 is also the lower bound for SupportFEC.
        /// </summary>
        public const int OrbitAliPID = 2116;
        public const int OrbitAliPID2 = 2103;
        public const int ColossuswithMicPID = 2117;
        public const int ColossusPID = 2120;
        public const int Colossus2PID = 2136;
        public const int Colossus2RefreshPID = 2158;
        public const int AstraPID = 2131;
        public const int Astra2PID = 2143;
        public const int MarinerPID = 2123;

        public string DeviceName { get; set; }

        public string DeviceKeyword { get; private set; }

        public int DeviceId { get; set; }

        public int DevicePID { get; set; }

        public int ZMin { get; set; }

        public int ZMax { get; set; }

        public int ZStep { get; set; }

        public int ZDefault { get; set; }

        public int ZPos { get; set; }

        public bool SupportRemoteToggle { get; set; }

        public bool SupportFEC { get; set; }

        /// <summary>
        /// Leaves both flags false, every number zero and both strings null.
        /// </summary>
        public Device()
        {
        }

        public Device(int deviceId, int devicePid, string deviceName, string deviceKeyword = "")
        {
            this.DeviceId = deviceId;
            this.DevicePID = devicePid;
            this.DeviceName = deviceName;
            this.DeviceKeyword = deviceKeyword;

            switch (devicePid)
            {
                case ColossuswithMicPID:
                case ColossusPID:
                case MarinerPID:
                case AstraPID:
                case Colossus2PID:
                case Astra2PID:
                case Colossus2RefreshPID:
                    this.SupportRemoteToggle = true;
                    break;
                default:
                    this.SupportRemoteToggle = false;
                    break;
            }
            // Example: PID 2116 (OrbitAliPID) gets SupportFEC but not SupportRemoteToggle, 2120
            // gets both, and 2100 gets neither. Below 2103, SupportFEC keeps its default of false.
            if (devicePid >= OrbitAliPID2)
            {
                this.SupportFEC = true;
            }

            Log.Write(string.Format("[Device]: Id:{0} Pid:{1} Name:{2} SupportToggle:{3} SupportFEC:{4}", deviceId.ToString(), devicePid.ToString(), deviceName, this.SupportRemoteToggle.ToString(), this.SupportFEC.ToString()), Log.LOGTYPE.Info);
        }

        /// <summary>
        /// Only stores the four values. Nothing here checks that min ≤ def ≤ max or that step is
        /// positive, and ZPos is left unchanged.
        /// </summary>
        internal void SetZoomRange(int min, int max, int step, int def)
        {
            ZMin = min;
            ZMax = max;
            ZStep = step;
            ZDefault = def;
            Log.Write("[SetZoomRange] for " + DeviceId + " " + DeviceName, Log.LOGTYPE.Info);
        }

        public bool IsOrbitAli()
        {
            return DevicePID == OrbitAliPID || DevicePID == OrbitAliPID2;
        }
    }
}
