/*
 * Checks the factory's fixed code, description and default settings. It also checks that creating
 * a scale with autorun on a port with no device behind it records the failure in the device info
 * rather than throwing.
 */
using System;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Settings;
using Xunit;

namespace Resto.Front.Api.MassaScalesPlugin.Tests
{
    public class ScaleFactoryTests
    {
        [Fact]
        public void DefaultSettingsHoldOneComPortNumber()
        {
            var factory = new ScaleFactory();

            Assert.Equal("{ED9E5482-B9F5-400B-8468-1B7FA60BA6B0}", factory.DefaultDeviceSettings.FactoryCode);
            // The defaults must carry the same code the factory reports, so that settings can be
            // matched back to this factory.
            Assert.Equal(factory.FactoryCode, factory.DefaultDeviceSettings.FactoryCode);
            Assert.Equal("Scale", factory.Description);
            var setting = Assert.IsType<DeviceNumberSetting>(Assert.Single(factory.DefaultDeviceSettings.Settings));
            Assert.Equal("ComPortNumber", setting.Name);
            // In the tuple order (MinValue, MaxValue, Value), the port number ranges over 1 to 999
            // and starts at 1.
            Assert.Equal((1m, 999m, 1m), (setting.MinValue, setting.MaxValue, setting.Value));
            Assert.Equal(DeviceNumberSettingKind.Int, setting.SettingKind);
        }

        [Fact]
        public void AutorunOnMissingPortGivesOperatingErrorWithoutThrowing()
        {
            // No VirtualScale is made for port 998, so no COM998 link exists and opening it during
            // autorun fails. Create still returns a scale.
            var scale = new ScaleFactory().Create(Guid.NewGuid(), VirtualScale.Settings(998, autorun: true));

            var info = scale.GetDeviceInfo();
            Assert.Equal(State.OperatingError, info.State);
            Assert.Equal("Interraction with COM port failed.", info.Comment);
        }
    }
}
