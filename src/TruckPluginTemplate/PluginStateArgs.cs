using System;

namespace TruckPluginTemplate
{
    /// <summary>
    /// Carries the plug-in's busy flag to plug-in-state event handlers.
    /// </summary>
    public class PluginStateArgs : EventArgs
    {
        public bool isBusy { get; private set; }
        public PluginStateArgs(bool isBusy)
        {
            this.isBusy = isBusy;
        }
    }
}
