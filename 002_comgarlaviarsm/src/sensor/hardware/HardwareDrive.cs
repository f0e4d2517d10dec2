/*
 * Tracks the machine's logical drives and, for each drive that is ready, publishes free, used and
 * total space, used and free percentages and the file system format as sensors. When the server
 * calls Update, CheckHardware rescans the drive list, at most once every 5000 ms. Each scan stamps
 * every drive it sees as ready with a new pass number, creates an item for a newly ready drive,
 * and then removes items that did not get the stamp, together with their sensors. Each item
 * registers itself and its sensors with the server when created. Its own Update reads fresh values
 * from DriveInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.garlavia.rsm.service;
using System.IO;
using System.Diagnostics;

namespace com.garlavia.rsm.sensor.hardware
{
    class HardwareDrive : IRsmHardware
    {
        private int id;
        private IRsmHardware parent;
        private SensorServer server;

        /// <summary>
        /// Pass counter for the mark-and-sweep in CheckHardware: each scan increments it, stamps
        /// each tracked drive that is present and ready, and then drops items whose stamp is older.
        /// </summary>
        private long checkId;
        /// <summary>
        /// Keyed by "/drive/" plus the drive root with ':' turned into '-' and '/' into '_', so
        /// "C:\" gives "/drive/C-\"; this key format is used only inside this dictionary and
        /// differs from the item's Identifier.
        /// </summary>
        private Dictionary<string, HardwareDrivetItem> drives = new Dictionary<string, HardwareDrivetItem>();
        /// <summary>
        /// Minimum gap in milliseconds between two rescans, measured by stopwatch from the end of
        /// the previous scan.
        /// </summary>
        private int SLEEP_TIME = 5000;
        Stopwatch stopwatch = new Stopwatch();

        internal HardwareDrive(IRsmHardware parent, SensorServer server)
        {
            this.parent = parent;
            this.server = server;
        }

        #region IRsmHardware members
        public int Id { get { return id; } set { id = value; } }

        public string Identifier { get { return "/drive"; } }

        public string Name { get { return "Drives"; } set { throw new Exception("\"Set name\" not implemented."); } }

        public string Parent { get { return parent.Identifier; } }

        public int Type { get { return 110; } }
        #endregion

        private void CheckHardware()
        {
            // The stopwatch is not running before the first scan, so the first Update always
            // scans; after that, calls within 5000 ms of the previous scan's end return at once.
            if (stopwatch.IsRunning && stopwatch.ElapsedMilliseconds < SLEEP_TIME)
            {
                return;
            }
            checkId++;

            string[] drives = Environment.GetLogicalDrives();
            foreach (string s in drives)
            {
                // The roots A:\ and B:\ are never tracked.
                if (s.CompareTo("A:\\") == 0 || s.CompareTo("B:\\") == 0)
                {
                    continue;
                }
                string id = this.Identifier + "/" + s.Replace(":", "-").Replace("/", "_");
                HardwareDrivetItem hdi;
                if (this.drives.TryGetValue(id, out hdi))
                {
                    // A known drive that is no longer ready keeps its old stamp and is removed in
                    // the sweep below; a later scan that finds it ready again creates a new item
                    // with new sensors.
                    if (hdi.isReady())
                    {
                        hdi.checkId = checkId;
                    }
                }
                else
                {
                    // Readiness is checked on a separate DriveInfo, so that an item, and with it
                    // its hardware and sensor registrations, is created only for a ready drive.
                    var driveInfo = new DriveInfo(s);
                    if (driveInfo.IsReady)
                    {
                        hdi = new HardwareDrivetItem(this, server, new DriveInfo(s));
                        this.drives.Add(id, hdi);
                        hdi.checkId = checkId;
                    }
                }
            }
            // The keys are copied to a list first, because entries are removed from the dictionary
            // inside the loop.
            foreach (string key in this.drives.Keys.ToList<string>())
            {
                HardwareDrivetItem hdi;
                // An unstamped item belongs to a drive that vanished or stopped being ready during
                // this pass; its sensors are removed before the item itself is reported removed.
                if (this.drives.TryGetValue(key, out hdi) && hdi.checkId != checkId)
                {
                    hdi.RemoveSensors();
                    server.HardwareRemoved(hdi);
                    this.drives.Remove(key);
                }
            }
            // Restarted at the end, so the 5000 ms gap counts from when this scan finished.
            stopwatch.Restart();
        }

        /// <summary>
        /// Refreshes only the list of drives; each item's values are refreshed through that item's
        /// own Update.
        /// </summary>
        void IRsmHardware.Update()
        {
            CheckHardware();
        }

        /// <summary>
        /// One logical drive: on construction it registers itself and six sensors with the server,
        /// and on each Update it writes fresh values into those sensors.
        /// </summary>
        private class HardwareDrivetItem : IRsmHardware
        {
            private int id;
            private IRsmHardware parent;
            private SensorServer server;
            private string name;
            private int type;
            private string identifier;
            private SensorLong free;
            private SensorLong used;
            private SensorLong total;
            private SensorFloat usedPercent;
            private SensorFloat freePercent;
            private SensorString fileSystem;
            private DriveInfo info;
            /// <summary>
            /// Starts at -1, below any pass number, so an item counts as stale until the scan that
            /// created it stamps it.
            /// </summary>
            internal long checkId = -1;

            internal HardwareDrivetItem(HardwareDrive parent, SensorServer server, DriveInfo driveInfo)
            {
                this.info = driveInfo;
                this.parent = parent;
                this.server = server;

                // Maps DriveType to the numeric code reported through Type; any kind not listed,
                // such as Unknown, gets 116.
                switch (driveInfo.DriveType)
                {
                    case DriveType.CDRom: this.type = 111; break;
                    case DriveType.Fixed: this.type = 112; break;
                    case DriveType.Network: this.type = 113; break;
                    case DriveType.NoRootDirectory: this.type = 117; break;
                    case DriveType.Ram: this.type = 114; break;
                    case DriveType.Removable: this.type = 115; break;
                    default: this.type = 116; break;
                }

                this.name = driveInfo.Name;
                // Unlike the parent's dictionary key, ':' is dropped here, so "C:\" gives
                // "/drive/C\".
                this.identifier = parent.Identifier + "/" + driveInfo.Name.Replace(":", "").Replace("/", "_");

                // The drive is registered as hardware before its sensors are created and added.
                server.HardwareAdded(this);

                this.free = new SensorLong(identifier + "/free", this.name + " free", 10, Identifier);
                this.used = new SensorLong(identifier + "/used", this.name + " used", 10, Identifier);
                this.total = new SensorLong(identifier + "/total", this.name + " total", 10, Identifier);

                this.usedPercent = new SensorFloat(identifier + "/percent", this.name + " used %", 3, Identifier);
                this.freePercent = new SensorFloat(identifier + "/freepercent", this.name + " free %", 3, Identifier);
                this.fileSystem = new SensorString(identifier + "/format", this.name + " format", 100, Identifier);

                server.SensorAdded(free);
                server.SensorAdded(used);
                server.SensorAdded(total);
                server.SensorAdded(usedPercent);
                server.SensorAdded(freePercent);
                server.SensorAdded(fileSystem);
            }

            public bool isReady()
            {
                return info.IsReady;
            }

            #region IRsmHardware members
            public int Id { get { return id; } set { id = value; } }

            public string Identifier { get { return identifier; } }

            public string Name { get { return name; } set { throw new Exception("\"Set name\" not implemented."); } }

            public string Parent { get { return parent.Identifier; } }

            public int Type { get { return type; } }
            #endregion

            internal void RemoveSensors()
            {
                server.SensorRemoved(free);
                server.SensorRemoved(used);
                server.SensorRemoved(total);

                server.SensorRemoved(usedPercent);
                server.SensorRemoved(freePercent);
                server.SensorRemoved(fileSystem);
            }

            void IRsmHardware.Update()
            {
                try
                {
                    // DriveInfo properties throw when the drive has become unavailable; the catch
                    // logs the error, and any sensor not yet set in this call keeps its earlier
                    // value.
                    free.SetLong(info.TotalFreeSpace);
                    used.SetLong(info.TotalSize - info.TotalFreeSpace);
                    total.SetLong(info.TotalSize);

                    // The percentage uses double arithmetic: a total of 500 with 125 free gives
                    // 375 used, 75 used % and 25 free %; with a total of zero the division gives
                    // NaN instead of throwing.
                    float p = (float)(100.0d * (info.TotalSize - info.TotalFreeSpace) / info.TotalSize);
                    this.usedPercent.SetFloat(p);
                    this.freePercent.SetFloat(100F - p);
                    this.fileSystem.SetString(info.DriveFormat);
                }
                catch (Exception e)
                {
                    Logger.Log(e.Message + "\n" + e.StackTrace);
                }
            }
        }
    }
}
