using System;
using System.Linq;
using System.Diagnostics;
using com.garlavia.rsm.service;

namespace com.garlavia.rsm.sensor.hardware
{
    public static class HardwareHdd
    {
        /// <summary>
        /// Returns the drive letters that follow the disk number in the matching PhysicalDisk
        /// instance name, such as "C: D:" from "0 C: D:". Returns null when there is no match or on
        /// error.
        /// </summary>
        public static String GetDiskLetters(string identifier)
        {
            try
            {
                string devId = identifier.Split('/')[2];

                PerformanceCounterCategory[] pcg = PerformanceCounterCategory.GetCategories();

                if (pcg.Length == 0)
                {
                    return null;
                }

                // First throws if no PhysicalDisk category exists; the catch logs it and the
                // method returns null.
                String[] instances = pcg.First((c) => c.CategoryName == "PhysicalDisk").GetInstanceNames();
                if (instances.Length != 0)
                {
                    foreach (var inst in instances)
                    {
                        if (inst.Split(' ')[0] == devId)
                        {
                            int p = inst.IndexOf(' ');
                            // An instance with no space returns null instead of letters.
                            if ((p != -1) && (p <= inst.Length + 1))
                            {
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
            return null;
        }
    }
}
