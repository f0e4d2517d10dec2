/*
 * Collects SMART attributes and the failure-prediction status of one physical disk through WMI.
 * Each attribute is published as a child hardware item with value, worst, data and status sensors,
 * plus a threshold sensor when one is found. The constructor resolves the disk's PNP device ID
 * from Win32_DiskDrive. Update starts a background refresh on its first call and again once 60000
 * ms have passed since the last start, and returns early while a refresh is running. The refresh
 * reads four WMI classes in turn, creating an item the first time an attribute ID appears and
 * writing new values into existing ones. New items register as hardware at once, but their four
 * main sensors wait in newItems until Update adds them after the thread ends; the status and
 * threshold sensors are added from the refresh thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using com.garlavia.rsm.service;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace com.garlavia.rsm.sensor.hardware
{
    class HardwareHddSmart : IRsmHardware
    {
        private int id;
        private IRsmHardware parent;
        private SensorServer server;
        private string name;
        private string identifier;
        /// <summary>
        /// The WQL-escaped PNP device ID with "_0" appended, compared with InstanceName in every
        /// query. It stays null when the parent's index does not parse or no disk matches, and then
        /// a refresh reads nothing.
        /// </summary>
        private String diskId;
        private const int UPDATE_DELAY = 60000;
        /// <summary>
        /// Created by the first refresh that gets a FailurePredictStatus result.
        /// </summary>
        private SensorString smartStatus = null;
        /// <summary>
        /// Items created by the current refresh whose value, worst, data and status sensors have
        /// not yet been added to the server; Update drains it.
        /// </summary>
        private Dictionary<int, HardwareHddSmartItem> newItems = new Dictionary<int, HardwareHddSmartItem>();
        /// <summary>
        /// Every item created so far, keyed by attribute ID. The refresh thread is its only writer
        /// and takes the lock when adding, so that RemoveSensors can iterate it under the same
        /// lock.
        /// </summary>
        private Dictionary<int, HardwareHddSmartItem> items = new Dictionary<int, HardwareHddSmartItem>();
        private int type = 104;
        /// <summary>
        /// Non-null from SetSensors until the finally block of RealSetSensors; Update waits on it.
        /// </summary>
        private Thread thread = null;
        private const string OK = "Ok";
        private const string BAD = "Bad";
        internal long checkId = long.MinValue;

        Stopwatch stopwatch = new Stopwatch();

        internal HardwareHddSmart(IRsmHardware parent, SensorServer server)
        {
            this.parent = parent;
            this.server = server;

            this.name = "SMART Data";
            this.identifier = parent.Identifier + "/smart";
            // A parent of "/hdd/0" gives the index "0".
            string index = parent.Identifier.Split('/')[2];
            int diskIndex;
            if (!int.TryParse(index, out diskIndex))
            {
                return;
            }
            // Only the first matching Win32_DiskDrive is used; any further results are ignored.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT PNPDeviceID FROM Win32_DiskDrive WHERE Index=" + diskIndex))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementObject queryObj in results)
                {
                    // Backslashes and double quotes are escaped because the ID is later placed
                    // inside a double-quoted WQL string, so a device ID of a\b becomes a\\b_0.
                    this.diskId = ((string)queryObj.GetPropertyValue("PNPDeviceID")).Replace("\\", "\\\\").Replace("\"", "\\\"") + "_0";
                    break;
                }
            }
        }

        #region IRsmHardware members
        public int Id { get { return id; } set { id = value; } }

        public string Identifier { get { return identifier; } }

        public string Name { get { return name; } set { throw new Exception("\"Set name\" not implemented."); } }

        public string Parent { get { return parent.Identifier; } }

        public int Type { get { return type; } }
        #endregion

        /// <summary>
        /// Removes every attribute item and its sensors, and the status sensor, from the server.
        /// </summary>
        internal void RemoveSensors()
        {
            // The refresh thread adds to items under the same lock.
            lock (items)
            {
                foreach (var x in items)
                {
                    x.Value.RemoveSensors();
                    server.HardwareRemoved(x.Value);
                }
            }
            server.SensorRemoved(smartStatus);
        }

        internal void SetSensors()
        {
            // The field is cleared unconditionally at the end of the refresh. Only one refresh
            // runs at a time, because Update starts one only when thread is null.
            this.thread = new Thread(RealSetSensors);
            this.thread.Start();
        }

        internal void RealSetSensors()
        {
            // Without a disk ID no query can be formed, so nothing is read.
            if (this.diskId == null)
            {
                return;
            }

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher();
                // This scope is the WMI namespace that holds the MSStorageDriver classes. Each
                // section below sets its own query and has its own try, so a failure in one
                // section does not stop the others.
                searcher.Scope = new ManagementScope("\\root\\wmi");

                // Use MSStorageDriver_ATAPISmartData for SMART management attributes
                try
                {
                    searcher.Query = new ObjectQuery("SELECT * FROM MSStorageDriver_ATAPISmartData WHERE InstanceName like \"" + this.diskId + "\"");
                    foreach (ManagementObject sd in searcher.Get())
                    {
                        foreach (PropertyData data in sd.Properties)
                        {
                            // Only the eight properties known to GetSmartId are kept. They are
                            // stored under IDs 1000 to 1007, which lie above every one-byte ID
                            // read from the vendor tables below.
                            int smartId = GetSmartId(data.Name);
                            if (smartId == -1) // Not a recognised management property
                            {
                                continue;
                            }
                            HardwareHddSmartItem hhsi;
                            // On first sighting the item registers itself as hardware at once, and
                            // its sensors wait in newItems for Update; the lock matches the one in
                            // RemoveSensors.
                            if (!items.TryGetValue(smartId, out hhsi))
                            {
                                hhsi = new HardwareHddSmartItem(this, server, smartId);
                                newItems.Add(smartId, hhsi);
                                lock (items) items.Add(smartId, hhsi);
                            }
                            // The value goes through its string form, so a null or non-integer
                            // value throws and ends this section; items already handled keep their
                            // new values.
                            hhsi.value.SetInt(int.Parse(data.Value.ToString()));
                        }
                        // Only the first returned object is read.
                        break;

                    }
                }
                catch (Exception e)
                {
                    Logger.Log(e.StackTrace);
                }

                // Use MSStorageDriver_FailurePredictStatus for SMART status
                try
                {
                    searcher.Query = new ObjectQuery("Select * from MSStorageDriver_FailurePredictStatus WHERE InstanceName like \"" + diskId + "\"");
                    foreach (ManagementObject sd in searcher.Get())
                    {
                        // The status sensor is created once and, unlike the attribute sensors, is
                        // added to the server directly from this thread.
                        if (this.smartStatus == null)
                        {
                            smartStatus = new SensorString(Identifier + "/status", this.name + "Smart Status", 108, Identifier);
                            server.SensorAdded(smartStatus);
                        }
                        // A PredictFailure of false reports "Ok", and true reports "Bad".
                        this.smartStatus.SetString(!(bool)sd.Properties["PredictFailure"].Value ? OK : BAD);
                        break;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(e.StackTrace);
                }

                // Use MSStorageDriver_FailurePredictData for SMART data
                try
                {
                    searcher.Query = new ObjectQuery("Select * from MSStorageDriver_FailurePredictData WHERE InstanceName like \"" + diskId + "\"");
                    foreach (ManagementObject sd in searcher.Get())
                    {
                        // The table is read as 30 entries of 12 bytes starting at byte 2. For
                        // entry i the code reads the ID at i*12+2, a flag byte at +4, value at +5,
                        // worst at +6 and a four-byte data field from +7, so for i = 1 it reads
                        // bytes 14, 16, 17, 18 and 19 to 22.
                        Byte[] bytes = (Byte[])sd.Properties["VendorSpecific"].Value;
                        for (int i = 0; i < 30; i++)
                        {
                            // Each entry has its own try, so an array too short for an entry logs
                            // an error for that entry and the loop goes on.
                            try
                            {
                                int smartId = bytes[i * 12 + 2];
                                // Bit 0 of the flag byte selects the "Bad" status below.
                                bool failing = ((bytes[i * 12 + 4] & 0x1) == 0x1);
                                int value = bytes[i * 12 + 5];
                                int worst = bytes[i * 12 + 6];
                                // BitConverter reads the four bytes in the machine's byte order.
                                int data = BitConverter.ToInt32(bytes, i * 12 + 7);

                                // ID 0 marks a slot to skip; it is tested only after the reads
                                // above, which still run for it.
                                if (smartId == 0)
                                {
                                    continue;
                                }
                                HardwareHddSmartItem hhsi;
                                if (!items.TryGetValue(smartId, out hhsi))
                                {
                                    hhsi = new HardwareHddSmartItem(this, server, smartId);
                                    newItems.Add(smartId, hhsi);
                                    lock (items) items.Add(smartId, hhsi);
                                }
                                // Values are written even into items created in this pass, before
                                // their sensors have been added to the server.
                                hhsi.value.SetInt(value);
                                hhsi.worst.SetInt(worst);
                                hhsi.data.SetInt(data);
                                hhsi.status.SetString(!failing ? OK : BAD);
                            }
                            catch (Exception e)
                            {
                                Logger.Log(e.Message + "\n" + e.StackTrace);
                            }
                        }
                        break;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(e.StackTrace);
                }

                // Use MSStorageDriver_FailurePredictThresholds for SMART failure thresholds 
                try
                {
                    searcher.Query = new ObjectQuery("Select * from MSStorageDriver_FailurePredictThresholds WHERE InstanceName like \"" + diskId + "\"");
                    foreach (ManagementObject sd in searcher.Get())
                    {
                        Byte[] bytes = (Byte[])sd.Properties["VendorSpecific"].Value;
                        for (int i = 0; i < 30; i++)
                        {
                            try
                            {
                                // Same 30-entry layout; in this table the threshold is the byte
                                // right after the ID.
                                int smartId = bytes[i * 12 + 2];
                                int threshold = bytes[i * 12 + 3];

                                if (smartId == 0)
                                {
                                    continue;
                                }
                                HardwareHddSmartItem hhsi;
                                // A threshold whose ID has no item from the data table is ignored.
                                if (items.TryGetValue(smartId, out hhsi)) // Modify an existing SMART attribute
                                {
                                    // Creates and adds the threshold sensor on the first pass that
                                    // finds one; later passes only update its value.
                                    hhsi.SetTresholdIfNotExists(this, server, smartId);
                                    hhsi.threshold.SetInt(threshold);
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Log(e.Message + "\n" + e.StackTrace);
                            }
                        }
                        break;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(e.StackTrace);
                }
            }
            finally
            {
                // Cleared after success or failure, so that Update can publish newItems and
                // schedule the next refresh.
                thread = null;
            }
        }

        void IRsmHardware.Update()
        {
            // While a refresh runs, newItems may still be growing, so it is neither read nor
            // cleared.
            if (this.thread != null)
            {
                return;
            }
            if (newItems.Count > 0)
            {
                foreach (var x in newItems)
                {
                    // Adds the item's value, worst, data and status sensors; the item's hardware
                    // entry was already added by its constructor.
                    x.Value.addSensors();
                }
                newItems.Clear();
            }
            // The first call starts a refresh at once. Later calls start one only after 60000 ms
            // since the last start, and this check runs only after newItems has been drained.
            if (!stopwatch.IsRunning || stopwatch.ElapsedMilliseconds >= UPDATE_DELAY)
            {
                SetSensors();
                stopwatch.Restart();
            }
        }

        /// <summary>
        /// Maps an ATAPISmartData property name to a code of 1000 or more, so "TotalTime" gives
        /// 1007; any other name gives -1, which the caller skips.
        /// </summary>
        private static int GetSmartId(String name)
        {
            switch (name)
            {
                case "ErrorLogCapability":
                    return 1000;
                case "ExtendedPollTimeInMinutes":
                    return 1001;
                case "OfflineCollectCapability":
                    return 1002;
                case "OfflineCollectionStatus":
                    return 1003;
                case "SelfTestStatus":
                    return 1004;
                case "ShortPollTimeInMinutes":
                    return 1005;
                case "SmartCapability":
                    return 1006;
                case "TotalTime":
                    return 1007;
            }
            return -1;
        }

        /// <summary>
        /// Display name for a vendor attribute ID or one of the 1000+ codes. An unlisted ID such as
        /// 14 gives "Unknown (14)". Several IDs share a name, so the name alone does not identify
        /// an attribute.
        /// </summary>
        private static string GetName(int v)
        {
            switch (v)
            {
                case 0x00: return "Invalid";
                case 0x01: return "Raw read error rate";
                case 0x02: return "Throughput performance";
                case 0x03: return "Spinup time";
                case 0x04: return "Start/Stop count";
                case 0x05: return "Reallocated sector count";
                case 0x06: return "Read channel margin";
                case 0x07: return "Seek error rate";
                case 0x08: return "Seek timer performance";
                case 0x09: return "Power-on hours count";
                case 0x0A: return "Spinup retry count";
                case 0x0B: return "Calibration retry count";
                case 0x0C: return "Power cycle count";
                case 0x0D: return "Soft read error rate";
                case 0x64: return "Erase/Program Cycles";
                case 0x67: return "Translation Table Rebuild";          // According to ACS-3, check with vendor
                case 0x6C: return "Unknown (108)";                      // Found on some drives: 6Ch (Unknown Attribute)
                case 0xAA: return "Reserved Block Count";
                case 0xAB: return "Program Fail Count";
                case 0xAC: return "Erase Fail Count";
                case 0xAD: return "Wear Leveller Worst Case Erase Count";
                case 0xAE: return "Unexpected Power Loss";
                case 0xAF: return "Program Fail Count";                 // Some drives seem to have 175 (AFh) and 171 (ABh)
                case 0xB0: return "Erase Fail Count";
                case 0xB1: return "Wear Leveling Count";
                case 0xB2: return "Used Reserved Block Count";
                case 0xB3: return "Used Reserved Block Count";          // 179 (B3h) usually replaces B2h, but Windows uses B2h
                case 0xB4: return "Unused Reserved Block Count";
                case 0xB5: return "Program Fail Count";                 // 171 (ABh) replaced with 181 (B5h)
                case 0xB6: return "Erase Fail Count";                   // 172 (ACh) replaced with 182 (B6h)
                case 0xB7: return "SATA Downshifts";
                case 0xB8: return "End-to-End error";
                case 0xB9: return "Head Stability";
                case 0xBA: return "Induced Op-Vibration Detection";
                case 0xBB: return "Reported Uncorrectable Errors";
                case 0xBC: return "Command Timeout";
                case 0xBD: return "High Fly Writes";
                case 0xBE: return "Airflow Temperature";
                case 0xBF: return "G-sense error rate";
                case 0xC0: return "Power-off retract count";
                case 0xC1: return "Load/Unload cycle count";
                case 0xC2: return "HDD temperature";
                case 0xC3: return "Hardware ECC recovered";
                case 0xC4: return "Reallocation count";
                case 0xC5: return "Current pending sector count";
                case 0xC6: return "Offline scan uncorrectable count";
                case 0xC7: return "UDMA CRC error rate";
                case 0xC8: return "Write error rate";
                case 0xC9: return "Soft read error rate";               // According to ACS-4, check with vendor
                case 0xCA: return "Data Address Mark errors";
                case 0xCB: return "Run out cancel";
                case 0xCC: return "Soft ECC correction";
                case 0xCD: return "Thermal asperity rate (TAR)";
                case 0xCE: return "Flying height";
                case 0xCF: return "Spin high current";
                case 0xD0: return "Spin buzz";
                case 0xD1: return "Offline seek performance";
                case 0xDC: return "Disk shift";
                case 0xDD: return "G-sense error rate";
                case 0xDE: return "Loaded hours";
                case 0xDF: return "Load/unload retry count";
                case 0xE0: return "Load friction";
                case 0xE1: return "Load/Unload cycle count";
                case 0xE2: return "Load-in time";
                case 0xE3: return "Torque amplification count";
                case 0xE4: return "Power-off retract count";
                case 0xE6: return "GMR head amplitude";
                case 0xE7: return "Temperature";                        // Found on SF SSDs
                case 0xE8: return "Available Reserved Space";
                case 0xE9: return "Media Wearout Indicator";            // According to ACS-4, check with vendor
                case 0xF0: return "Head flying hours";
                case 0xF1: return "Total LBAs Written";
                case 0xF2: return "Total LBAs Read";
                case 0xFA: return "Read error retry rate";

                // In-house codes, 1000+.
                case 1000: return "Error Log Capability";
                case 1001: return "Extended Poll Time In Minutes";
                case 1002: return "Offline Collect Capability";
                case 1003: return "Offline Collection Status";
                case 1004: return "Self Test Status";
                case 1005: return "Short Poll Time In Minutes";
                case 1006: return "Smart Capability";
                case 1007: return "Total Time";

                default: return "Unknown (" + v + ")";
            }
        }

        /// <summary>
        /// Identifier segment for an attribute ID. IDs that share a name in GetName get numbered
        /// suffixes here, so 0xAB, 0xAF and 0xB5 give programfailcount1, programfailcount2 and
        /// programfailcount3. Codes 1000 and up have no case and fall to the default, so 1007 gives
        /// the item path "/hdd/0/smart/1007".
        /// </summary>
        private static string GetIdString(int v)
        {
            switch (v)
            {
                case 0x00: return "invalid";
                case 0x01: return "rawreaderrorrate";
                case 0x02: return "throughputperformance";
                case 0x03: return "spinuptime";
                case 0x04: return "startstopcount";
                case 0x05: return "reallocatedsectorcount";
                case 0x06: return "readchannelmargin";
                case 0x07: return "seekerrorrate";
                case 0x08: return "seektimerperformance";
                case 0x09: return "poweronhourscount";
                case 0x0A: return "spinupretrycount";
                case 0x0B: return "calibrationretrycount";
                case 0x0C: return "powercyclecount";
                case 0x0D: return "softreaderrorrate1";
                case 0x64: return "eraseprogramcycles";
                case 0x67: return "translationtablerebuild";          // According to ACS-3, check with vendor
                case 0x6C: return "unknown(108)";                      // Found on some drives: 6Ch (Unknown Attribute)
                case 0xAA: return "reservedblockcount";
                case 0xAB: return "programfailcount1";
                case 0xAC: return "erasefailcount1";
                case 0xAD: return "wearlevellerworstcaseerasecount";
                case 0xAE: return "unexpectedpowerloss";
                case 0xAF: return "programfailcount2";                 // Some drives seem to have 175 (AFh) and 171 (ABh)
                case 0xB0: return "erasefailcount2";
                case 0xB1: return "wearlevelingcount";
                case 0xB2: return "usedreservedblockcount1";
                case 0xB3: return "usedreservedblockcount2";
                case 0xB4: return "unusedreservedblockcount";
                case 0xB5: return "programfailcount3";
                case 0xB6: return "erasefailcount3";
                case 0xB7: return "satadownshifts";
                case 0xB8: return "endtoenderror";
                case 0xB9: return "headstability";
                case 0xBA: return "inducedopvibrationdetection";
                case 0xBB: return "reporteduncorrectableerrors";
                case 0xBC: return "commandtimeout";
                case 0xBD: return "highflywrites";
                case 0xBE: return "airflowtemperature";
                case 0xBF: return "gsenseerrorrate1";
                case 0xC0: return "poweroffretractcount1";
                case 0xC1: return "loadunloadcyclecount1";
                case 0xC2: return "hddtemperature";
                case 0xC3: return "hardwareeccrecovered";
                case 0xC4: return "reallocationcount";
                case 0xC5: return "currentpendingsectorcount";
                case 0xC6: return "offlinescanuncorrectablecount";
                case 0xC7: return "udmacrcerrorrate";
                case 0xC8: return "writeerrorrate";
                case 0xC9: return "softreaderrorrate2";               // According to ACS-4, check with vendor
                case 0xCA: return "dataaddressmarkerrors";
                case 0xCB: return "runoutcancel";
                case 0xCC: return "softecccorrection";
                case 0xCD: return "thermalasperityrate(tar)";
                case 0xCE: return "flyingheight";
                case 0xCF: return "spinhighcurrent";
                case 0xD0: return "spinbuzz";
                case 0xD1: return "offlineseekperformance";
                case 0xDC: return "diskshift";
                case 0xDD: return "gsenseerrorrate2";
                case 0xDE: return "loadedhours";
                case 0xDF: return "loadunloadretrycount";
                case 0xE0: return "loadfriction";
                case 0xE1: return "loadunloadcyclecount2";
                case 0xE2: return "loadintime";
                case 0xE3: return "torqueamplificationcount";
                case 0xE4: return "poweroffretractcount2";
                case 0xE6: return "gmrheadamplitude";
                case 0xE7: return "temperature";                        // Found on SF SSDs
                case 0xE8: return "availablereservedspace";
                case 0xE9: return "mediawearoutindicator";            // According to ACS-4, check with vendor
                case 0xF0: return "headflyinghours";
                case 0xF1: return "totallbaswritten";
                case 0xF2: return "totallbasread";
                case 0xFA: return "readerrorretryrate";
                default: return v.ToString();
            }
        }

        /// <summary>
        /// One SMART attribute. It registers itself as hardware when constructed and creates four
        /// sensors that reach the server only through addSensors. The threshold sensor is created
        /// later, and only if a threshold is found.
        /// </summary>
        private class HardwareHddSmartItem : IRsmHardware
        {
            private int id;
            private IRsmHardware parent;
            private SensorServer server;
            private string name;
            private string longName;
            private string identifier;

            internal SensorInt value;
            internal SensorInt worst;
            internal SensorInt data;
            internal SensorString status;
            internal SensorInt threshold;

            internal HardwareHddSmartItem(HardwareHddSmart parent, SensorServer server, int smartId)
            {
                String idString = GetIdString(smartId);
                String name = GetName(smartId);
                this.parent = parent;
                this.server = server;
                this.name = name;
                this.longName = parent.parent.Name + " " + name;
                // With the parent "/hdd/0/smart" and ID 0xC2, the identifier is
                // "/hdd/0/smart/hddtemperature", and the value sensor is
                // "/hdd/0/smart/hddtemperature/value".
                this.identifier = parent.Identifier + "/" + idString;

                // Runs on the refresh thread, before the item's sensors exist.
                server.HardwareAdded(this);

                this.value = new SensorInt(identifier + "/value", this.name + " value", 105, Identifier);
                this.worst = new SensorInt(identifier + "/worst", this.name + " worst", 106, Identifier);
                this.data = new SensorInt(identifier + "/data", this.name + " data", 107, Identifier);
                this.status = new SensorString(identifier + "/status", this.name + " status", 108, Identifier);
            }

            internal void addSensors()
            {
                server.SensorAdded(value);
                server.SensorAdded(worst);
                server.SensorAdded(data);
                server.SensorAdded(status);
            }

            // SMART threshold for this attribute may not be available
            internal void SetTresholdIfNotExists(IRsmHardware parent, SensorServer server, int smartId)
            {
                // A non-null threshold means the sensor was already created and added, so the
                // calls from later refreshes do nothing.
                if (this.threshold != null)
                {
                    return;
                }

                String idString = GetIdString(smartId);
                String name = GetName(smartId);

                this.threshold = new SensorInt(identifier + "/threshold", this.name + " threshold", 109, Identifier);

                // Unlike the other four sensors, this one is added to the server as soon as it is
                // created.
                server.SensorAdded(threshold);
            }

            #region IRsmHardware members
            public int Id { get { return id; } set { id = value; } }

            public string Identifier { get { return identifier; } }

            public string Name { get { return name; } set { throw new Exception("\"Set name\" not implemented."); } }

            public string Parent { get { return parent.Identifier; } }

            private int type = 105;
            public int Type { get { return type; } }
            #endregion

            internal void RemoveSensors()
            {
                server.SensorRemoved(data);
                server.SensorRemoved(status);
                server.SensorRemoved(value);
                server.SensorRemoved(worst);
                // The threshold sensor is removed only if it was ever created.
                if (this.threshold != null)
                {
                    server.SensorRemoved(threshold);
                }
            }

            void IRsmHardware.Update()
            {
                // Nothing is polled here; every value is pushed by the parent's refresh thread.
                return;
            }
        }
    }
}
