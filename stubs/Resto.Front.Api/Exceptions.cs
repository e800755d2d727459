/*
 * Stand-in for the front-office host: the plug-in attribute and the exceptions that its API
 * throws.
 */
using System;

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message)
        {
        }
    }

    public class DeviceRegistrationException : Exception
    {
        public DeviceRegistrationException(string message) : base(message)
        {
        }
    }

    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message)
        {
        }

        public DeviceException(string message, string cause) : base($"{message} {cause}")
        {
        }
    }
}
