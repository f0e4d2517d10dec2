/*
 * Defines integer type codes grouped by numeric range, so each family has its own block: 0 to 11,
 * 100 and 101, 103 to 109, 200 to 204, 300 to 302, and 2001 and 2002. Every value is distinct, so
 * one int identifies exactly one kind.
 */
using System.IO.Ports;

namespace com.garlavia.rsm.sensor
{
	static class SensorTypes
    {
        internal const int VOLTAGE   = 0;
        internal const int CLOCK     = 1;
        internal const int TEMPERATURE    = 2;
        internal const int LOAD      = 3;
        internal const int FAN       = 4;
        internal const int FLOW      = 5;
        internal const int CONTROL   = 6;
        internal const int LEVEL     = 7;
        internal const int FACTOR    = 8;
        internal const int POWER     = 9;
        internal const int DATA      = 10;
        internal const int SMALLDATA = 11;
        /// <summary>
        /// The string-valued codes start at 100, clear of the 0 to 11 block above.
        /// </summary>
        internal const int STRING       = 100;
        internal const int NAMED_STRING = 101;

        internal const int HDD_IO = 103;
        internal const int HDD_IO_PERCENT = 104;
        internal const int HDD_SMART_VALUE = 105;
        internal const int HDD_SMART_WORST = 106;
        internal const int HDD_SMART_DATA = 107;
        internal const int HDD_SMART_STATUS = 108;
        internal const int HDD_SMART_THRESHOLD = 109;

        internal const int BATTERY_STATUS = 200;
        internal const int BATTERY_LIFE_TIME = 201;
        internal const int BATTERY_LIFE_PERCENT = 202;
        internal const int BATTERY_LIFE_REMAINING = 203;
        internal const int BATTERY_POWER_LINE_STATUS = 204;


        internal const int PROCESS_NAME = 300;
        internal const int PROCESS_RAM = 301;
        internal const int PROCESS_CPU = 302;

        /// <summary>
        /// The network codes start at 2001, far above every other block.
        /// </summary>
        internal const int NETWORK_DOWNLOAD = 2001;
        internal const int NETWORK_UPLOAD = 2002;
    }
}
