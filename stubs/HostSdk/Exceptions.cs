// Stand-in for the host SDK's plug-in exceptions (the constructors the plug-in calls).
using System;

namespace Truck.Configuration.IPlugin
{
    public class InvalidParameterException : Exception
    {
        public InvalidParameterException(string message) : base(message) { }
    }

    public class InvalidConfigurationException : Exception
    {
        public InvalidConfigurationException(string message) : base(message) { }
    }

    public class UnableToApplyConfigurationToProductException : Exception
    {
        public UnableToApplyConfigurationToProductException() { }
        public UnableToApplyConfigurationToProductException(string message) : base(message) { }
    }

    public class UnableToRetrieveConfigurationException : Exception
    {
        public UnableToRetrieveConfigurationException() { }
    }
}
