/*
 * Holds integer codes with distinct values 1 through 15, plus a 16-bit mask and a shift width. The
 * struct has no instance fields and serves only as a container for these constants.
 */
using System.Security.Cryptography;

namespace com.garlavia.rsm.service
{
    struct Header
    {
        internal const int BAD_PASSWORD = 1;
        internal const int GOOD_PASSWORD = 2;
        internal const int UPDATE = 3;
        internal const int DICTIONNARY = 4;
        internal const int HARDWARE_ADDED = 5;
        internal const int HARDWARE_REMOVED = 6;
        internal const int SENSOR_ADDED = 7;
        internal const int SENSOR_REMOVED = 8;
        internal const int SET_CONTROLLER = 9;
        internal const int SERVER_ERROR = 10;
        internal const int ACTIVE_SENSORS = 11;
        internal const int REFRESH_DELAY = 12;
        internal const int PROCESS_COUNT = 13;
        internal const int PROCESS_ORDER = 14;
        internal const int TOO_MUCH_CONNECTION = 15;

        /// <summary>
        /// 0xffff keeps the low 16 bits, and shifting by 16 moves a value just past them, so the
        /// two parts never overlap within one int.
        /// </summary>
        internal const int HEADER_SET_CONTROLLER_MASK = 0xffff;
        internal const int HEADER_SET_CONTROLLER_MASK_DECAL = 16;
    }
}
