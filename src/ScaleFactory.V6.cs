using System;
using System.Collections.Generic;
using System.IO.Ports;
using Resto.Front.Api.V6;
using Resto.Front.Api.V6.Data.Device.Settings;
using Resto.Front.Api.V6.Devices;
using System.Linq;

namespace Resto.Front.Api.MassaScalesPlugin
{
  /// <summary>
  /// The host holds this object across a remoting boundary, so it is marshalled by reference.
  /// </summary>
  internal sealed class ScaleFactory : MarshalByRefObject, IScaleFactory, IDisposable
  {
    private readonly List<IDisposable> subscriptions;

    /// <summary>
    /// Override metod for prevent from removing on sleep мode.
    /// <see cref="Front.Api.V6.IFrontPlugin"/> for help.
    /// </summary>
    public override object InitializeLifetimeService()
    {
      // Null disables lease expiry, so the proxy stays valid while the plugin runs.
      return null;
    }
    /// <summary>
    /// Конструктор
    /// </summary>
    public ScaleFactory()
    {
      subscriptions = new List<IDisposable>();
      // Needs CodeName, which reads a resource, so it is built in the constructor rather than as a
      // field initializer.
      DefaultDeviceSettings = InitDefaultDeviceSettings();
    }
    /// <summary>
    /// Метод уничтожения фабрики.
    /// </summary>
    public void Dispose()
    {
      // Nothing adds to this list here, so this loop currently disposes nothing.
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
    /// Код устройства
    /// </summary>
    public string CodeName
    {
      get { return PluginResources.ScaleCodeName; }
    }
    /// <summary>
    /// Параметры устройств
    /// </summary>
    public DeviceSettings DefaultDeviceSettings { get; }
    /// <summary>
    /// Инициализация настроек
    /// </summary>
    private DeviceSettings InitDefaultDeviceSettings()
    {
      const int minPortNumber = 1;
      const int maxPortNumber = 999;

      DeviceSettings settings = new DeviceSettings
      {
        Code = CodeName,
        Settings = new List<DeviceSetting>
        {
          new DeviceNumberSetting
          {
            // Scale.Start looks this setting up by this exact name and casts it to
            // DeviceNumberSetting.
            Name = "ComPortNumber",
            Value = minPortNumber,
            Label = "Номер COM-порта",
            MaxValue = maxPortNumber,
            MinValue = minPortNumber,
            SettingKind = DeviceNumberSettingKind.Integer,
          }
        }
      };
      return settings;
    }
    /// <summary>
    /// Создание и возврат объекта IScale.
    /// </summary>
    /// <param name="deviceId">ID устройства</param>
    /// <param name="deviceSettings">Настройки устройства</param>
    public IScale Create(Guid deviceId, DeviceSettings deviceSettings)
    {
      // The Scale constructor may start the port at once when Autorun is set, but it never throws
      // for a bad port on that first start.
      return new Scale(deviceId, deviceSettings);
    }
  }
}
