/*
 * Defines the integer codes that tag each hardware node and sensor with its kind, in separate
 * numeric ranges: small values for physical devices, 100 to 117 for process, network, disk and
 * drive nodes, 200 for the battery, 1024 onward for the computer and its Windows versions, and
 * 2000 onward for network adapter kinds. NetworkInterfaceTypeToType folds the framework's many
 * NetworkInterfaceType values into the seven NETWORK_* codes.
 */
using System.Linq;

namespace com.garlavia.rsm.sensor
{
    static class HardwareTypes
    {
        /// <summary>
        /// Hardware types (must be different from another)
        /// </summary>
        internal const int MAINBOARD = 0;
        internal const int SUPERIO = 1;
        internal const int CPU = 2;
        internal const int RAM = 3;
        internal const int GPUNVIDIA = 4;
        internal const int GPUATI = 5;
        internal const int TBALANCER = 6;
        internal const int HEATMASTER = 7;
        internal const int HDD = 8;

        /// <summary>
        /// General start + specifics types
        /// </summary>
        internal const int COMPUTER = 1024;
        /// <summary>
        /// COMPUTER is the base of this range, and each specific Windows code is COMPUTER plus an
        /// offset, so 1025 through 1028 follow it.
        /// </summary>
        internal const int COMPUTER_WIN_XP = 1025;
        internal const int COMPUTER_WIN_VISTA = 1026;
        internal const int COMPUTER_WIN_SEVEN = 1027;
        internal const int COMPUTER_WIN_10 = 1028;

        /// <summary>
        /// Hardware types (must be different from another)
        /// </summary>
        internal const int PROCESS = 100;
        internal const int PROCESS_ITEM = 101;

        internal const int NETWORK = 102;
        internal const int HDD_IO = 103;
        internal const int HDD_SMART = 104;
        internal const int HDD_SMART_ITEM = 105;

        /// <summary>
        /// Drives General start
        /// </summary>
        internal const int DRIVE = 110;

        /// <summary>
        /// Each drive kind is DRIVE plus an offset from 1 to 7, giving 111 through 117.
        /// </summary>
        internal const int DRIVE_CDROM = 111;
        internal const int DRIVE_FIXED = 112;
        internal const int DRIVE_NETWORK = 113;
        internal const int DRIVE_RAM = 114;
        internal const int DRIVE_REMOVABLE = 115;
        internal const int DRIVE_UNKNOWN = 116;
        internal const int DRIVE_NO_ROOT_DIRECTORY = 117;

        /// <summary>
        /// Battery sensors use BATTERY itself for the charge state and BATTERY plus 1 to 4 for the
        /// others, so 200 through 204 are in use from this value.
        /// </summary>
        internal const int BATTERY = 200;

        ///////////////// NETWORK /////////////////

        internal const int NETWORK_GENERIC = 2000;
        /// <summary>
        /// NETWORK_GENERIC, 2000, is the fallback code, and the specific adapter kinds follow it as
        /// 2001 to 2006.
        /// </summary>
        internal const int NETWORK_ETHERNET = 2001;
        internal const int NETWORK_MODEM = 2002;
        internal const int NETWORK_DSL = 2003;
        internal const int NETWORK_WIFI = 2004;
        internal const int NETWORK_GSM = 2005;
        internal const int NETWORK_TUNNEL = 2006;

        /// <summary>
        /// Maps a framework interface type to one of the NETWORK_* codes, with several framework
        /// values sharing each code; for example, all five Ethernet variants return 2001.
        /// </summary>
        internal static int NetworkInterfaceTypeToType(System.Net.NetworkInformation.NetworkInterfaceType type)
        {
            switch (type)
            {
                case System.Net.NetworkInformation.NetworkInterfaceType.Ethernet:
                case System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx:
                case System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT:
                case System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet:
                case System.Net.NetworkInformation.NetworkInterfaceType.Ethernet3Megabit:
                    return NETWORK_ETHERNET;
                case System.Net.NetworkInformation.NetworkInterfaceType.BasicIsdn:
                case System.Net.NetworkInformation.NetworkInterfaceType.Isdn:
                case System.Net.NetworkInformation.NetworkInterfaceType.GenericModem:
                case System.Net.NetworkInformation.NetworkInterfaceType.PrimaryIsdn:
                // MultiRateSymmetricDsl is grouped with the ISDN and modem types, so it returns
                // NETWORK_MODEM and not NETWORK_DSL.
                case System.Net.NetworkInformation.NetworkInterfaceType.MultiRateSymmetricDsl:
                    return NETWORK_MODEM;
                // Ppp is grouped with the DSL types and returns NETWORK_DSL.
                case System.Net.NetworkInformation.NetworkInterfaceType.Ppp:
                case System.Net.NetworkInformation.NetworkInterfaceType.AsymmetricDsl:
                case System.Net.NetworkInformation.NetworkInterfaceType.RateAdaptDsl:
                case System.Net.NetworkInformation.NetworkInterfaceType.SymmetricDsl:
                case System.Net.NetworkInformation.NetworkInterfaceType.VeryHighSpeedDsl:
                    return NETWORK_DSL;
                case System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211:
                    return NETWORK_WIFI;
                case System.Net.NetworkInformation.NetworkInterfaceType.Tunnel:
                    return NETWORK_TUNNEL;
                // Every type not listed above, such as Loopback or Unknown, falls back to
                // NETWORK_GENERIC.
                default:
                    return NETWORK_GENERIC;
            }

        }
    }
}
