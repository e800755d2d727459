/*
 * Stand-in for the front-office host: the context it gives a plug-in. The log writes each line
 * to the console with its level, Shutdown prints the plug-in's request, and RegisterScaleFactory
 * does the host's licence check, which refuses every module here.
 */
using System;
using System.Linq;
using System.Reflection;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api
{
    public interface IFrontPlugin
    {
    }

    public static class PluginContext
    {
        public static PluginOperations Operations { get; } = new PluginOperations();

        public static PluginLog Log { get; } = new PluginLog();

        public static void Shutdown()
        {
            Console.WriteLine("Plug-in asked to be shut down.");
        }
    }

    public sealed class PluginOperations
    {
        public IDisposable RegisterScaleFactory(IScaleFactory scaleFactory)
        {
            // No module is licensed here, so every registration is refused.
            var moduleId = scaleFactory.GetType().Assembly.GetTypes()
                .Select(t => t.GetCustomAttribute<PluginLicenseModuleIdAttribute>())
                .FirstOrDefault(a => a != null)?.ModuleId;
            throw new LicenseRestrictionException($"License for module {moduleId} is missing: the plug-in is not allowed to run.");
        }
    }

    public sealed class PluginLog
    {
        public void Warn(string message)
        {
            Write("WARN", message);
        }

        public void InfoFormat(string format, params object[] args)
        {
            Write("INFO", string.Format(format, args));
        }

        public void ErrorFormat(string format, params object[] args)
        {
            Write("ERROR", string.Format(format, args));
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine($"{level} {message}");
        }
    }
}
