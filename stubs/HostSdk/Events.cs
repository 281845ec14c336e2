// Stand-in for the host SDK's plug-in event delegates.
namespace Truck.Configuration.Plugin.Events
{
    public delegate void ConfigurationChangedEventHandler(string pluginName);
    public delegate void PluginIsBusyEventHandler(string pluginName);
    public delegate void PluginIsReadyEventHandler(string pluginName);
    public delegate void SwitchedToAdvancedViewEventHandler();
    public delegate void SwitchedToBasicEventHandler();
}
