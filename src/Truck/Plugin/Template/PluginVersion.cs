namespace Truck.Plugin.Template
{
    /// <summary>
    /// Content of PluginVersion.txt, read as JSON.
    /// </summary>
    public class PluginVersion
    {
        public string VersionName { get; set; }
    }
}
