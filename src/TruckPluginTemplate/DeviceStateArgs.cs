/*
 * Event arguments carrying one DeviceState snapshot to subscribers, fixed at construction.
 */
using System;

namespace TruckPluginTemplate
{
    public class DeviceStateArgs : EventArgs
    {
        public DeviceState deviceState { get; private set; }
        public DeviceStateArgs(DeviceState deviceState)
        {
            this.deviceState = deviceState;
        }
    }
}
