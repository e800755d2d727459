/*
 * Registers a scale factory with the plugin operations when the plugin is constructed, and keeps
 * the returned subscription so that Dispose can release the registration. A license restriction or
 * device exception during registration is logged, the plugin context is asked to shut down, and
 * the constructor returns without throwing.
 */
using Resto.Front.Api.V6;
using Resto.Front.Api.V6.Devices;
using System;
using Resto.Front.Api.V6.Attributes;
using Resto.Front.Api.V6.Exceptions;

namespace Resto.Front.Api.MassaScalesPlugin
{
  [PluginLicenseModuleId(21024301)]
  public sealed class ScalePlugin : IFrontPlugin, IDisposable
  {
    /// <summary>
    /// Подписка на регистрацию фабрики устройств
    /// </summary>
    private readonly IDisposable subscription;

    /// <summary>
    /// Реализуем метод интерфейса <see cref="IDisposable"/>
    /// </summary>
    public void Dispose()
    {
      // The subscription is null when the constructor returned early after a failed registration,
      // so this check skips disposal in that case.
      if (subscription != null)
      {
        subscription.Dispose();
      }
    }
    /// <summary>
    /// Создаем экземпляр плагина и регистрируем фабрику устройств
    /// </summary>
    public ScalePlugin()
    {
      var scaleFactory = new ScaleFactory();
      try
      {
        subscription = PluginContext.Operations.RegisterScaleFactory(scaleFactory);
      }
      catch (LicenseRestrictionException e)
      {
        PluginContext.Log.Warn(e.Message);
        PluginContext.Shutdown();
        return;
      }
      catch (DeviceException e)
      {
        PluginContext.Log.InfoFormat("Scale factory: '{0}' wasn't registered. Reason: {1}",
            scaleFactory.CodeName, e.Message);

        PluginContext.Shutdown();
        return;
      }
      PluginContext.Log.InfoFormat("Scale factory: '{0}' was successfully registered", scaleFactory.CodeName);
    }
  }
}
