/*
 * Supplies the front office with the scale device type: a fixed factory code, a description,
 * default settings holding one COM port number, and Create, which builds a Scale for each
 * configured device.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Devices;

namespace Resto.Front.Api.MassaScalesPlugin
{
    internal sealed class ScaleFactory : IScaleFactory, IDisposable
    {
        private readonly List<IDisposable> subscriptions;
        public ScaleFactory()
        {
            subscriptions = new List<IDisposable>();
            DefaultDeviceSettings = InitDefaultDeviceSettings();
        }

        /// <summary>
        /// Disposes each non-null entry of subscriptions; an empty list leaves nothing to do.
        /// </summary>
        public void Dispose()
        {
            if (subscriptions != null)
            {
                foreach (var subscription in subscriptions)
                {
                    if (subscription != null)
                    {
                        subscription.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// The same code is copied into DefaultDeviceSettings.FactoryCode.
        /// </summary>
        public string FactoryCode => "{ED9E5482-B9F5-400B-8468-1B7FA60BA6B0}";

        public string Description => PluginResources.ScaleCodeName;

        public DeviceSettings DefaultDeviceSettings { get; }

        private DeviceSettings InitDefaultDeviceSettings()
        {
            const int minPortNumber = 1;
            const int maxPortNumber = 999;
            return new DeviceSettings
            {
                FactoryCode = FactoryCode,
                Description = Description,
                Settings = new List<DeviceSetting>
                {
                    new DeviceNumberSetting
                    {
                        // Scale.Start looks the port up by this exact name, so renaming it here
                        // makes every device fail with the load-port-setting error; the value is
                        // an integer from 1 to 999, defaulting to 1.
                        Name = "ComPortNumber",
                        Value = minPortNumber,
                        Label = "Номер COM-порта",
                        MaxValue = maxPortNumber,
                        MinValue = minPortNumber,
                        SettingKind = DeviceNumberSettingKind.Int
                    }
                }
            };
        }

        public IScale Create(Guid deviceId, DeviceSettings deviceSettings)
        {
            // The Scale constructor starts the device immediately when the settings have Autorun
            // set.
            return new Scale(deviceId, deviceSettings);
        }
    }
}
