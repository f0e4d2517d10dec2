using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.garlavia.rsm.sensor;
using com.garlavia.rsm.sensor.hardware;
using Xunit;

namespace Tests
{
    public class SensorServerTests
    {
        /// <summary>
        /// Runs the commands through the server as the service sends them and returns the frames.
        /// </summary>
        internal static List<FrameReader> Run(SensorServer server, FrameReader reader, params int[] commands)
        {
            MemoryStream input = new MemoryStream(commands.SelectMany(BitConverter.GetBytes).ToArray());
            MemoryStream output = new MemoryStream();
            server.Run(input, output);
            List<FrameReader> frames = new List<FrameReader>();
            BinaryReader frameStream = new BinaryReader(new MemoryStream(output.ToArray()));
            while (frameStream.BaseStream.Position < frameStream.BaseStream.Length)
            {
                reader.Read(frameStream.ReadBytes(frameStream.ReadInt32()));
                frames.Add(new FrameReader { Events = reader.Events, Dictionary = reader.Dictionary, Values = reader.Values });
            }
            return frames;
        }

        [Fact]
        public void FirstFrameAnnouncesTheComputerAndItsOsVersion()
        {
            FrameReader frame = Run(Program.CreateServer(), new FrameReader(), 4, 3).Single();
            Assert.Equal(new[] { 5, 7 }, frame.Events.Take(2).Select(e => e.Header));
            Assert.Equal(new[] { "/computer", "/computer/osversion" }, frame.Events.Take(2).Select(e => e.Identifier));
            Assert.Equal("/computer", frame.Events[1].Parent);
            Assert.Equal(Environment.MachineName, frame.Dictionary[frame.Events[0].Id]);
            Assert.Equal(Environment.OSVersion.ToString(), frame.Values[frame.Events[1].Id]);
        }

        [Fact]
        public void EventsComeInTheOrderTheyHappen()
        {
            SensorInt first = new SensorInt("/computer/a", "a", 0, "/computer");
            SensorInt second = new SensorInt("/computer/b", "b", 0, "/computer");
            SensorServer server = new SensorServer(new HardwareComputer(), first, second);
            server.SensorRemoved(first);
            server.SensorRemoved(null);
            FrameReader frame = Run(server, new FrameReader(), 3).Single();
            Assert.Equal(new[] { 5, 7, 7, 8 }, frame.Events.Select(e => e.Header));
            Assert.Equal(new[] { 0, 1, 2, 1 }, frame.Events.Select(e => e.Id));
        }

        [Fact]
        public void UpdateCarriesOnlyChangedAndActiveSensors()
        {
            SensorInt first = new SensorInt("/computer/a", "a", 0, "/computer");
            SensorInt second = new SensorInt("/computer/b", "b", 0, "/computer");
            SensorServer server = new SensorServer(new HardwareComputer(), first, second);
            FrameReader reader = new FrameReader();

            first.SetInt(5);
            List<FrameReader> frames = Run(server, reader, 3, 3);
            Assert.Equal(new Dictionary<int, object> { { 1, 5 } }, frames[0].Values);
            Assert.Empty(frames[1].Values);

            first.SetInt(6);
            second.SetInt(7);
            frames = Run(server, reader, 11, 1, 2, 3);
            Assert.Equal(new Dictionary<int, object> { { 2, 7 } }, frames.Single().Values);
        }

        [Fact]
        public void DictionaryComesOnceInTheNextFrame()
        {
            SensorServer server = new SensorServer(new HardwareComputer(), new SensorInt("/computer/a", "a", 0, "/computer"));
            List<FrameReader> frames = Run(server, new FrameReader(), 4, 3, 3);
            Assert.Equal(new[] { 0, 1 }, frames[0].Dictionary.Keys);
            Assert.Equal("a", frames[0].Dictionary[1]);
            Assert.Null(frames[1].Dictionary);
        }

        [Fact]
        public void SetControllerIsReadAndAnUnknownHeaderEndsTheSensor()
        {
            SensorServer server = new SensorServer(new HardwareComputer());
            int controller = (3 << 16) + 9;
            Assert.Single(Run(server, new FrameReader(), controller, 0, BitConverter.ToInt32(BitConverter.GetBytes(1.5f), 0), 3, 99, 3));
        }
    }
}
