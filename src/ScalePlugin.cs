/*
 * Entry point of the plugin: its constructor registers a ScaleFactory with the front office and
 * keeps the returned subscription, and Dispose disposes that subscription.
 */
using System;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.MassaScalesPlugin
{
    [PluginLicenseModuleId(21024301)]
    public sealed class ScalePlugin : IFrontPlugin, IDisposable
    {
        private readonly IDisposable subscription;

        public void Dispose()
        {
            if (subscription != null)
            {
                subscription.Dispose();
            }
        }

        public ScalePlugin()
        {
            var scaleFactory = new ScaleFactory();
            try
            {
                // On a license restriction or a registration failure the reason is logged, the
                // plugin shuts itself down through PluginContext.Shutdown, and subscription stays
                // null, which Dispose tolerates.
                subscription = PluginContext.Operations.RegisterScaleFactory(scaleFactory);
            }
            catch (LicenseRestrictionException e)
            {
                PluginContext.Log.Warn(e.Message);
                PluginContext.Shutdown();
                return;
            }
            catch (DeviceRegistrationException e)
            {
                PluginContext.Log.InfoFormat("Scale factory: '{0}' ({1}) wasn't registered. Reason: {2}", scaleFactory.FactoryCode, scaleFactory.Description, e.Message);
                PluginContext.Shutdown();
                return;
            }

            PluginContext.Log.InfoFormat("Scale factory: '{0}' ({1}) was successfully registered", scaleFactory.FactoryCode, scaleFactory.Description);
        }
    }
}
