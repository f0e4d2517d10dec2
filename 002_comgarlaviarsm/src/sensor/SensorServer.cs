using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.garlavia.rsm.sensor.hardware;
using com.garlavia.rsm.service;

namespace com.garlavia.rsm.sensor
{
    /// <summary>
    /// Registers the hardware nodes and sensors, gives each an id and answers the service's
    /// commands. Every UPDATE updates the whole tree once and writes one frame: the dictionary
    /// when asked for, the add and remove events in their order, then the changed sensors.
    /// </summary>
    internal class SensorServer
    {
        // The SMART worker threads register their items too.
        private readonly object semaphore = new object();
        private readonly List<IRsmHardware> hardware = new List<IRsmHardware>();
        private readonly List<IRsmSensor> sensors = new List<IRsmSensor>();
        private readonly List<IRsmHardware> alwaysUpdated = new List<IRsmHardware>();
        private readonly MemoryStream events = new MemoryStream();
        private readonly BinaryWriter eventWriter;
        private HashSet<int> activeSensors = null;
        private bool dictionaryAsked = false;
        private int nextId = 0;

        internal SensorServer(IRsmHardware root, params IRsmSensor[] rootSensors)
        {
            eventWriter = new BinaryWriter(events);
            HardwareAdded(root);
            foreach (IRsmSensor sensor in rootSensors)
            {
                SensorAdded(sensor);
            }
        }

        internal void HardwareAdded(IRsmHardware item)
        {
            lock (semaphore)
            {
                item.Id = nextId++;
                if (!hardware.Contains(item)) hardware.Add(item);
                eventWriter.Write(Header.HARDWARE_ADDED);
                WriteItem(item.Id, item.Type, item.Identifier, item.Name, item.Parent);
            }
        }

        internal void HardwareRemoved(IRsmHardware item)
        {
            lock (semaphore)
            {
                if (item == null || !hardware.Remove(item)) return;
                eventWriter.Write(Header.HARDWARE_REMOVED);
                eventWriter.Write(item.Id);
            }
        }

        internal void SensorAdded(IRsmSensor sensor)
        {
            lock (semaphore)
            {
                sensor.Id = nextId++;
                if (!sensors.Contains(sensor)) sensors.Add(sensor);
                eventWriter.Write(Header.SENSOR_ADDED);
                WriteItem(sensor.Id, sensor.Type, sensor.Identifier, sensor.Name, sensor.Parent);
            }
        }

        internal void SensorRemoved(IRsmSensor sensor)
        {
            lock (semaphore)
            {
                if (sensor == null || !sensors.Remove(sensor)) return;
                eventWriter.Write(Header.SENSOR_REMOVED);
                eventWriter.Write(sensor.Id);
            }
        }

        /// <summary>
        /// Updates this hardware on every UPDATE, registered or not, so that it can announce
        /// itself from its own Update.
        /// </summary>
        internal void AlwaysUpdate(IRsmHardware item)
        {
            lock (semaphore)
            {
                alwaysUpdated.Add(item);
            }
        }

        /// <summary>
        /// Reads commands until the pipe ends or a header comes whose payload can't be skipped.
        /// </summary>
        internal void Run(Stream input, Stream output)
        {
            try
            {
                while (Execute(input, output))
                {
                }
            }
            catch (IOException e)
            {
                Logger.Log(e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Reads and carries out one command; false for an unknown header.
        /// </summary>
        internal bool Execute(Stream input, Stream output)
        {
            int header = Tools.ReadInt(input);
            if ((header & Header.HEADER_SET_CONTROLLER_MASK) == Header.SET_CONTROLLER)
            {
                // No sensor can be controlled: the sensor id and the value are read and dropped.
                Tools.ReadInt(input);
                Tools.ReadInt(input);
                return true;
            }
            switch (header)
            {
                case Header.UPDATE:
                    WriteFrame(output);
                    return true;
                case Header.DICTIONNARY:
                    dictionaryAsked = true;
                    return true;
                case Header.ACTIVE_SENSORS:
                    HashSet<int> ids = new HashSet<int>();
                    for (int count = Tools.ReadInt(input); count > 0; count--)
                    {
                        ids.Add(Tools.ReadInt(input));
                    }
                    activeSensors = ids;
                    return true;
                case Header.PROCESS_COUNT:
                    HardwareProcess.setProcessNumber(Tools.ReadInt(input));
                    return true;
                case Header.PROCESS_ORDER:
                    HardwareProcess.setProcessOrder(Tools.ReadInt(input));
                    return true;
                default:
                    Logger.Log("Unknown command " + header);
                    return false;
            }
        }

        private void WriteFrame(Stream output)
        {
            byte[] payload;
            lock (semaphore)
            {
                // Hardware added during this pass is updated in it too, each one once.
                HashSet<IRsmHardware> updated = new HashSet<IRsmHardware>();
                IRsmHardware next;
                while ((next = hardware.Concat(alwaysUpdated).FirstOrDefault(h => !updated.Contains(h))) != null)
                {
                    updated.Add(next);
                    next.Update();
                }
                foreach (IRsmSensor sensor in sensors.ToList())
                {
                    sensor.Update();
                }

                MemoryStream frame = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(frame);
                if (dictionaryAsked)
                {
                    writer.Write(Header.DICTIONNARY);
                    writer.Write(hardware.Count + sensors.Count);
                    foreach (IRsmHardware item in hardware)
                    {
                        writer.Write(item.Id);
                        SensorTools.WriteString(writer, item.Name);
                    }
                    foreach (IRsmSensor sensor in sensors)
                    {
                        writer.Write(sensor.Id);
                        SensorTools.WriteString(writer, sensor.Name);
                    }
                    dictionaryAsked = false;
                }
                writer.Flush();
                events.WriteTo(frame);
                events.SetLength(0);

                List<IRsmSensor> changed = sensors.Where(s => s.CanSendUpdate()
                    && (activeSensors == null || activeSensors.Contains(s.Id))).ToList();
                writer.Write(Header.UPDATE);
                writer.Write(changed.Count);
                foreach (IRsmSensor sensor in changed)
                {
                    sensor.SendUpdateData(writer);
                }
                writer.Flush();
                payload = frame.ToArray();
            }
            Tools.WriteInt(output, payload.Length);
            output.Write(payload, 0, payload.Length);
            output.Flush();
        }

        private void WriteItem(int id, int type, string identifier, string name, string parent)
        {
            eventWriter.Write(id);
            eventWriter.Write(type);
            SensorTools.WriteString(eventWriter, identifier);
            SensorTools.WriteString(eventWriter, name);
            SensorTools.WriteString(eventWriter, parent);
        }
    }
}
