/*
 * Publishes a configurable number of process slots, each a child hardware node with name,
 * working-set memory and CPU sensors. The slots are filled with the top processes under a chosen
 * sort order. Two static settings, the slot count and the order, are shared by all instances and
 * are read at the start of every Update, which first grows or shrinks the slot list in
 * CheckHardware. Update then samples all processes and derives each one's CPU percentage from the
 * change in its total processor time since the previous Update, storing the results in reused
 * ProcessItem objects. Finally it sorts either those items by CPU or the processes by name or
 * memory, and copies the first entries into the slots in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using com.garlavia.rsm.service;

namespace com.garlavia.rsm.sensor.hardware
{
    internal class HardwareProcess : IRsmHardware
    {
        /// <summary>
        /// A single slot whose sensors always describe whichever process the parent places at its
        /// position, not a fixed process.
        /// </summary>
        private class HardwareProcessItem : IRsmHardware
        {
            private int id;
            private IRsmHardware parent;
            private SensorServer server;
            private string name;
            private string identifier;

            private SensorFloat sensorCpu;
            private SensorLong sensorRam;
            private SensorString sensorName;

            private int type = HardwareTypes.PROCESS_ITEM;

            private string lastName = "";

            private PerformanceCounter cpuCounter = new PerformanceCounter("Process", "% Processor Time");

            /// <summary>
            /// Registers the slot as hardware before its sensors, because the sensors name it as
            /// their parent; position 3 gives identifier "/process/3" and name "Process 3". Sensor
            /// type codes are 300 for name, 301 for RAM and 302 for CPU.
            /// </summary>
            internal HardwareProcessItem(int position, HardwareProcess parent, SensorServer server)
            {
                this.parent = parent;
                this.server = server;
                name = "Process " + position;
                identifier = parent.Identifier + "/" + position;

                server.HardwareAdded(this);
                sensorCpu = new SensorFloat(identifier + "/cpu", name + " cpu", 302, Identifier);
                sensorRam = new SensorLong(identifier + "/ram", name + " ram", 301, Identifier);
                sensorName = new SensorString(identifier + "/name", name + " name", 300, Identifier);

                server.SensorAdded(sensorCpu);
                server.SensorAdded(sensorRam);
                server.SensorAdded(sensorName);

            }

            public int Id
            {
                get
                {
                    return id;
                }
                set
                {
                    id = value;
                }
            }

            public string Identifier
            {
                get
                {
                    return identifier;
                }
            }

            public string Name
            {
                get
                {
                    return name;
                }
                set
                {
                    throw new Exception("\"Set name\" not implemented.");
                }
            }

            public string Parent
            {
                get
                {
                    return parent.Identifier;
                }
            }

            public int Type
            {
                get
                {
                    return type;
                }
            }

            /// <summary>
            /// Called by the parent before it reports the slot removed; it also disposes this
            /// slot's performance counter.
            /// </summary>
            internal void RemoveSensors()
            {
                server.SensorRemoved(sensorCpu);
                server.SensorRemoved(sensorRam);
                server.SensorRemoved(sensorName);
                cpuCounter.Dispose();
            }

            /// <summary>
            /// Empty because the parent pushes values through the Update overloads below.
            /// </summary>
            void IRsmHardware.Update()
            {
            }

            /// <summary>
            /// No CPU share is computed on this path, so the cpu sensor keeps its last value.
            /// </summary>
            internal void Update(Process p)
            {
                try
                {
                    if (p == null)
                    {
                        sensorCpu.SetFloat(0);
                        sensorRam.SetLong(0);
                        sensorName.SetString("");

                    }
                    else
                    {
                        sensorRam.SetLong(p.WorkingSet64);
                        sensorName.SetString(p.ProcessName);
                    }

                }
                catch (Exception e)
                {
                    Logger.Log(e.Message + "\n" + e.StackTrace);
                }
            }

            /// <summary>
            /// A null item means the slot has no process this round, for example when fewer
            /// processes run than slots exist; the sensors are then zeroed and the name cleared.
            /// </summary>
            internal void Update(ProcessItem p)
            {
                try
                {
                    if (p == null)
                    {
                        sensorCpu.SetFloat(0);
                        sensorRam.SetLong(0);
                        sensorName.SetString("");

                    }
                    else
                    {
                        sensorCpu.SetFloat(p.cpu);
                        sensorRam.SetLong(p.proc.WorkingSet64);
                        sensorName.SetString(p.proc.ProcessName);
                    }

                }
                catch (Exception e)
                {
                    // Any exception while reading the process is logged, and the sensors keep
                    // whatever values were set before it.
                    Logger.Log(e.Message + "\n" + e.StackTrace);
                }
            }
        }

        private int id;
        private IRsmHardware parent;
        private SensorServer server;
        /// <summary>
        /// Shared by all instances; it is set through setProcessNumber and read by CheckHardware on
        /// the next Update.
        /// </summary>
        private static int nbProc = 0;

        /// <summary>
        /// Sort orders accepted by setProcessOrder; ORDER_NAME_DES also serves as the fallback in
        /// Update.
        /// </summary>
        private const int ORDER_NAME_ASC = 0;
        private const int ORDER_NAME_DES = 1;
        private const int ORDER_CPU_ASC = 2;
        private const int ORDER_CPU_DES = 3;
        private const int ORDER_MEM_ASC = 4;
        private const int ORDER_MEM_DES = 5;


        /// <summary>
        /// Upper bound for setProcessNumber; requests above it are ignored.
        /// </summary>
        internal const int MAX_PROCESSES = 40;
        /// <summary>
        /// Slot i is always at index i, because slots are added and removed only at the end of the
        /// list.
        /// </summary>
        private List<HardwareProcessItem> processes = new List<HardwareProcessItem>();
        /// <summary>
        /// Measures the time between two Updates, and the CPU factor divides by its elapsed
        /// milliseconds.
        /// </summary>
        private Stopwatch stopwatch = new Stopwatch();

        private ProcessComparerMemoryAsc memoryAsc = new ProcessComparerMemoryAsc();
        private ProcessComparerMemoryDes memoryDes = new ProcessComparerMemoryDes();
        private ProcessComparerNameAsc nameAsc = new ProcessComparerNameAsc();
        private ProcessComparerNameDes nameDes = new ProcessComparerNameDes();
        private ProcessComparerCpuAsc cpuAsc = new ProcessComparerCpuAsc();
        private ProcessComparerCpuDes cpuDes = new ProcessComparerCpuDes();

        /// <summary>
        /// Out-of-range values leave the previous count unchanged, and 0 makes the next Update
        /// remove all slots.
        /// </summary>
        internal static void setProcessNumber(int nb)
        {
            if (nb >= 0 && nb <= MAX_PROCESSES)
            {
                HardwareProcess.nbProc = nb;
            }
        }

        private static int newOrderOrder = 0;

        /// <summary>
        /// Accepts 0 to 5, the values of the ORDER_* constants; any other value is ignored.
        /// </summary>
        internal static void setProcessOrder(int order)
        {
            if (order >= 0 && order <= 5)
            {
                HardwareProcess.newOrderOrder = order;
            }
        }



        /// <summary>
        /// Copied from the static order when the instance is built and again on each CheckHardware,
        /// so one Update uses a single order throughout.
        /// </summary>
        private int currentOrder = newOrderOrder;
        private PerformanceCounter cpuCounter = new PerformanceCounter("Process", "% Processor Time");

        internal HardwareProcess(IRsmHardware parent, SensorServer server)
        {

            this.parent = parent;
            this.server = server;

        }

        public int Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        public string Identifier
        {
            get
            {
                return "/process";
            }
        }

        public string Name
        {
            get
            {
                return "Processes";
            }
            set
            {
                throw new Exception("\"Set name\" not implemented.");
            }
        }

        public string Parent
        {
            get
            {
                return parent.Identifier;
            }
        }

        public int Type
        {
            get
            {
                return HardwareTypes.PROCESS;
            }
        }

        /// <summary>
        /// Brings the slot list to the current static count: new slots are appended with positions
        /// continuing from the current count, and surplus slots are removed from the end.
        /// </summary>
        private void CheckHardware()
        {
            this.currentOrder = HardwareProcess.newOrderOrder;

            int nbProc = HardwareProcess.nbProc;
            if (processes.Count < nbProc)
            {
                for (int i = processes.Count; i < nbProc; i++)
                {
                    HardwareProcessItem hw = new HardwareProcessItem(i, this, this.server);
                    this.processes.Add(hw);
                }
            }
            else if (processes.Count > nbProc)
            {
                // Iterates backwards so RemoveAt always removes the last element and the remaining
                // indices stay valid; the sensors are removed before the slot itself is reported
                // removed.
                for (int i = processes.Count - 1; i >= nbProc; i--)
                {
                    HardwareProcessItem hw = this.processes[i];
                    hw.RemoveSensors();
                    this.processes.RemoveAt(i);
                    server.HardwareRemoved(hw);
                }
            }
        }

        /// <summary>
        /// Holds one entry per sampled process, reused between Updates to pair a Process with its
        /// computed CPU share.
        /// </summary>
        private ProcessItem[] processesItem = new ProcessItem[0];

        /// <summary>
        /// Maps each process Id to its total processor time in milliseconds from the previous
        /// Update; a process missing here gets 0 CPU.
        /// </summary>
        private Dictionary<int, double> lastProcesses = new Dictionary<int, double>();

        void IRsmHardware.Update()
        {
            CheckHardware();

            Process[] procs = Process.GetProcesses();
            int count = procs.Count(p => p.Id != 0);

            // One entry per process whose Id is not 0: Windows lists its System Idle process
            // under Id 0, Mono has none. Existing ProcessItem objects are reused. After a CPU sort
            // they are in arbitrary order, but each one is overwritten below.
            if (this.processesItem.Length < count)
            {
                int oldLength = this.processesItem.Length;
                ProcessItem[] tmp = new ProcessItem[count];
                for (int i = 0; i < oldLength; i++)
                {
                    tmp[i] = this.processesItem[i];
                }
                for (int i = oldLength; i < count; i++)
                {
                    tmp[i] = new ProcessItem();
                }
                this.processesItem = tmp;
            }
            else if (this.processesItem.Length > count)
            {
                int oldLength = this.processesItem.Length;
                ProcessItem[] tmp = new ProcessItem[count];
                for (int i = 0; i < count; i++)
                {
                    tmp[i] = this.processesItem[i];
                }
                this.processesItem = tmp;
            }

            int pos = 0;
            // Converts processor milliseconds to a percentage of all cores over the elapsed
            // interval: 1000 ms elapsed on 4 processors gives 100 / 4000 = 0.025, so 2000 ms of
            // processor time reads as 50. On the first Update the stopwatch has not run and the
            // float division gives infinity rather than 0, but lastProcesses is still empty, so
            // every value is 0.
            float factor = 100f / (stopwatch.ElapsedMilliseconds * System.Environment.ProcessorCount);
            foreach (Process p in procs)
            {
                if (p.Id != 0)
                {
                    // pos counts only processes with a non-zero Id, so it stays below the array
                    // length computed from the same filter.
                    ProcessItem pi = this.processesItem[pos];
                    pi.proc = p;
                    try
                    {
                        double oldTime;

                        if (factor != 0 && lastProcesses.TryGetValue(p.Id, out oldTime))
                        {
                            var proc = p;
                            var totalProcessorTime = proc.TotalProcessorTime;
                            var newTime = totalProcessorTime.TotalMilliseconds;
                            pi.cpu = (float)((newTime - oldTime) * factor);
                        }
                        else
                        {
                            pi.cpu = 0;
                        }
                    }
                    catch (Exception e)
                    {
                        // If reading the process fails, its CPU is reported as 0.
                        pi.cpu = 0;
                    }
                    pos++;
                }
            }
            // The snapshot is rebuilt only after all percentages are computed, and the stopwatch
            // is restarted at the same point, so the next Update measures both from here.
            // Processes whose time cannot be read are left out and will show 0 next time.
            lastProcesses.Clear();
            stopwatch.Restart();
            foreach (Process p in procs)
            {
                if (p.Id != 0)
                {
                    try
                    {
                        var proc = p;
                        var totalProcessorTime = proc.TotalProcessorTime;
                        lastProcesses.Add(p.Id, totalProcessorTime.TotalMilliseconds);
                    }
                    catch (Exception e)
                    {

                    }
                }

            }

            if (currentOrder == ORDER_CPU_ASC || currentOrder == ORDER_CPU_DES)
            {
                if (currentOrder == ORDER_CPU_ASC)
                {
                    // Ties in CPU are broken by process name, in the same direction as the CPU
                    // order.
                    Array.Sort(processesItem, cpuAsc);

                }
                else
                {
                    Array.Sort(processesItem, cpuDes);
                }
            }

            pos = 0;

            // This fill runs for every ordering. For name and memory orderings it is overwritten
            // by the second fill, which takes each process's own item with its cpu value.
            foreach (HardwareProcessItem pi in processes)
            {
                // When slots outnumber processes, the surplus slots receive null and are zeroed.
                ProcessItem p = null;
                if (pos < this.processesItem.Length)
                {
                    p = this.processesItem[pos];
                }

                pi.Update(p);

                pos++;
            }
            if (currentOrder != ORDER_CPU_ASC && currentOrder != ORDER_CPU_DES)
            {


                IComparer comparer;
                switch (currentOrder)
                {
                    case ORDER_MEM_ASC:
                        comparer = memoryAsc;
                        break;
                    case ORDER_MEM_DES:
                        comparer = memoryDes;
                        break;
                    case ORDER_NAME_ASC:
                        comparer = nameAsc;
                        break;
                    case ORDER_NAME_DES:
                    default:
                        comparer = nameDes;
                        break;
                }

                // Sorts the Process array itself, while the ProcessItem array keeps its order and
                // is searched below.
                Array.Sort(procs, comparer);


                pos = 0;

                foreach (HardwareProcessItem pi in processes)
                {
                    Process p = null;
                    if (pos < procs.Length)
                    {
                        p = procs[pos];
                        // An entry with Id 0 is skipped by advancing pos, so this slot and the
                        // later slots continue with the following processes.
                        if (p.Id == 0)
                        {
                            pos++;
                            if (pos < procs.Length)
                            {
                                p = procs[pos];
                            }
                            else
                            {
                                p = null;
                            }
                        }
                    }

                    // Array.Find matches by reference to get the ProcessItem holding this
                    // process's CPU value; a null process matches no item, so the slot is zeroed.
                    pi.Update(Array.Find(this.processesItem, item => item.proc == p));

                    pos++;
                }
            }

        }

        /// <summary>
        /// Pairs a sampled Process with the CPU percentage computed for it in the current Update.
        /// </summary>
        class ProcessItem
        {
            internal Process proc;
            internal float cpu;
        }
        private class ProcessComparerNameAsc : IComparer
        {

            int IComparer.Compare(Object a, Object b)
            {
                // Names are compared with string.CompareTo, which is culture-sensitive.
                return ((Process)a).ProcessName.CompareTo(((Process)b).ProcessName);
            }
        }

        private class ProcessComparerNameDes : IComparer
        {

            int IComparer.Compare(Object a, Object b)
            {
                return ((Process)b).ProcessName.CompareTo(((Process)a).ProcessName);
            }
        }
        private class ProcessComparerMemoryAsc : IComparer
        {

            int IComparer.Compare(Object a, Object b)
            {
                // Compares working-set sizes in bytes; equal sizes return 0, and Array.Sort does
                // not keep their relative order.
                Process p1 = (Process)a;
                Process p2 = (Process)b;
                if (p1.WorkingSet64 > p2.WorkingSet64)
                {
                    return 1;
                }
                else if (p1.WorkingSet64 < p2.WorkingSet64)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
        }

        private class ProcessComparerMemoryDes : IComparer
        {

            int IComparer.Compare(Object a, Object b)
            {
                Process p1 = (Process)a;
                Process p2 = (Process)b;
                if (p1.WorkingSet64 < p2.WorkingSet64)
                {
                    return 1;
                }
                else if (p1.WorkingSet64 > p2.WorkingSet64)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
        }

        private class ProcessComparerCpuAsc : IComparer
        {

            int IComparer.Compare(Object a, Object b)
            {
                ProcessItem p1 = (ProcessItem)a;
                ProcessItem p2 = (ProcessItem)b;

                if (p1.cpu > p2.cpu)
                {
                    return 1;
                }
                else if (p1.cpu < p2.cpu)
                {
                    return -1;
                }
                else
                {
                    return p1.proc.ProcessName.CompareTo(p2.proc.ProcessName);
                }
            }
        }

        private class ProcessComparerCpuDes : IComparer
        {

            /// <summary>
            /// Mirrors the ascending comparer: higher CPU comes first, and equal CPU is sorted by
            /// descending name.
            /// </summary>
            int IComparer.Compare(Object a, Object b)
            {
                ProcessItem p1 = (ProcessItem)a;
                ProcessItem p2 = (ProcessItem)b;

                if (p1.cpu < p2.cpu)
                {
                    return 1;
                }
                else if (p1.cpu > p2.cpu)
                {
                    return -1;
                }
                else
                {
                    return p2.proc.ProcessName.CompareTo(p1.proc.ProcessName);
                }
            }
        }

    }
}
