/*
 * Represents one physical disk as a hardware node named after its index and, when they can be
 * found, its drive letters. On construction it registers itself with the server, then creates and
 * registers its i/o node and its SMART node, and starts the i/o node's background sensor lookup.
 * The disk node itself has no sensors, and its Update does nothing. GetDiskLetters finds the
 * letters by matching the disk index against PhysicalDisk performance counter instance names.
 */
using System;
using System.Linq;
using System.Diagnostics;
using com.garlavia.rsm.service;

namespace com.garlavia.rsm.sensor.hardware
{
    /// <summary>
    /// One physical disk, /hdd/&lt;index&gt;: the parent of its i/o and SMART nodes.
    /// </summary>
    public class HardwareHdd : IRsmHardware
    {
        private int id;
        private IRsmHardware parent;
        private string identifier;
        private string name;

        internal HardwareHdd(int index, IRsmHardware parent, SensorServer server)
        {
            this.parent = parent;
            // Index 0 gives the identifier "/hdd/0".
            this.identifier = "/hdd/" + index;
            String letters = GetDiskLetters(identifier);
            this.name = "Disk " + index + (letters != null ? " " + letters : "");
            // The disk registers itself before its two child nodes. The i/o node is registered
            // before its sensor lookup starts, while the SMART node starts its first lookup on its
            // own first Update.
            server.HardwareAdded(this);

            HardwareHddIo io = new HardwareHddIo(this, server);
            server.HardwareAdded(io);
            io.SetSensors();
            server.HardwareAdded(new HardwareHddSmart(this, server));
        }

        #region IRsmHardware members
        public int Id { get { return id; } set { id = value; } }

        public string Identifier { get { return identifier; } }

        public string Name { get { return name; } set { throw new Exception("\"Set name\" not implemented."); } }

        public string Parent { get { return parent.Identifier; } }

        public int Type { get { return HardwareTypes.HDD; } }
        #endregion

        void IRsmHardware.Update()
        {
        }

        public static String GetDiskLetters(string identifier)
        {
            try
            {
                // Takes the third '/'-separated part of the identifier, so "/hdd/0" gives "0". It
                // is then matched against the first word of each PhysicalDisk instance name.
                string devId = identifier.Split('/')[2];

                PerformanceCounterCategory[] pcg = PerformanceCounterCategory.GetCategories();

                if (pcg.Length == 0)
                {
                    return null;
                }

                // First throws when no category has this name; the catch below logs the error and
                // the method returns null.
                String[] instances = pcg.First((c) => c.CategoryName == "PhysicalDisk").GetInstanceNames();
                if (instances.Length != 0)
                {
                    foreach (var inst in instances)
                    {
                        if (inst.Split(' ')[0] == devId)
                        {
                            int p = inst.IndexOf(' ');
                            if ((p != -1) && (p <= inst.Length + 1))
                            {
                                // Returns everything after the first space: the instance "0 C: D:"
                                // gives "C: D:", so the disk is named "Disk 0 C: D:".
                                return inst.Substring(p + 1, inst.Length - p - 1);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.Message + "\n" + e.StackTrace);
            }
            // Also reached when no instance starts with the disk index, so the name is then just
            // "Disk " plus the index.
            return null;
        }
    }
}
