/*
 * An immutable snapshot pairing whether the device is connected with its connection-state text,
 * both set once in the constructor.
 */
namespace TruckPluginTemplate
{
    public class DeviceState
    {
        public string lsmConnectConnectionState { get; private set; }
        public bool connectedToDevice { get; private set; }

        public DeviceState(bool connectedToDevice, string lsmConnectConnectionState)
        {
            this.connectedToDevice = connectedToDevice;            
            this.lsmConnectConnectionState = lsmConnectConnectionState;
        }
    }
}
