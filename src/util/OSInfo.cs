/*
 * Reports whether Windows is 64-bit, read from Environment.Is64BitOperatingSystem.
 */
using System;

namespace ucplugin
{
    public static class OSInfo
    {
        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
