/*
 * Keeps a plugin-side target configuration for an LSM device in line with the device itself and
 * with the truck setup, all held in one private LsmConnectState object. UI calls switch between
 * offline and online modes, and they import, check, export and apply settings. The target server
 * is resolved by Guid or IP address against server lists deserialized from the setup gateway.
 * Going online or refreshing connects an Ember+ adapter, requests the device configuration and
 * blocks for up to two seconds until the ready callback fires. After that, parameter-change
 * callbacks keep the state current. Each change reaches listeners through the three events, which
 * are only ever raised later, in delegates posted to the GUI dispatcher at background priority.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using EmberPlus.Core;
using EVS.Logging;
using Newtonsoft.Json;
using TruckPluginTemplate;
using Truck.Configuration.TruckSetup;
using Truck.Configuration.IPlugin;

namespace Truck.Plugin.Template.ViewModel
{
    public class MainViewModel
    {
        #region Constructor
        /// <summary>
        /// The dispatcher is kept for every later notification. No connection is made here, so the
        /// object stays offline until SwitchToOnlineMode supplies a device address.
        /// </summary>
        public MainViewModel(Dispatcher UiDispatcher)
        {
            _GuiDispatcher = UiDispatcher;
        }
        #endregion

        #region events

        /// <summary>
        /// These events are invoked only inside delegates that the notify methods post to the GUI
        /// dispatcher. Handlers therefore run on the dispatcher thread some time after the change,
        /// not inside the call that caused it.
        /// </summary>
        public event LsmConnectConfigurationEventHandler pluginConfigurationChangeEventHandler;
        public event DeviceStateEventHandler deviceStateChangeEventHandler;
        public event PluginStateEventHandler pluginStateChangeEventHandler;
        public delegate void LsmConnectConfigurationEventHandler(object sender, LsmConnectConfigurationEventArgs args);
        public delegate void DeviceStateEventHandler(object sender, DeviceStateArgs args);
        public delegate void PluginStateEventHandler(object sender, PluginStateArgs args);
        #endregion

        #region IPlugin interface implementation
        /// <summary>
        /// Every setup lookup reads through this gateway. While it is null, getAvailableXtServers
        /// logs and returns an empty list, so Guid and IP resolution find nothing and
        /// CheckConfiguration reports the server as missing from the setup.
        /// </summary>
        public Truck.Configuration.TruckSetup.ITruckSetupGateway truckSetupGateway
        {
            get
            {
                return _truckSetupGateway;
            }
            set
            {
                _truckSetupGateway = value;
            }
        }
        #endregion

        #region groups definition

        /// <summary>
        /// This single mutable state is shared by public calls and adapter callbacks. It holds the
        /// desired plugin configuration, the configuration last read from the device, the adapter
        /// and the connection statuses the device reports.
        /// </summary>
        private LsmConnectState _lsmConnectState = new LsmConnectState();

        #endregion

        #region IP plugin public interface

        /// <summary>
        /// Closes the adapter and forgets the device address and mask. Afterwards Connect refuses
        /// to connect, and CheckConfiguration skips the same-network test, which needs both values.
        /// </summary>
        public void SwitchToOfflineMode()
        {
			Disconnect();
			_deviceIpAddress = null;
			_subnetMask = null;
		}

		/// <summary>
		/// Any previous adapter is closed first, so that the new address is the one used.
		/// RetrieveConfiguration(false) then connects and reads the device, and keeps the plugin
		/// configuration unless it is still the default. On failure the new address stays stored
		/// and the exception is thrown.
		/// </summary>
		public void SwitchToOnlineMode(IPAddress ipAddress, IPAddress subnetMask)
		{
			Disconnect();
			_deviceIpAddress = ipAddress;
			_subnetMask = subnetMask;
			if (!RetrieveConfiguration(false))
			{
				throw new UnableToRetrieveConfigurationException();
			}
        }

        public XtServerIdentifier evsServerIdentifier
        {
            set
            {
                // The change is made on a clone so that the comparison still sees the old value.
                // Assigning into the stored object directly would make Equals always true, and no
                // change would be announced. Setting an equal value does nothing and raises no
                // event.
                LsmConnectConfiguration pluginConfiguration = (LsmConnectConfiguration)_lsmConnectState.pluginConfiguration.Clone();
                pluginConfiguration.xtServerIdentifier = value;
                if (!pluginConfiguration.Equals(_lsmConnectState.pluginConfiguration))
                {
                    _lsmConnectState.pluginConfiguration = pluginConfiguration;
                    LoggingManager.Instance.AddLog(LoggingLevel.Info, "XT server identifier change: " + _lsmConnectState.pluginConfiguration.ToString());
                    notifyConfigurationChange();
                }
            }
        }

        public int remoteLsmIndex
        {
            set
            {
                // Uses the same clone, compare and replace steps as the identifier setter, but
                // without logging.
                LsmConnectConfiguration pluginConfiguration = (LsmConnectConfiguration)_lsmConnectState.pluginConfiguration.Clone();
                pluginConfiguration.remoteLsmIndex = value;
                if (!pluginConfiguration.Equals(_lsmConnectState.pluginConfiguration))
                {
                    _lsmConnectState.pluginConfiguration = pluginConfiguration;
                    notifyConfigurationChange();
                }
            }
        }
        public LsmConnectConfiguration pluginConfiguration
        {
            get
            {
                // Returns a clone, so callers cannot alter the stored configuration except through
                // the setters or an import.
                return (LsmConnectConfiguration)_lsmConnectState.pluginConfiguration.Clone();
            }
        }

        public DeviceConfiguration deviceConfiguration
        {
            get
            {
                // Returns a clone of the device-side configuration, so a caller's edits never
                // touch what the device reported.
                return (DeviceConfiguration)_lsmConnectState.deviceConfiguration.Clone();
            }
        }

        public void ImportConfiguration(string filePath)
        {
            LsmConnectConfiguration pluginConfiguration = LsmConnectConfiguration.Import(filePath);
            // Import yields null for unreadable data. The current configuration is then left
            // unchanged and no event fires.
            if (pluginConfiguration == null)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.Info, "ImportConfiguration - invalid data in configuration file");
                return;
            }

            bool hasEnoughInformation = false;

            //Complete the imported configuration with Guid or IP-address if necessary
            //  by parsing the setup, if possible.
            if (pluginConfiguration.xtServerIdentifier.isGuidValid())
            {
                Device xtServer = getDeviceFromGuid(pluginConfiguration.xtServerIdentifier.guid.ToString());
                if (xtServer == null)
                {
                    LoggingManager.Instance.AddLog(LoggingLevel.Info, "ImportConfiguration - XT server Guid not present in truck setup: " + pluginConfiguration.xtServerIdentifier.ToString());
                }
                else
                {
                    IPAddress ipAddress = getIpAddressFromDevice(xtServer);
                    if (ipAddress != null)
                    {
                        pluginConfiguration.xtServerIdentifier = XtServerIdentifier.FromGuidAndIpAddress(pluginConfiguration.xtServerIdentifier.guid, ipAddress);
                        LoggingManager.Instance.AddLog(LoggingLevel.Info, "ImportConfiguration - XT server identifier updated from device GUI: " + pluginConfiguration.xtServerIdentifier.ToString());
                    }
                    else
                    {
                        pluginConfiguration.xtServerIdentifier = XtServerIdentifier.FromGuid(pluginConfiguration.xtServerIdentifier.guid);
                        LoggingManager.Instance.AddLog(LoggingLevel.Info, "ImportConfiguration - XT server identified only by its guid: " + pluginConfiguration.xtServerIdentifier.ToString());
                    }
                    hasEnoughInformation = true;
                }
            }
            // Reached when the Guid was invalid or was not found in the setup.
            if (!hasEnoughInformation && pluginConfiguration.xtServerIdentifier.isIpAdressValid())
            {
                Device xtServer = getDeviceFromIpAddress(pluginConfiguration.xtServerIdentifier.ipAddress);
                if (xtServer != null)
                {
                    Guid guid = Guid.Empty;
                    if (Guid.TryParse(xtServer.Guid, out guid))
                    {
                        pluginConfiguration.xtServerIdentifier = XtServerIdentifier.FromGuidAndIpAddress(guid, pluginConfiguration.xtServerIdentifier.ipAddress);
                        LoggingManager.Instance.AddLog(LoggingLevel.Info, "ImportConfiguration - XT server identifier updated from IP address: " + pluginConfiguration.xtServerIdentifier.ToString());
                        hasEnoughInformation = true;
                    }
                }
                // Reached with a valid IP whose device is missing from the setup or whose Guid
                // text does not parse.
                if (!hasEnoughInformation)
                {
                    pluginConfiguration.xtServerIdentifier = XtServerIdentifier.FromIpAddress(pluginConfiguration.xtServerIdentifier.ipAddress);
                    LoggingManager.Instance.AddLog(LoggingLevel.Info, "ImportConfiguration - XT server identified only by its IP address: " + pluginConfiguration.xtServerIdentifier.ToString());
                    hasEnoughInformation = true;
                }
            }
            // Reached only when neither a usable Guid nor a valid IP exists. The stored
            // configuration stays as it was.
            if (!hasEnoughInformation)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.Info, "ImportConfiguration - Import failed, configuration is invalid: " + pluginConfiguration.ToString());
                return;
            }

            // An import equal to the stored configuration is dropped without an event, so
            // importing the same file twice notifies only once.
            if (pluginConfiguration.Equals(_lsmConnectState.pluginConfiguration))
            {
                LoggingManager.Instance.AddLog(LoggingLevel.Info, "ImportConfiguration - configuration unchanged");
                return;
            }

            _lsmConnectState.pluginConfiguration = pluginConfiguration;
            LoggingManager.Instance.AddLog(LoggingLevel.Info, "ImportConfiguration - configuration successfully imported: " + _lsmConnectState.pluginConfiguration.ToString());
            notifyConfigurationChange();
        }

		/// <summary>
		/// Passing true rebuilds the plugin configuration from the device, which discards local
		/// edits. An exception is thrown when the device cannot be reached or read.
		/// </summary>
		public void RefreshConfiguration()
		{
			if (!RetrieveConfiguration(true))
			{
				throw new UnableToRetrieveConfigurationException();
			}
		}

		/// <summary>
		/// This method either returns true or throws. A validation failure raises
		/// InvalidConfigurationException. An unreadable device configuration, an unresolvable
		/// address or a failed write raises UnableToApplyConfigurationToProductException.
		/// </summary>
		public bool ApplyConfiguration()
		{
			string errorMessage = string.Empty;

			if (!CheckConfiguration(out errorMessage))
			{
				throw new InvalidConfigurationException(errorMessage);
			}

			// While already connected, the device configuration is taken as current, because the
			// parameter-change callbacks keep it updated. Only a disconnected adapter triggers a
			// fresh read.
			bool configurationUpToDate = true;
			if (!_lsmConnectState.connectedToDevice)
			{
				configurationUpToDate = RetrieveConfiguration(false);
			}

			bool applySucceeded = false;
            if  (!configurationUpToDate)
            {
                errorMessage = "Device configuration cannot be retrieved";
            }
            else
            {
                // A stored IP wins. Otherwise the first IP of the setup device with the configured
                // Guid is used. If neither gives an address, nothing is written, and the exception
                // carries whatever text CheckConfiguration left in errorMessage.
                IPAddress ipAddress = _lsmConnectState.pluginConfiguration.xtServerIdentifier.isIpAdressValid() ? 
                                        _lsmConnectState.pluginConfiguration.xtServerIdentifier.ipAddress : 
                                        getIpAddressFromGuid(_lsmConnectState.pluginConfiguration.xtServerIdentifier.guid.ToString());

                if (ipAddress != null)
                {
                    // The three writes run in order, and each runs only if the previous one
                    // succeeded. The connect request goes last, so the device is asked to connect
                    // only after both target values were accepted. A failure midway can leave the
                    // earlier values written.
                    applySucceeded = _lsmConnectState.emberAdapter.ModifyParameterValue(_XtServerIpAddressIdentifier, ipAddress.ToString());
                    if (applySucceeded) { applySucceeded = _lsmConnectState.emberAdapter.ModifyParameterValue(_RemoteLsmIndexIdentifier, _lsmConnectState.pluginConfiguration.remoteLsmIndex.ToString()); }
                    if (applySucceeded) { applySucceeded = _lsmConnectState.emberAdapter.ModifyParameterValue(_ConnectRequestIdentifier, "1"); }

                    if (!applySucceeded)
                    {
                        errorMessage = "Modifying configuration on device " + _lsmConnectState.emberAdapter.hostName + " failed";
                    }
                }
			}

            if (!applySucceeded)
            {
                throw new UnableToApplyConfigurationToProductException(errorMessage);
            }

			return applySucceeded;
		}

        /// <summary>
        /// Aligns the stored identifier with the current setup, editing the stored configuration in
        /// place and notifying on each change. With a valid Guid, a device missing from the setup
        /// clears the identifier, and a device whose first IP differs replaces the IP. With only a
        /// valid IP, a matching device supplies its Guid. Returns true only when something changed.
        /// </summary>
        public bool UpdatePluginConfiguration()
        {
            bool deviceUpdated = false;

            //Update plugin configuration with available information from setup
            if (_lsmConnectState.pluginConfiguration.xtServerIdentifier.isGuidValid())
            {
                Device xtServerFromGuid = getDeviceFromGuid(_lsmConnectState.pluginConfiguration.xtServerIdentifier.guid.ToString());
                if (xtServerFromGuid == null)
                {
                    //Remove device from config if Guid is not found in setup
                    _lsmConnectState.pluginConfiguration.xtServerIdentifier = XtServerIdentifier.NewInstance();
                    LoggingManager.Instance.AddLog(LoggingLevel.Info, "Plugin config updated - device removed from truck setup: " + _lsmConnectState.pluginConfiguration.ToString());
                    notifyConfigurationChange();
                    deviceUpdated = true;
                }
                else
                {
                    //Update device IP address from config if Guid is found in setup
                    IPAddress ipAddress = getIpAddressFromDevice(xtServerFromGuid);
                    // Addresses are compared as text, so an equal address raises no event. A
                    // device whose first IP does not parse changes nothing.
                    if (ipAddress != null && !_lsmConnectState.pluginConfiguration.xtServerIdentifier.ipAddress.ToString().Equals(ipAddress.ToString()))
                    {
                        _lsmConnectState.pluginConfiguration.xtServerIdentifier = XtServerIdentifier.FromGuidAndIpAddress(_lsmConnectState.pluginConfiguration.xtServerIdentifier.guid, ipAddress);
                        LoggingManager.Instance.AddLog(LoggingLevel.Info, "Plugin config updated from device GUI: " + _lsmConnectState.pluginConfiguration.ToString());
                        notifyConfigurationChange();
                        deviceUpdated = true;
                    }
                }
            }
            //Update device GUID from config if IP address is found in setup
            else if (_lsmConnectState.pluginConfiguration.xtServerIdentifier.isIpAdressValid())
            {
                // Only the first listed address of each server is matched. A device whose Guid
                // text does not parse leaves the identifier as it is.
                Device xtServerFromIpAddress = getDeviceFromIpAddress(_lsmConnectState.pluginConfiguration.xtServerIdentifier.ipAddress);
                Guid guid = Guid.Empty;
                if (xtServerFromIpAddress != null && Guid.TryParse(xtServerFromIpAddress.Guid, out guid))
                {
                    _lsmConnectState.pluginConfiguration.xtServerIdentifier = XtServerIdentifier.FromGuidAndIpAddress(guid, _lsmConnectState.pluginConfiguration.xtServerIdentifier.ipAddress);
                    LoggingManager.Instance.AddLog(LoggingLevel.Info, "Plugin config updated from device IP address: " + _lsmConnectState.pluginConfiguration.ToString());
                    notifyConfigurationChange();
                    deviceUpdated = true;
                }
            }

            return deviceUpdated;
        }



        /// <summary>
        /// UpdatePluginConfiguration runs first, so validating can itself change the configuration
        /// and raise events. Once the configuration's own check passes, the server must exist in
        /// the setup by Guid. In online mode its IP must also be valid and on the device's network.
        /// Finally, its base configuration must be one of three accepted strings.
        /// </summary>
        public bool CheckConfiguration(out string errorMessage)
		{
            UpdatePluginConfiguration();

			bool isValid = _lsmConnectState.pluginConfiguration.CheckConfiguration(out errorMessage);

			if (isValid)
			{
                Device xtServer = getDeviceFromGuid(_lsmConnectState.pluginConfiguration.xtServerIdentifier.guid.ToString());
                if (xtServer == null)
                {
                    isValid = false;
                    errorMessage = "The selected XT server with " + _lsmConnectState.pluginConfiguration.xtServerIdentifier.ipAddress.ToString() + " as IP address is not included in the setup";
                }
                else
                {
                    // The same-network test needs both the device address and the mask, so it is
                    // skipped in offline mode.
                    if (_deviceIpAddress != null && _subnetMask != null)
                    {
                        if (!_lsmConnectState.pluginConfiguration.xtServerIdentifier.isIpAdressValid())
                        {
                            errorMessage = "Define a valid IP address for EVS server " + xtServer.Name;
                            isValid = false;
                        }
                        else if (!GetNetworkAddress(_lsmConnectState.pluginConfiguration.xtServerIdentifier.ipAddress, _subnetMask).Equals(GetNetworkAddress(_deviceIpAddress, _subnetMask)))
                        {
                            errorMessage = "The LSMConnect must be in the same network as the server PC LAN.";
                            isValid = false;
                        }
                    }

                    if (isValid)
                    {
                        // Copies the product list and takes the first product whose Type equals a
                        // fixed string. Products with a null Type are skipped. A missing product
                        // or base configuration value only logs and keeps the result valid.
                        Product multicamProduct = new List<Product>(xtServer.Products).Find(x => (x.Type != null && x.Type.Equals("Multicam")));
                        if (multicamProduct == null)
                        {
                            LoggingManager.Instance.AddLog(LoggingLevel.Info, "Multicam product information cannot be retrieved");
                        }
                        else
                        {
                            // The base configuration is read as text through the gateway. The
                            // comparison below is exact and case-sensitive.
                            string baseConfig = truckSetupGateway.GetProductParameterValue(multicamProduct.Guid, "/channels/baseconfig");
                            if (baseConfig == null)
                            {
                                LoggingManager.Instance.AddLog(LoggingLevel.Info, "Base configuration value cannot be retrieved");
                            }
                            else if (baseConfig != "Multicam LSM" && baseConfig != "XSense" && baseConfig != "Replay-Only LSM")
                            {
                                errorMessage = "LSM.connect cannot be used with a server whose base configuration is " + baseConfig;
                                isValid = false;
                            }
                        }
                    }
                }
            }

            return isValid;
		}

		/// <summary>
		/// True when the plugin configuration is not equivalent to the device configuration. It is
		/// also true when they are equivalent but the device is not connected with exactly those
		/// values and no connection process is running. Example: equal settings, server status
		/// Connecting and process Idle give true; the same with process Running gives false.
		/// </summary>
		public bool IsConfigurationModified()
		{
			bool configurationModified = false;
			if (!_lsmConnectState.pluginConfiguration.isEquivalent(_lsmConnectState.deviceConfiguration))
			{
				LoggingManager.Instance.AddLog(LoggingLevel.Info, "Config modified, plugin: " + _lsmConnectState.pluginConfiguration.ToString() + " != device: " + _lsmConnectState.deviceConfiguration.ToString());
				configurationModified = true;
			}
			else if (!isConfigurationActivatedOnDevice() && _lsmConnectState.connectionProcessStatus != LsmConnectState.ConnectionProcessStatus.Running)
			{
				configurationModified = true;
			}
			return configurationModified;
		}

		public void ExportConfiguration(string filePath)
		{
			_lsmConnectState.pluginConfiguration.Export(filePath);
		}

        public void ExportConfigurationSummary(string filePath)
		{
            // The summary receives the server list freshly read from the setup on each call.
            _lsmConnectState.pluginConfiguration.ExportSummary(filePath, getAvailableXtServers(truckSetupGateway));
		}

        public string GetParameterValue(string parameterID)
        {
            // The parameter text is produced with the current server list, so names can follow
            // setup changes.
            return _lsmConnectState.pluginConfiguration.GetParameterValue(parameterID, getAvailableXtServers(truckSetupGateway));
        }

        public ReadOnlyDictionary<string, string> GetUniqueValuePairs()
        {
            return _lsmConnectState.pluginConfiguration.GetUniqueValuePairs();
        }

        /// <summary>
        /// Being static, this method works without an instance. It reads and deserializes the whole
        /// setup on every call, so each lookup helper sees the current setup. It never returns
        /// null: a missing gateway, setup or device list logs which one and gives an empty list.
        /// </summary>
        public static List<Device> getAvailableXtServers(ITruckSetupGateway truckSetupGateway)
        {
            List<Device> availableXtServers = new List<Device>();
            if (truckSetupGateway == null)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.Info, "truckSetupGateway is NULL");
            }
            else if (truckSetupGateway.GetSetup() == null)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.Info, "truckSetupGateway.GetSetup() is NULL");
            }
            else
            {
                // GetSetup is called a second time here, separately from the null check above.
                TruckSetup truckSetup = TruckSetup.Deserialize(truckSetupGateway.GetSetup());
                if (truckSetup == null)
                {
                    LoggingManager.Instance.AddLog(LoggingLevel.Info, "trucksetup is NULL");
                }
                else
                {
                    if (truckSetup.Devices.Count == 0)
                    {
                        LoggingManager.Instance.AddLog(LoggingLevel.Info, "trucksetup: device list is empty");
                    }
                    else
                    {
                        // Keeps only devices whose family string matches exactly, in setup order.
                        // Find in the helpers therefore returns the first match when several
                        // servers share an address or Guid.
                        availableXtServers.AddRange(new List<Device>(truckSetup.Devices).FindAll(device => "EVS Server" == device.DeviceFamily));
                    }
                }
            }
            return availableXtServers;
        }

        public static string GetUserFriendlyParameterName(string parameterID)
        {
            return LsmConnectConfiguration.GetUserFriendlyParameterName(parameterID);
        }
        #endregion

        #region private methods
        /// <summary>
        /// True only when the device reports a Connected server whose address text and remote index
        /// both match the device configuration. A Connecting or NotConnected status always gives
        /// false.
        /// </summary>
        private bool isConfigurationActivatedOnDevice()
		{
			bool configurationIsActivated = false;
			if (   (_lsmConnectState.xtServerConnectionStatus == LsmConnectState.XtServerConnectionStatus.Connected)
                && (_lsmConnectState.connectedXtServerIpAddress.Equals(_lsmConnectState.deviceConfiguration.xtServerIPAddress.ToString()))
				&& (_lsmConnectState.connectedRemoteLsmIndex == _lsmConnectState.deviceConfiguration.remoteLsmIndex))
			{
				configurationIsActivated = true;
            }

			return configurationIsActivated;
        }

        /// <summary>
        /// Logs each device's family, name and first address, or an empty address when it has none.
        /// A null setup logs nothing.
        /// </summary>
        private void printTruckSetup(TruckSetup truckSetup)
        {
            if (truckSetup != null)
            {
                foreach (Device device in truckSetup.Devices)
                {
                    string ipAddress = ((device.IPAddresses != null) && (device.IPAddresses.Count > 0)) ? device.IPAddresses[0] : string.Empty;
                    LoggingManager.Instance.AddLog(LoggingLevel.Info, "Device: type: " + device.DeviceFamily + " - name: " + device.Name + " - IPAddress: " + ipAddress);
                }
            }
        }

        #endregion

        #region private members
        private ITruckSetupGateway _truckSetupGateway;

		/// <summary>
		/// The device's own address and mask, both null in offline mode. Connect needs the address,
		/// and the network test in CheckConfiguration needs both.
		/// </summary>
		private IPAddress _deviceIpAddress;
		private IPAddress _subnetMask;

        private Dispatcher _GuiDispatcher;
        /// <summary>
        /// These identifiers are used as keys into the configuration dictionary from the ready
        /// callback and are matched against changed parameter identifiers. They must equal the
        /// device's parameter names exactly.
        /// </summary>
        private static string _versionCodeIdentifier = "Version code";
        private static string _XtServerIpAddressIdentifier = "XT server IP address";
        private static string _RemoteLsmIndexIdentifier = "Remote LSM index";
        private static string _ConnectRequestIdentifier = "Connect request";
        private static string _applicationStatusIdentifier = "Application status";
        private static string _connectionProcessStatusIdentifier = "Connection process status";
        private static string _xtServerConnectionStatusIdentifier = "XT server connection status";
        private static string _xtServerConnectionErrorIdentifier = "XT server connection error";
        private static string _ConnectedXtServerIpAddressIdentifier = "Connected XT server IP address";
        private static string _ConnectedRemoteLsmIndexIdentifier = "Connected remote LSM index";
		/// <summary>
		/// Set by adapter_ConfigurationReadyEvent and awaited by RetrieveConfiguration. Because it
		/// resets automatically, a successful wait consumes the signal.
		/// </summary>
		private AutoResetEvent configurationReadyEvent = new AutoResetEvent(false);

        /// <summary>
        /// Backing field for isBuzy. It is true only while Connect waits on the adapter.
        /// </summary>
        private bool _isBuzy;

        /// <summary>
        /// Holds everything known about the device link and derives the connection-state text shown
        /// to listeners.
        /// </summary>
        private class LsmConnectState
		{
            /// <summary>
            /// Starts with a default plugin configuration and reset device state. No adapter exists
            /// until initializeEmberPlusAdapter creates one.
            /// </summary>
            public LsmConnectState()
            {
                pluginConfiguration = new LsmConnectConfiguration();
                resetDevicestate();
            }

            public EmberPlusConsumer emberAdapter { get; set; }

            /// <summary>
            /// Recomputed on every read, so it turns false as soon as the adapter is dropped or
            /// reports itself disconnected.
            /// </summary>
            public bool connectedToDevice { get { return (emberAdapter != null && emberAdapter.Connected); } }

            public LsmConnectConfiguration pluginConfiguration { get; set; }
            public DeviceConfiguration deviceConfiguration { get; set; }
            public ApplicationStatus applicationStatus { get; set; }
            public ConnectionProcessStatus connectionProcessStatus { get; set; }
            public XtServerConnectionStatus xtServerConnectionStatus { get; set; }
            public XtServerConnectionError xtServerConnectionError { get; set; }
            /// <summary>
            /// Kept as text because it is copied straight from the device. It starts as the text of
            /// IPAddress.None, 255.255.255.255.
            /// </summary>
            public string connectedXtServerIpAddress { get; set; }
            public int connectedRemoteLsmIndex { get; set; }
            public int deviceVersionCode { get; set; }

            /// <summary>
            /// The only device version code accepted. For any other code, RetrieveConfiguration
            /// fails and getConnectionState reports incompatibility.
            /// </summary>
            public static int _supportedDeviceVersionCode = 2;

            /// <summary>
            /// Combines the adapter's connected flag with a readable state text. The server list is
            /// used only to turn the connected address into a name.
            /// </summary>
            public DeviceState getDeviceState(IList<Device> availableXtServers)
            {
                return new DeviceState(connectedToDevice, getConnectionState(availableXtServers));
            }

            /// <summary>
            /// Returns the device side to its not-connected defaults. The plugin configuration, the
            /// adapter and xtServerConnectionError are left as they are.
            /// </summary>
            public void resetDevicestate()
            {
                deviceConfiguration = new DeviceConfiguration();
                applicationStatus = ApplicationStatus.NotStarted;
                connectionProcessStatus = ConnectionProcessStatus.Idle;
                xtServerConnectionStatus = XtServerConnectionStatus.NotConnected;
                connectedRemoteLsmIndex = 0;
                connectedXtServerIpAddress = IPAddress.None.ToString();
                deviceVersionCode = 0;
            }

            /// <summary>
            /// Returns empty text while not connected. Otherwise it checks, in order: version
            /// mismatch, application not started, a running connection process, then the server
            /// connection status. Example: version 2, started, process Idle, status Connected and
            /// index 1 give "Connected to &lt;name&gt;, Remote 2", because indexes are shown
            /// one-based.
            /// </summary>
            private string getConnectionState(IList<Device> availableXtServers)
            {
                string connectionState = string.Empty;
                if (connectedToDevice)
                {
                    if (deviceVersionCode != _supportedDeviceVersionCode)
                    {
                        connectionState = "Incompatible LSMConnect version";
                    }
                    else if (applicationStatus == ApplicationStatus.NotStarted)
                    {
                        connectionState = "LSMConnect not started";
                    }
                    else
                    {
                        string xtServerName = getXtServerName(availableXtServers, connectedXtServerIpAddress);

                        if (connectionProcessStatus == ConnectionProcessStatus.Running)
                        {
                            connectionState = "Connection to " + xtServerName + ", Remote " + (connectedRemoteLsmIndex + 1) + " pending...";
                        }
                        else switch (xtServerConnectionStatus)
                        {
                            case XtServerConnectionStatus.NotConnected: connectionState = getConnectionErrorDescription(xtServerName, xtServerConnectionError); break;
                            case XtServerConnectionStatus.Connecting: connectionState = "Connecting to " + xtServerName + ", Remote " + (connectedRemoteLsmIndex + 1); break;
                            case XtServerConnectionStatus.Connected: connectionState = "Connected to " + xtServerName + ", Remote " + (connectedRemoteLsmIndex + 1); break;
                            default: break;
                        }
                    }
                }
                return connectionState;
            }

            /// <summary>
            /// Unknown, and any value without its own case, falls to the default text. NoError
            /// gives the same text as the initial value.
            /// </summary>
            private static string getConnectionErrorDescription(string serverName, XtServerConnectionError xtServerConnectionError)
            {
                string connectionErrorDescription = "Not connected to LSM";
                switch (xtServerConnectionError)
                {
                    case XtServerConnectionError.MulticamStopped: connectionErrorDescription = serverName + " unreacheable - The multicam on " + serverName + " has been stopped"; break;
                    case XtServerConnectionError.LSMAssociationRemoved: connectionErrorDescription = "Disconnected - The LSM on " + serverName + " has been deactivated"; break;
                    case XtServerConnectionError.EventCallbackTimeout: connectionErrorDescription = serverName + " unreacheable - Check your IT multicast infrastructure"; break;
                    case XtServerConnectionError.LSMAlreadyAssociated: connectionErrorDescription = serverName + " unreacheable - LSM already connected to another tablet"; break;
                    case XtServerConnectionError.InvalidBaseConfiguration: connectionErrorDescription = serverName + " unreacheable - Invalid base configuration"; break;
                    case XtServerConnectionError.LSMNotActivated: connectionErrorDescription = serverName + " unreacheable"; break;
                    case XtServerConnectionError.LSMAssociationFailed: connectionErrorDescription = serverName + " unreacheable - LSM Association failed"; break;
                    case XtServerConnectionError.NoError: connectionErrorDescription = "Not connected to LSM"; break;
                    default: connectionErrorDescription = serverName + " unreacheable"; break;
                }

                return connectionErrorDescription;
            }

            /// <summary>
            /// Falls back to the address text itself when the list is null or no server's first
            /// address matches it.
            /// </summary>
            private static string getXtServerName(IList<Device> availableXtServers, string connectedXtServerIpAddress)
            {
                string xtServerName = connectedXtServerIpAddress;
                if (availableXtServers != null)
                {
                    foreach (Device device in availableXtServers)
                    {
                        if ((device.IPAddresses != null) && (device.IPAddresses.Count > 0) && (device.IPAddresses[0].ToString().Equals(connectedXtServerIpAddress)))
                        {
                            xtServerName = device.Name;
                            break;
                        }
                    }
                }

                return xtServerName;
            }

            public enum ApplicationStatus
            {
                NotStarted = 0,
                Started = 1,
            }

            public enum ConnectionProcessStatus
            {
                Idle = 0,
                Running = 1,
            }

            /// <summary>
            /// The numeric values equal the device's codes, and ToXtServerConnectionStatus casts 0
            /// to 2 directly onto them.
            /// </summary>
            public enum XtServerConnectionStatus
            {
                NotConnected = 0,
                Connecting = 1,
                Connected = 2,
            }

            /// <summary>
            /// ToXtServerConnectionError casts 0 to 8 directly, so a new member needs that upper
            /// bound raised as well.
            /// </summary>
            public enum XtServerConnectionError
            {
                NoError = 0,
                Unknown = 1,
                MulticamStopped = 2,
                LSMAssociationRemoved = 3,
                EventCallbackTimeout = 4,
                LSMAlreadyAssociated = 5,
                InvalidBaseConfiguration = 6,
                LSMNotActivated = 7,
                LSMAssociationFailed = 8,
            }
        }

        /// <summary>
        /// Private shorthand for the state's connectedToDevice.
        /// </summary>
        private bool Connected
        {
            get
            {
                return _lsmConnectState.connectedToDevice;
            }
        }

        /// <summary>
        /// Each set raises a plugin-state event, even when the value is unchanged. The setter is
        /// private, so only Connect toggles it.
        /// </summary>
        public bool isBuzy
        {
            get
            {
                return _isBuzy;
            }

            private set
            {
                _isBuzy = value;
                notifyPluginStateChange();
            }
        }

        /// <summary>
        /// Reuses the existing adapter, or creates one for the device address, then calls its
        /// Connect with isBuzy set to true. The finally block clears the flag even when Connect
        /// throws. Without a device address the method only logs and returns false.
        /// </summary>
        private bool Connect()
        {
            bool emberConnected = false;

			if (_deviceIpAddress != null)
			{
				if (_lsmConnectState.emberAdapter != null || initializeEmberPlusAdapter(_deviceIpAddress.ToString()) == true)
				{
					try
					{
						isBuzy = true;
						emberConnected = _lsmConnectState.emberAdapter.Connect();
					}
					finally
					{
						isBuzy = false;
                    }
				}
			}
			else
			{
				LoggingManager.Instance.AddLog(LoggingLevel.Info, "Connection to device failed - IP address not initialized");
			}

            return emberConnected;
        }

        /// <summary>
        /// Any existing adapter is shut down first, so its handlers never fire alongside the new
        /// one. Exceptions while creating or subscribing are logged and turned into false, so
        /// Connect then skips connecting.
        /// </summary>
        private bool initializeEmberPlusAdapter(string deviceIpAddress)
        {
            bool success = false;

            try
            {
                Disconnect();
				_lsmConnectState.emberAdapter = new EmberPlusConsumer(deviceIpAddress, 9192);
				_lsmConnectState.emberAdapter._configurationReadyEvent += new EmberPlusConsumer.ConfigurationReadyEventHandler(adapter_ConfigurationReadyEvent);
				_lsmConnectState.emberAdapter._parameterChangeEvent += new EmberPlusConsumer.ParameterChangeEventHandler(adapter_ParameterChangeEvent);
				_lsmConnectState.emberAdapter._ConnectionLostEvent += _emberAdapter_ConnectionLostEvent;
                success = true;
            }
            catch (Exception e)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.Info, "MainViewModel: connection failed " + e);
            }

            return success;
        }

        /// <summary>
        /// Handlers are removed using new delegate instances, which works because delegate equality
        /// compares target and method. Setting the adapter to null makes connectedToDevice false.
        /// </summary>
        private void Disconnect()
        {
			if (_lsmConnectState.emberAdapter != null)
			{
				_lsmConnectState.emberAdapter._configurationReadyEvent -= new EmberPlusConsumer.ConfigurationReadyEventHandler(adapter_ConfigurationReadyEvent);
				_lsmConnectState.emberAdapter._parameterChangeEvent -= new EmberPlusConsumer.ParameterChangeEventHandler(adapter_ParameterChangeEvent);
				_lsmConnectState.emberAdapter._ConnectionLostEvent -= _emberAdapter_ConnectionLostEvent;
				_lsmConnectState.emberAdapter.Disconnect();
				_lsmConnectState.emberAdapter = null;
			}
        }

        private void _emberAdapter_ConnectionLostEvent(object sender, EmberPlusConsumer.ConnectionLostArgs args)
        {
            LoggingManager.Instance.AddLog(LoggingLevel.Info, "MainViewModel: Connection lost detected - clear ember+ adapter");
            // Clearing the adapter is posted to the UI thread, while the state reset below runs at
            // once on the calling thread. Only the adapter that lost its connection is cleared, not
            // one created since.
            _GuiDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate ()
            {
                try
                {
                    if (_lsmConnectState.emberAdapter == sender)
                    {
                        Disconnect();
                    }
                }
                catch (Exception e)
                {
                    LoggingManager.Instance.AddLog(LoggingLevel.Info, "MainViewModel: managing connection lost  failed - " + e.Message);
                }
            });

            // The two posts below are queued at the same Background priority after the clearing
            // delegate, so the dispatcher runs the clearing first. The device state sent to
            // listeners is therefore computed after the lost adapter, if it was still current, is
            // gone.
            _lsmConnectState.resetDevicestate();
            notifyDeviceStateChange();
            notifyConfigurationChange();
        }

        /// <summary>
        /// Connects if needed, requests the configuration and waits up to two seconds for
        /// adapter_ConfigurationReadyEvent. A timeout, a refused request or an unsupported version
        /// code gives false. On success, the plugin configuration is rebuilt from the device when
        /// the flag is true or it is still the default. A device-state event is posted in every
        /// case.
        /// </summary>
        private bool RetrieveConfiguration(bool refreshPluginConfiguration)
        {
            bool success = false;

            if (!_lsmConnectState.connectedToDevice)
            {
                Connect();
            }
			if (_lsmConnectState.connectedToDevice)
			{
				// The auto-reset event is set by the ready callback; a Set left over from an
				// earlier fetch is cleared first, so the wait is for the new data.
				configurationReadyEvent.Reset();
				if (_lsmConnectState.emberAdapter.GetDeviceConfiguration())
				{
					success = configurationReadyEvent.WaitOne(TimeSpan.FromSeconds(2));
					// Checked after the wait, so even a configuration that arrived in time is
					// rejected when its version code differs.
					if (_lsmConnectState.deviceVersionCode != LsmConnectState._supportedDeviceVersionCode)
					{
                        LoggingManager.Instance.AddLog(LoggingLevel.Info, "Device version code not supported - version code: " + _lsmConnectState.deviceVersionCode);
						success = false;
					}
				}
			}


			if (success)
            {
                if (refreshPluginConfiguration || _lsmConnectState.pluginConfiguration.isDefault())
                {
                    _lsmConnectState.pluginConfiguration = new LsmConnectConfiguration();
                    _lsmConnectState.pluginConfiguration.remoteLsmIndex = _lsmConnectState.deviceConfiguration.remoteLsmIndex;
                    // Resolves the device's target address against the setup. A Guid that parses
                    // gives the Guid plus the address. IPAddress.None means there is no target, so
                    // the identifier is emptied. Any other address is kept without a Guid.
                    string guid = getGuidFromIpAddress(_lsmConnectState.deviceConfiguration.xtServerIPAddress);
                    Guid guidAsGuid = Guid.Empty;
                    if (!string.IsNullOrEmpty(guid) && Guid.TryParse(guid, out guidAsGuid))
                    {
                        _lsmConnectState.pluginConfiguration.xtServerIdentifier = XtServerIdentifier.FromGuidAndIpAddress(guidAsGuid, _lsmConnectState.deviceConfiguration.xtServerIPAddress);
                    }
                    else if (_lsmConnectState.deviceConfiguration.xtServerIPAddress.Equals(IPAddress.None))
                    { 
                        _lsmConnectState.pluginConfiguration.xtServerIdentifier = XtServerIdentifier.NewInstance();
                    }
                    else
                    { 
                        _lsmConnectState.pluginConfiguration.xtServerIdentifier = XtServerIdentifier.FromIpAddress(_lsmConnectState.deviceConfiguration.xtServerIPAddress); 
                    }
                    LoggingManager.Instance.AddLog(LoggingLevel.Info
                                                    , "Plugin config refreshed with device config " 
                                                    + _lsmConnectState.deviceConfiguration.ToString());
                }
                // Raised even when the plugin configuration was kept, because the device
                // configuration may have changed.
                notifyConfigurationChange();
			}
			else
			{
                LoggingManager.Instance.AddLog(LoggingLevel.Info, "MainViewModel: retrieve configuration failed");
            }

            notifyDeviceStateChange();

            return success;
		}

        /// <summary>
        /// Copies each key that is present into the state, and missing keys leave earlier values.
        /// Long values are cast to int. The event is set last, so the waiting RetrieveConfiguration
        /// sees every field already updated.
        /// </summary>
        void adapter_ConfigurationReadyEvent(object sender, EmberPlusConsumer.ConfigurationReadyArgs args)
        {
            if (args.Configuration.ContainsKey(_versionCodeIdentifier))
            {
                _lsmConnectState.deviceVersionCode = (int)(args.Configuration[_versionCodeIdentifier].Value.LongValue);
            }
			// An address that does not parse leaves the stored address unchanged.
			if (args.Configuration.ContainsKey(_XtServerIpAddressIdentifier) && IPAddress.TryParse(args.Configuration[_XtServerIpAddressIdentifier].Value.StringValue, out IPAddress xtServerIpAddress))
			{
				_lsmConnectState.deviceConfiguration.xtServerIPAddress = xtServerIpAddress;
			}
			if (args.Configuration.ContainsKey(_RemoteLsmIndexIdentifier))
			{
				_lsmConnectState.deviceConfiguration.remoteLsmIndex = (int)args.Configuration[_RemoteLsmIndexIdentifier].Value.LongValue;
			}
            if (args.Configuration.ContainsKey(_applicationStatusIdentifier))
            {
                _lsmConnectState.applicationStatus = ToApplicationStatus(args.Configuration[_applicationStatusIdentifier].Value.LongValue);
            }
            if (args.Configuration.ContainsKey(_connectionProcessStatusIdentifier))
            {
                _lsmConnectState.connectionProcessStatus = ToConnectionProcessStatus(args.Configuration[_connectionProcessStatusIdentifier].Value.LongValue);
            }
            if (args.Configuration.ContainsKey(_xtServerConnectionStatusIdentifier))
            {
                _lsmConnectState.xtServerConnectionStatus = ToXtServerConnectionStatus(args.Configuration[_xtServerConnectionStatusIdentifier].Value.LongValue);
            }
            if (args.Configuration.ContainsKey(_xtServerConnectionErrorIdentifier))
            {
                _lsmConnectState.xtServerConnectionError = ToXtServerConnectionError(args.Configuration[_xtServerConnectionErrorIdentifier].Value.LongValue);
            }
            if (args.Configuration.ContainsKey(_ConnectedXtServerIpAddressIdentifier))
            {
                _lsmConnectState.connectedXtServerIpAddress = args.Configuration[_ConnectedXtServerIpAddressIdentifier].Value.StringValue;
            }
            if (args.Configuration.ContainsKey(_ConnectedRemoteLsmIndexIdentifier))
            {
                _lsmConnectState.connectedRemoteLsmIndex = (int)args.Configuration[_ConnectedRemoteLsmIndexIdentifier].Value.LongValue;
			}

			configurationReadyEvent.Set();
        }

		/// <summary>
		/// Changes to the target address and remote index update the device configuration and raise
		/// a configuration event only on a real change. Every other parameter is a status: it is
		/// stored, and a device-state event follows. A configuration event is added when the status
		/// alone flipped IsConfigurationModified while both configurations are equivalent.
		/// </summary>
		private void adapter_ParameterChangeEvent(object sender, EmberPlusConsumer.ParameterValueChangeArgs args)
        {
            if (args.Parameter.Identifier == _XtServerIpAddressIdentifier)
            {
                if (IPAddress.TryParse(args.Parameter.Value.StringValue, out IPAddress xtServerIpAddress) && !_lsmConnectState.deviceConfiguration.xtServerIPAddress.Equals(xtServerIpAddress))
                {
                    _lsmConnectState.deviceConfiguration.xtServerIPAddress = xtServerIpAddress;
                    notifyConfigurationChange();
                }
            }
            else if (args.Parameter.Identifier == _RemoteLsmIndexIdentifier)
            {
                int remoteLsmIndex = (int)args.Parameter.Value.LongValue;
                // Indexes outside 0 to 2 are stored as 0. For example, 5 or -1 become 0, which
                // displays as Remote 1.
                if (remoteLsmIndex < 0 || 2 < remoteLsmIndex)
                { remoteLsmIndex = 0; }
                if (_lsmConnectState.deviceConfiguration.remoteLsmIndex != remoteLsmIndex)
                {
                    _lsmConnectState.deviceConfiguration.remoteLsmIndex = remoteLsmIndex;
                    notifyConfigurationChange();
                }
            }
            else
            {
                // Taken before the status is stored, so it can be compared with the result
                // afterwards.
                bool configuationModified = IsConfigurationModified();

                if (args.Parameter.Identifier == _applicationStatusIdentifier)
                {
                    _lsmConnectState.applicationStatus = ToApplicationStatus(args.Parameter.Value.LongValue);
                }
                else if (args.Parameter.Identifier == _connectionProcessStatusIdentifier)
                {
                    _lsmConnectState.connectionProcessStatus = ToConnectionProcessStatus(args.Parameter.Value.LongValue);
                }
                else if (args.Parameter.Identifier == _xtServerConnectionStatusIdentifier)
                {
                    _lsmConnectState.xtServerConnectionStatus = ToXtServerConnectionStatus(args.Parameter.Value.LongValue);
                    LoggingManager.Instance.AddLog(LoggingLevel.Info, "xtServerConnectionStatus: " + _lsmConnectState.xtServerConnectionStatus);
                }
                else if (args.Parameter.Identifier == _xtServerConnectionErrorIdentifier)
                {
                    _lsmConnectState.xtServerConnectionError = ToXtServerConnectionError(args.Parameter.Value.LongValue);
                }
                else if (args.Parameter.Identifier == _ConnectedXtServerIpAddressIdentifier)
                {
                    _lsmConnectState.connectedXtServerIpAddress = args.Parameter.Value.StringValue;
                }
                else if (args.Parameter.Identifier == _ConnectedRemoteLsmIndexIdentifier)
                {
                    _lsmConnectState.connectedRemoteLsmIndex = (int)args.Parameter.Value.LongValue;
                }
                notifyDeviceStateChange();

                // Device configuration change and plugin configuration not change to refelct the change => configuration state update
                if (  (_lsmConnectState.pluginConfiguration.isEquivalent(_lsmConnectState.deviceConfiguration))
                    && (configuationModified != IsConfigurationModified()))
                {
                    notifyConfigurationChange();
                }
			}
		}

        /// <summary>
        /// The device state, including the server list read from the setup, is computed when the
        /// dispatcher runs the delegate rather than at this call. It therefore reflects the state
        /// at that later moment.
        /// </summary>
        private void notifyDeviceStateChange()
        {
            _GuiDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate () {
                if (deviceStateChangeEventHandler != null)
                {
                    deviceStateChangeEventHandler(this, new DeviceStateArgs(_lsmConnectState.getDeviceState(getAvailableXtServers(truckSetupGateway))));
                }
            });
        }

        /// <summary>
        /// The clones are taken inside the posted delegate, so listeners get the configurations as
        /// they are when it runs. Several queued calls can deliver identical snapshots.
        /// </summary>
        private void notifyConfigurationChange()
        {
            _GuiDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate () {
                if (pluginConfigurationChangeEventHandler != null)
                {
                    pluginConfigurationChangeEventHandler(this, new LsmConnectConfigurationEventArgs((LsmConnectConfiguration)_lsmConnectState.pluginConfiguration.Clone()
                                                                                                        , (DeviceConfiguration)_lsmConnectState.deviceConfiguration.Clone()));
                }
            });
        }

        /// <summary>
        /// Unlike the other notifications, the busy flag is captured now. The true and false set by
        /// Connect therefore arrive as two separate events, in that order.
        /// </summary>
        private void notifyPluginStateChange()
        {
            bool isBusy = _isBuzy;
            _GuiDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate () {
                if (pluginStateChangeEventHandler != null)
                {
                    pluginStateChangeEventHandler(this, new PluginStateArgs(isBusy));
                }
            });
        }

        /// <summary>
        /// Zero is NotStarted. Any other value, negative ones included, is Started.
        /// </summary>
        private LsmConnectState.ApplicationStatus ToApplicationStatus(long applicationStatus)
        {
            return (applicationStatus == 0) ? LsmConnectState.ApplicationStatus.NotStarted : LsmConnectState.ApplicationStatus.Started;
        }

        /// <summary>
        /// Zero is Idle. Any other value is Running.
        /// </summary>
        private LsmConnectState.ConnectionProcessStatus ToConnectionProcessStatus(long connexionProcessStatus)
        {
            return (connexionProcessStatus == 0) ? LsmConnectState.ConnectionProcessStatus.Idle : LsmConnectState.ConnectionProcessStatus.Running;
        }

        /// <summary>
        /// Values 0 to 2 map directly. Anything else, such as 7 or -1, becomes NotConnected.
        /// </summary>
        private LsmConnectState.XtServerConnectionStatus ToXtServerConnectionStatus(long xtServerConnectionStatus)
        {
            LsmConnectState.XtServerConnectionStatus connectionStatus = LsmConnectState.XtServerConnectionStatus.NotConnected;
            if (0 <= xtServerConnectionStatus && xtServerConnectionStatus <= 2)
            {
                connectionStatus = (LsmConnectState.XtServerConnectionStatus)xtServerConnectionStatus;
            }
            return connectionStatus;
        }

        /// <summary>
        /// Values 0 to 8 map directly. Anything else becomes NoError.
        /// </summary>
        private LsmConnectState.XtServerConnectionError ToXtServerConnectionError(long xtServerConnectionError)
        {
            LsmConnectState.XtServerConnectionError connectionError = LsmConnectState.XtServerConnectionError.NoError;
            if (0 <= xtServerConnectionError && xtServerConnectionError <= 8)
            {
                connectionError = (LsmConnectState.XtServerConnectionError)xtServerConnectionError;
            }
            return connectionError;
        }

        private static IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAdressBytes.Length != subnetMaskBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

            byte[] networkAddress = new byte[ipAdressBytes.Length];
            for (int i = 0; i < networkAddress.Length; i++)
            {
                networkAddress[i] = (byte)(ipAdressBytes[i] & (subnetMaskBytes[i]));
            }
            return new IPAddress(networkAddress);
        }

        /// <summary>
        /// Compares only each server's first listed address, as text, against the standard
        /// formatting of the given address. The first match in setup order wins.
        /// </summary>
        private Device getDeviceFromIpAddress(IPAddress xtServerIpAddress)
        {
            return getAvailableXtServers(truckSetupGateway).Find(x => (x.IPAddresses != null && x.IPAddresses.Count > 0 && x.IPAddresses[0].Equals(xtServerIpAddress.ToString())));
        }

        /// <summary>
        /// The comparison is exact and case-sensitive. Callers pass Guid.ToString(), which is
        /// lowercase with hyphens, so the setup's Guid text must use that form to match. A null
        /// Guid on either side never matches.
        /// </summary>
        private Device getDeviceFromGuid(string xtServerGuid)
        {
            return getAvailableXtServers(truckSetupGateway).Find(x => (x.Guid != null && xtServerGuid != null && x.Guid.Equals(xtServerGuid)));
        }

        private string getGuidFromIpAddress(IPAddress xtServerIpAddress)
        {
            Device device = getDeviceFromIpAddress(xtServerIpAddress);
            return (device == null) ? (null) : (device.Guid);
        }

        /// <summary>
        /// Null when the device is absent, lists no address, or has a first address that does not
        /// parse, since IPAddress.TryParse yields null on failure.
        /// </summary>
        private IPAddress getIpAddressFromGuid(string xtServerGuid)
        {
            Device device = getDeviceFromGuid(xtServerGuid);
            IPAddress ipAddress = null;
            if ((device != null) && (device.IPAddresses != null) && (device.IPAddresses.Count > 0))
            {
                IPAddress.TryParse(device.IPAddresses[0], out ipAddress);
            }
            return ipAddress;
        }

        /// <summary>
        /// Static and tolerant of null. A null device, an empty address list or an unparsable first
        /// address all give null, and only the first address is considered.
        /// </summary>
        public static IPAddress getIpAddressFromDevice(Device xtServer)
        {
            IPAddress ipAddress = null;
            if ((xtServer != null) && (xtServer.IPAddresses != null) && (xtServer.IPAddresses.Count > 0))
            {
                IPAddress.TryParse(xtServer.IPAddresses[0], out ipAddress);
            }
            return ipAddress;
        }
        #endregion
    }
}
