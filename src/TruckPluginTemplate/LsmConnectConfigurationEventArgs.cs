/*
 * Stores both configurations as passed, without null checks; the private setters let a handler
 * read either one but not reassign it.
 */
using System;

namespace TruckPluginTemplate
{
    /// <summary>
    /// Carries the plug-in and device configurations to configuration-change event handlers.
    /// </summary>
    public class LsmConnectConfigurationEventArgs : EventArgs
    {
        public LsmConnectConfiguration pluginConfiguration { get; private set; }
        public DeviceConfiguration deviceConfiguration { get; private set; }
        public LsmConnectConfigurationEventArgs(LsmConnectConfiguration pluginConfiguration, DeviceConfiguration deviceConfiguration)
        {
            this.pluginConfiguration = pluginConfiguration;
            this.deviceConfiguration = deviceConfiguration;
        }
    }
}
