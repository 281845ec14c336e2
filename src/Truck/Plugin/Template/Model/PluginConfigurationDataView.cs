using System;
using System.Collections.Generic;
using System.Net;
using Truck.Configuration.TruckSetup;
using Truck.Plugin.Template.ViewModel;
using TruckPluginTemplate;

namespace Truck.Plugin.Template.Model
{
    /// <summary>
    /// What MainView shows: the servers to choose from, the selected server and remote index, and
    /// whether each differs from the device configuration.
    /// </summary>
    class PluginConfigurationDataView
    {
        public List<DeviceDataView> xtServers { private set; get; }
        public int selectedXtServerIndex { private set; get; }
        public bool selectedServerModified { private set; get; }
        public int remoteLsmIndex { private set; get; }
        public bool remoteLsmIndexModified { private set; get; }

        public PluginConfigurationDataView(List<Device> availableXtServers, LsmConnectConfiguration pluginConfiguration, DeviceConfiguration deviceConfiguration)
        {
            xtServers = new List<DeviceDataView>();
            foreach (Device device in availableXtServers)
            {
                Guid guid;
                Guid.TryParse(device.Guid, out guid);
                IPAddress ipAddress = MainViewModel.getIpAddressFromDevice(device) ?? IPAddress.None;
                xtServers.Add(new DeviceDataView(XtServerIdentifier.FromGuidAndIpAddress(guid, ipAddress), device.Name));
            }

            // Matched by guid when the configured one is valid, else by IP; a configured server
            // missing from the setup is still listed so it can be shown.
            XtServerIdentifier configured = pluginConfiguration.xtServerIdentifier;
            selectedXtServerIndex = -1;
            if (!configured.isEmpty())
            {
                selectedXtServerIndex = xtServers.FindIndex(x => configured.isGuidValid()
                    ? x.xtServerIdentifier.guid == configured.guid
                    : x.xtServerIdentifier.ipAddress.Equals(configured.ipAddress));
                if (selectedXtServerIndex < 0)
                {
                    xtServers.Add(new DeviceDataView(configured, null));
                    selectedXtServerIndex = xtServers.Count - 1;
                }
            }

            selectedServerModified = !deviceConfiguration.xtServerIPAddress.ToString().Equals(configured.ipAddress.ToString());
            remoteLsmIndex = pluginConfiguration.remoteLsmIndex;
            remoteLsmIndexModified = pluginConfiguration.remoteLsmIndex != deviceConfiguration.remoteLsmIndex;
        }
    }
}
