/*
 * Drives a scale through Start, Stop, Setup and RemoveDevice and checks the State and Comment
 * reported after each step. Ports 11 and 12 are backed by VirtualScale for the test's lifetime.
 * Port 997 is never created, so opening it fails. An absent port setting gives a different message
 * from a port that cannot be opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace Resto.Front.Api.MassaScalesPlugin.Tests
{
    public class ScaleLifecycleTests
    {
        /// <summary>
        /// Decodes to 10: status 0x80 marks the weight completed, code 0 selects step 1.0, and
        /// 0x2710 = 10000 counts × 1.0 / 1000.
        /// </summary>
        private static readonly byte[] TenKilograms = { 0x80, 0x00, 0x10, 0x27, 0x00 };

        [Fact]
        public void StartWorksAndStopLeavesOperatingError()
        {
            using var virtualScale = new VirtualScale(11);
            var scale = new ScaleFactory().Create(Guid.NewGuid(), VirtualScale.Settings(11));

            scale.Start();
            Assert.Equal((State.Working, "Scale started."), (scale.GetDeviceInfo().State, scale.GetDeviceInfo().Comment));

            scale.Stop();
            // Stop reports OperatingError rather than ReadyToUse. After it, MeasureWeight refuses
            // with the same message as a scale that was never started.
            Assert.Equal((State.OperatingError, "Scale stopped."), (scale.GetDeviceInfo().State, scale.GetDeviceInfo().Comment));
            Assert.Equal("Scale not started.", Assert.Throws<DeviceException>(() => scale.MeasureWeight()).Message);
        }

        [Fact]
        public void StartAfterFirstLaunchThrowsOnMissingPort()
        {
            // Autorun is off, so Create does not touch the port. The missing port only shows on
            // Start, which both throws and leaves OperatingError behind.
            var scale = new ScaleFactory().Create(Guid.NewGuid(), VirtualScale.Settings(997));

            var e = Assert.Throws<DeviceException>(() => scale.Start());
            Assert.Equal("Interraction with COM port failed.", e.Message);
            Assert.Equal(State.OperatingError, scale.GetDeviceInfo().State);
        }

        [Fact]
        public void MissingPortSettingGivesLoadPortSettingError()
        {
            // The settings list has no ComPortNumber entry, and FactoryCode and Description stay
            // null. Both the autorun attempt in Create and the later explicit Start report the
            // setting error, not the COM port failure.
            var settings = new DeviceSettings { Autorun = true, Settings = new List<DeviceSetting>() };
            var scale = new ScaleFactory().Create(Guid.NewGuid(), settings);

            Assert.Equal((State.OperatingError, "Can't interract with COM port"), (scale.GetDeviceInfo().State, scale.GetDeviceInfo().Comment));
            Assert.Equal("Can't interract with COM port", Assert.Throws<DeviceException>(() => scale.Start()).Message);
        }

        [Fact]
        public void SetupRestartsWorkingScaleOnNewPort()
        {
            // Port 11 has no replies and stays silent, so the 10 kg result can only come from port
            // 12.
            using var silentScale = new VirtualScale(11);
            using var answeringScale = new VirtualScale(12, TenKilograms);
            var scale = new ScaleFactory().Create(Guid.NewGuid(), VirtualScale.Settings(11, autorun: true));
            // A null argument is refused before anything changes. The real Setup below still finds
            // the scale working on port 11.
            Assert.Throws<ArgumentNullException>(() => scale.Setup(null));

            // These settings have autorun off, yet the state stays Working. A scale that was
            // working is started again on the new port.
            scale.Setup(VirtualScale.Settings(12));

            Assert.Equal(State.Working, scale.GetDeviceInfo().State);
            Assert.Equal(10m, scale.MeasureWeight().Weight);
            // Frees port 12 before the using declarations end socat.
            scale.RemoveDevice();
        }

        [Fact]
        public void SetupOnStoppedScaleWaitsForStart()
        {
            using var virtualScale = new VirtualScale(11);
            var scale = new ScaleFactory().Create(Guid.NewGuid(), VirtualScale.Settings(997));

            // Setup on a scale that never started leaves it ReadyToUse. Only the explicit Start
            // makes it Working.
            scale.Setup(VirtualScale.Settings(11));
            Assert.Equal(State.ReadyToUse, scale.GetDeviceInfo().State);

            scale.Start();
            Assert.Equal(State.Working, scale.GetDeviceInfo().State);
            scale.RemoveDevice();
        }

        [Fact]
        public void RemoveDeviceFreesPort()
        {
            using var virtualScale = new VirtualScale(11, TenKilograms);
            var scale = new ScaleFactory().Create(Guid.NewGuid(), VirtualScale.Settings(11, autorun: true));

            scale.RemoveDevice();

            Assert.Equal("Scale not started.", Assert.Throws<DeviceException>(() => scale.MeasureWeight()).Message);
            // The pty behind COM11 is no longer held open by this process.
            var pty = new FileInfo("COM11").ResolveLinkTarget(true).FullName;
            // Following the COM11 link fully gives the pty device. Each entry of /proc/self/fd is
            // a link to what that descriptor holds, so a match would mean the port is still open
            // in this process.
            Assert.DoesNotContain(new DirectoryInfo("/proc/self/fd").GetFiles(), fd => LinkTarget(fd) == pty);
        }

        // Other tests close their descriptors meanwhile, so one listed may be gone.
        private static string LinkTarget(FileInfo fd)
        {
            // Resolving one level is enough for a descriptor link. A descriptor that vanished
            // gives null, which never equals the pty path.
            try
            {
                return fd.ResolveLinkTarget(false)?.FullName;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
