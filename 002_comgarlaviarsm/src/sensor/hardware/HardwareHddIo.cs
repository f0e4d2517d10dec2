/*
 * Publishes read, write and total transfer rates and busy percentages for one physical disk, each
 * backed by a PhysicalDisk performance counter. SetSensors starts a worker thread that finds the
 * counter instance whose name begins with the disk index and builds six counter sensors into a
 * pending list. Update, driven by the sensor server, hands that list to the server only after the
 * worker has cleared the thread field, and then empties the list. The node's identifier is its
 * parent's identifier plus "/io". If no matching instance is found, no sensors are queued and
 * Update has nothing to publish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using com.garlavia.rsm.service;
using System.Threading;

namespace com.garlavia.rsm.sensor.hardware
{
    class HardwareHddIo : IRsmHardware
    {
        private int id;
        private IRsmHardware parent;
        private SensorServer server;
        private string name;
        private string identifier;

        private SensorCounterInt readSensor;
        private SensorCounterInt writeSensor;
        private SensorCounterInt totalSensor;
        private SensorCounterFloat percentReadSensor;
        private SensorCounterFloat percentWriteSensor;
        private SensorCounterFloat percentTotalSensor;
        /// <summary>
        /// Non-null while a lookup worker runs; Update reads it as the sign that newItems may still
        /// be filling.
        /// </summary>
        private Thread thread = null;
        private int type = 103;
        internal long checkId = long.MinValue;
        /// <summary>
        /// Filled only by the worker thread and drained by Update after the worker has finished.
        /// </summary>
        private List<IRsmSensor> newItems = new List<IRsmSensor>();

        internal HardwareHddIo(IRsmHardware parent, SensorServer server)
        {
            this.parent = parent;
            this.server = server;

            this.name = "Disk i/o";
            this.identifier = parent.Identifier + "/io";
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
            server.SensorRemoved(readSensor);
            server.SensorRemoved(writeSensor);
            server.SensorRemoved(totalSensor);
            server.SensorRemoved(percentReadSensor);
            server.SensorRemoved(percentWriteSensor);
            server.SensorRemoved(percentTotalSensor);
        }

        internal void SetSensors()
        {
            // The thread is stored before it starts, so the finally block in RealSetSensors finds
            // itself in the field.
            this.thread = new Thread(RealSetSensors);
            this.thread.Start();
        }

        internal void RealSetSensors()
        {
            try
            {
                // A parent of "/hdd/0" gives "/hdd/0/io", whose third '/'-separated part is the
                // disk index "0".
                string devId = Identifier.Split('/')[2];

                String instanceName = null;

                PerformanceCounterCategory[] pcg = PerformanceCounterCategory.GetCategories();

                if (pcg.Length == 0)
                {
                    return;
                }

                String[] instances = pcg.First((c) => c.CategoryName == "PhysicalDisk").GetInstanceNames();
                if (instances.Length != 0)
                {
                    foreach (var inst in instances)
                    {
                        // Instance names begin with the disk index and a space, as in "0 C:", so
                        // only the first word is compared; the first match wins.
                        if (inst.Split(' ')[0] == devId)
                        {
                            instanceName = inst;
                            break;
                        }
                    }
                }

                // Without a matching instance no sensors are created, and the finally block still
                // clears thread.
                if (instanceName == null)
                {
                    return;
                }

                // All six counters are bound to the same instance. The three rate sensors take
                // only the counter, while the three percentage sensors also receive 100F and 0F.
                var pc = new PerformanceCounter();
                pc.CategoryName = "PhysicalDisk";
                pc.CounterName = "Disk Read Bytes/sec";
                pc.InstanceName = instanceName;

                readSensor = new SensorCounterInt(Identifier + "/readspeed", "Disk Read Speed", 103, Identifier, pc);
                newItems.Add(readSensor);

                var pc2 = new PerformanceCounter();
                pc2.CategoryName = "PhysicalDisk";
                pc2.CounterName = "Disk Write Bytes/sec";
                pc2.InstanceName = instanceName;

                writeSensor = new SensorCounterInt(Identifier + "/writespeed", "Disk Write Speed", 103, Identifier, pc2);
                newItems.Add(writeSensor);
                var pc3 = new PerformanceCounter();
                pc3.CategoryName = "PhysicalDisk";
                pc3.CounterName = "Disk Bytes/sec";
                pc3.InstanceName = instanceName;

                totalSensor = new SensorCounterInt(Identifier + "/totalspeed", "Disk Total Speed", 103, Identifier, pc3);
                newItems.Add(totalSensor);

                var pc4 = new PerformanceCounter();
                pc4.CategoryName = "PhysicalDisk";
                pc4.CounterName = "% Disk Read Time";
                pc4.InstanceName = instanceName;
                percentReadSensor = new SensorCounterFloat(Identifier + "/readpercent", "Disk Read Percent", 104, Identifier, pc4, 100F, 0F);
                newItems.Add(percentReadSensor);

                var pc5 = new PerformanceCounter();
                pc5.CategoryName = "PhysicalDisk";
                pc5.CounterName = "% Disk Write Time";
                pc5.InstanceName = instanceName;
                percentWriteSensor = new SensorCounterFloat(Identifier + "/writepercent", "Disk Write Percent", 104, Identifier, pc5, 100F, 0F);
                newItems.Add(percentWriteSensor);

                var pc6 = new PerformanceCounter();
                pc6.CategoryName = "PhysicalDisk";
                pc6.CounterName = "% Disk Time";
                pc6.InstanceName = instanceName;
                percentTotalSensor = new SensorCounterFloat(Identifier + "/totalpercent", "Disk i/o Percent", 104, Identifier, pc6, 100F, 0F);
                newItems.Add(percentTotalSensor);
            }
            catch (Exception e)
            {
                // Any failure, such as First throwing when the category is missing, is logged.
                // Sensors queued before the failure stay in newItems and are still published.
                Logger.Log(e.Message + "\n" + e.StackTrace);
            }
            finally
            {
                // A later SetSensors has its own worker, which clears the field itself.
                if (thread == Thread.CurrentThread) thread = null;
            }
        }

        void IRsmHardware.Update()
        {
            // While the worker runs, newItems may be only partly filled, so nothing is published
            // until thread is null.
            if (this.thread != null)
            {
                return;
            }
            // Each queued sensor goes to the server once; clearing the list stops later calls from
            // adding it again.
            if (newItems.Count > 0)
            {
                foreach (var x in newItems)
                {
                    server.SensorAdded(x);
                }
                newItems.Clear();
            }
        }
    }
}
