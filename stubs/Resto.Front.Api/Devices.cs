/*
 * Stand-in for the front-office host: the device interfaces that a scale plug-in implements and
 * the data that passes through them.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;

namespace Resto.Front.Api.Devices
{
    public interface IScaleFactory
    {
        string FactoryCode { get; }

        string Description { get; }

        DeviceSettings DefaultDeviceSettings { get; }

        IScale Create(Guid deviceId, DeviceSettings deviceSettings);
    }

    public interface IScale
    {
        Guid DeviceId { get; }

        string DeviceName { get; }

        DeviceInfo GetDeviceInfo();

        void Start();

        void Stop();

        void Setup(DeviceSettings newSettings);

        void RemoveDevice();

        ScaleWeightResult MeasureWeight();
    }
}

namespace Resto.Front.Api.Data.Device
{
    public enum State
    {
        ReadyToUse,
        Working,
        OperatingError
    }

    public sealed class DeviceInfo
    {
        public State State { get; set; }

        public string Comment { get; set; }

        public DeviceSettings Settings { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public sealed class ScaleWeightResult
    {
        public ScaleWeightResult(decimal weight)
        {
            Weight = weight;
        }

        public decimal Weight { get; }
    }
}

namespace Resto.Front.Api.Data.Device.Settings
{
    public enum DeviceNumberSettingKind
    {
        Int
    }

    public class DeviceSettings
    {
        public string FactoryCode { get; set; }

        public string Description { get; set; }

        public bool Autorun { get; set; }

        public List<DeviceSetting> Settings { get; set; }
    }

    public class DeviceSetting
    {
        public string Name { get; set; }

        public string Label { get; set; }
    }

    public class DeviceNumberSetting : DeviceSetting
    {
        public decimal Value { get; set; }

        public decimal MinValue { get; set; }

        public decimal MaxValue { get; set; }

        public DeviceNumberSettingKind SettingKind { get; set; }
    }
}
