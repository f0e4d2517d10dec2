using System;

namespace com.garlavia.rsm.sensor
{
    static class OsInfo
    {
        internal static string GetOSVersion()
        {
            return Environment.OSVersion.ToString();
        }

        /// <summary>
        /// Windows 5.x is XP, 6.0 Vista, 6.1 Seven and anything later 10; any other system is a
        /// plain COMPUTER.
        /// </summary>
        internal static int GetOSVersionType()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT || os.Version.Major < 5)
            {
                return HardwareTypes.COMPUTER;
            }
            if (os.Version.Major == 5)
            {
                return HardwareTypes.COMPUTER_WIN_XP;
            }
            if (os.Version.Major == 6 && os.Version.Minor == 0)
            {
                return HardwareTypes.COMPUTER_WIN_VISTA;
            }
            if (os.Version.Major == 6 && os.Version.Minor == 1)
            {
                return HardwareTypes.COMPUTER_WIN_SEVEN;
            }
            return HardwareTypes.COMPUTER_WIN_10;
        }
    }
}
