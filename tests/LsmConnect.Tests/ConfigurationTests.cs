/*
 * Drives MainViewModel offline against a setup file from TruckSetupFile, whose gateway the view
 * model uses to look servers up. Each test sets a server identifier and a remote index, then
 * checks validation messages, export and import through files, the values offered to the host, and
 * the internal data view, which it reads through reflection. The constructor counts configuration
 * change events so tests can check how many a change raised; tests that count them wait with
 * TruckSetupFile.Pump instead of reading the counter at once. xUnit builds a new instance for each
 * test, so every test starts with its own setup and view model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Threading;
using Truck.Configuration.IPlugin;
using Truck.Plugin.Template.ViewModel;
using TruckPluginTemplate;
using Xunit;

namespace LsmConnect.Tests
{
    /// <summary>
    /// Configuring offline, through MainViewModel as LSMConnectPlugin uses it.
    /// </summary>
    public class ConfigurationTests
    {
        private readonly TruckSetupFile _setup = new TruckSetupFile();
        private readonly MainViewModel _viewModel = new MainViewModel(Dispatcher.CurrentDispatcher);
        private int _configurationEvents;

        public ConfigurationTests()
        {
            // Checking, importing and naming servers resolve guids and addresses against this
            // setup through the gateway; the tests below show this when a bare guid or address is
            // completed.
            _viewModel.truckSetupGateway = _setup.Gateway;
            _viewModel.pluginConfigurationChangeEventHandler += (sender, args) => _configurationEvents++;
        }

        private static XtServerIdentifier XtA => XtServerIdentifier.FromGuidAndIpAddress(TruckSetupFile.XtA, IPAddress.Parse("127.0.0.2"));

        /// <summary>
        /// Folds CheckConfiguration's bool and out message into one value: null when the
        /// configuration passes, the message when it fails.
        /// </summary>
        private string Check()
        {
            return _viewModel.CheckConfiguration(out string errorMessage) ? null : errorMessage;
        }

        [Fact]
        public void CheckConfigurationNeedsAServerOfTheSetupWithAnAllowedBaseConfiguration()
        {
            // A fresh view model has no server, so the first failure is the missing selection.
            Assert.Equal("select an XT server", Check());

            _viewModel.evsServerIdentifier = XtServerIdentifier.FromIpAddress(IPAddress.Parse("127.0.3.3"));
            // An address that matches no server of the setup is kept and named in the message.
            Assert.Equal("The selected XT server with 127.0.3.3 as IP address is not included in the setup", Check());

            // A guid the setup lacks is dropped before the check.
            _viewModel.evsServerIdentifier = XtServerIdentifier.FromGuid(Guid.NewGuid());
            Assert.Equal("select an XT server", Check());

            _viewModel.evsServerIdentifier = XtServerIdentifier.FromGuid(TruckSetupFile.XtB);
            // XtB in the setup has the Spotbox base configuration, which is refused.
            Assert.Equal("LSM.connect cannot be used with a server whose base configuration is Spotbox", Check());

            _viewModel.evsServerIdentifier = XtServerIdentifier.FromIpAddress(IPAddress.Parse("127.0.0.2"));
            Assert.Null(Check());
            // The check completed the address with the setup's guid.
            Assert.True(_viewModel.pluginConfiguration.xtServerIdentifier.Equals(XtA));

            _viewModel.remoteLsmIndex = 3;
            // Index 3 is refused, while index 0 passed above and the other tests use 1 and 2.
            Assert.Equal("select an remote LSM", Check());
        }

        [Fact]
        public void ExportThenImportGivesTheSameConfigurationAndTheSummaryNamesTheServer()
        {
            _viewModel.evsServerIdentifier = XtA;
            _viewModel.remoteLsmIndex = 2;
            var file = Path.Combine(_setup.Folder, "lsm.cfg");

            // The configuration goes to lsm.cfg and the summary to a file with the .sm extension
            // beside it.
            _viewModel.ExportConfiguration(file);
            _viewModel.ExportConfigurationSummary(Path.ChangeExtension(file, "sm"));
            // The second view model shares the gateway, so it can resolve the imported server in
            // the same setup.
            var other = new MainViewModel(Dispatcher.CurrentDispatcher) { truckSetupGateway = _setup.Gateway };
            other.ImportConfiguration(file);

            Assert.True(other.pluginConfiguration.Equals(_viewModel.pluginConfiguration));
            var summary = File.ReadAllText(Path.ChangeExtension(file, "sm"));
            // The summary names the server by its setup name rather than by guid or address.
            Assert.Contains("<Value>XT-A</Value>", summary);
            // Remote index 2 appears as number 3: the host-facing number is the index plus one, as
            // in ParametersForTheHost and the import test.
            Assert.Contains("<Value>3</Value>", summary);
        }

        [Theory]
        [InlineData("XT server Guid", true)]
        [InlineData("XT server IP address", false)]
        public void ImportCompletesTheServerFromTheSetup(string parameterName, bool byGuid)
        {
            var file = Path.Combine(_setup.Folder, "import.cfg");
            // A minimal file in the import format, a Product of Name and Value parameters, giving
            // the server by guid or by address depending on the case, and remote number 2.
            File.WriteAllText(file, "<?xml version='1.0' standalone='yes'?><root><Product>"
                + "<Parameter><Name>" + parameterName + "</Name><Value>" + (byGuid ? TruckSetupFile.XtA.ToString() : "127.0.0.2") + "</Value></Parameter>"
                + "<Parameter><Name>Remote LSM number</Name><Value>2</Value></Parameter></Product></root>");

            _viewModel.ImportConfiguration(file);

            // Either way the identifier ends up holding both the setup's guid and its address.
            Assert.True(_viewModel.pluginConfiguration.xtServerIdentifier.Equals(XtA));
            // Remote number 2 from the file becomes index 1.
            Assert.Equal(1, _viewModel.pluginConfiguration.remoteLsmIndex);
            // The import raises exactly one configuration event, which the test waits for through
            // Pump.
            Assert.True(TruckSetupFile.Pump(() => _configurationEvents == 1));
        }

        [Fact]
        public void ImportOfASummaryKeepsTheConfiguration()
        {
            // A summary names the server only for display, so it identifies none.
            _viewModel.evsServerIdentifier = XtA;
            var file = Path.Combine(_setup.Folder, "summary.sm");
            _viewModel.ExportConfigurationSummary(file);
            _viewModel.evsServerIdentifier = XtServerIdentifier.FromGuid(TruckSetupFile.XtB);

            _viewModel.ImportConfiguration(file);

            // The summary's server value is the display name "XT-A", which matches no guid or
            // address, so XtB stays configured.
            Assert.Equal(TruckSetupFile.XtB, _viewModel.pluginConfiguration.xtServerIdentifier.guid);
        }

        [Fact]
        public void ParametersForTheHost()
        {
            _viewModel.evsServerIdentifier = XtA;
            _viewModel.remoteLsmIndex = 1;

            // The server is shown by its setup name and remote index 1 as number 2.
            Assert.Equal("XT-A", _viewModel.GetParameterValue("XT server identifier"));
            Assert.Equal("2", _viewModel.GetParameterValue("Remote LSM number"));
            Assert.Equal("Remote LSM number", MainViewModel.GetUserFriendlyParameterName("Remote LSM number"));
            // The pair keyed by the server parameter names the remote parameter.
            Assert.Equal("Remote LSM number", _viewModel.GetUniqueValuePairs()["XT server identifier"]);
            // Unknown parameter names throw InvalidParameterException from both lookups.
            Assert.Throws<InvalidParameterException>(() => _viewModel.GetParameterValue("Gain"));
            Assert.Throws<InvalidParameterException>(() => MainViewModel.GetUserFriendlyParameterName("Gain"));

            // A server known only by an address the setup lacks is shown by that address.
            _viewModel.evsServerIdentifier = XtServerIdentifier.FromIpAddress(IPAddress.Parse("127.0.3.3"));
            Assert.Equal("127.0.3.3", _viewModel.GetParameterValue("XT server identifier"));
        }

        [Fact]
        public void UpdatePluginConfigurationFollowsTheSetup()
        {
            _viewModel.evsServerIdentifier = XtA;
            // The setup still matches the configured server, so there is nothing to update.
            Assert.False(_viewModel.UpdatePluginConfiguration());

            _setup.Write(TruckSetupFile.Server(TruckSetupFile.XtA, "XT-A", "127.0.0.7", "XSense"));
            Assert.True(_viewModel.UpdatePluginConfiguration());
            Assert.Equal("127.0.0.7", _viewModel.pluginConfiguration.xtServerIdentifier.ipAddress.ToString());

            // After this write the configured XtA is no longer found, so the update clears the
            // server and still reports a change.
            _setup.Write(TruckSetupFile.Server(TruckSetupFile.XtB, "XT-B", "127.0.1.5", "XSense"));
            Assert.True(_viewModel.UpdatePluginConfiguration());
            Assert.True(_viewModel.pluginConfiguration.xtServerIdentifier.isEmpty());
        }

        [Fact]
        public void ANewServerOrRemoteRaisesOneEventAndAnEqualOneNone()
        {
            _viewModel.evsServerIdentifier = XtA;
            // A new server raises exactly one event.
            Assert.True(TruckSetupFile.Pump(() => _configurationEvents == 1));
            _viewModel.evsServerIdentifier = XtA;
            _viewModel.remoteLsmIndex = 0;
            // Setting the same server and the current remote index 0 again should raise nothing; a
            // condition that never holds makes Pump run for 0.3 so that any late event would still
            // be counted.
            TruckSetupFile.Pump(() => false, 0.3);
            Assert.Equal(1, _configurationEvents);

            _viewModel.remoteLsmIndex = 2;
            // A different remote index raises the second event.
            Assert.True(TruckSetupFile.Pump(() => _configurationEvents == 2));
        }

        /// <summary>
        /// PluginConfigurationDataView is internal to the plug-in, and Mono cannot read the plug-in's
        /// friend assemblies without WPF, so it is read through reflection.
        /// </summary>
        private static object DataView(List<Truck.Configuration.TruckSetup.Device> servers, LsmConnectConfiguration plugin, DeviceConfiguration device)
        {
            // Assembly.GetType returns null if this name does not match exactly; the instance is
            // built from the constructor taking servers, plugin configuration and device
            // configuration.
            var type = typeof(MainViewModel).Assembly.GetType("Truck.Plugin.Template.Model.PluginConfigurationDataView");
            return Activator.CreateInstance(type, servers, plugin, device);
        }

        private static T Get<T>(object data, string property)
        {
            // Reads a public property by name and casts it to T; the caller must give the
            // property's exact name and type.
            return (T)data.GetType().GetProperty(property).GetValue(data);
        }

        private static List<string> Identifiers(object data)
        {
            // The identifier string of each entry of xtServers, in list order.
            return Get<IEnumerable<object>>(data, "xtServers").Select(x => Get<string>(x, "identifier")).ToList();
        }

        [Fact]
        public void DataViewSelectsTheConfiguredServerAndFlagsWhatDiffersFromTheDevice()
        {
            // The setup's servers, XT-A then XT-B.
            var servers = MainViewModel.getAvailableXtServers(_setup.Gateway);
            var plugin = new LsmConnectConfiguration { xtServerIdentifier = XtServerIdentifier.FromGuid(TruckSetupFile.XtB), remoteLsmIndex = 1 };
            var device = new DeviceConfiguration { xtServerIPAddress = IPAddress.Parse("127.0.0.2"), remoteLsmIndex = 1 };

            var data = DataView(servers, plugin, device);
            Assert.Equal(new[] { "XT-A", "XT-B" }, Identifiers(data));
            // XtB is configured and sits at position 1 of the list; it differs from the device's
            // XtA, so it is flagged, while both remote indexes are 1, so that is not.
            Assert.Equal(1, Get<int>(data, "selectedXtServerIndex"));
            Assert.True(Get<bool>(data, "selectedServerModified"));
            Assert.Equal(1, Get<int>(data, "remoteLsmIndex"));
            Assert.False(Get<bool>(data, "remoteLsmIndexModified"));

            // A configured address outside the setup is listed and selected.
            plugin.xtServerIdentifier = XtServerIdentifier.FromIpAddress(IPAddress.Parse("127.0.0.2"));
            plugin.remoteLsmIndex = 0;
            data = DataView(new List<Truck.Configuration.TruckSetup.Device>(), plugin, device);
            // With no setup servers, the configured address is the only entry, named by the
            // address itself.
            Assert.Equal(new[] { "127.0.0.2" }, Identifiers(data));
            Assert.Equal(0, Get<int>(data, "selectedXtServerIndex"));
            // That address equals the device's, so the server is not flagged, but remote 0 against
            // the device's 1 is.
            Assert.False(Get<bool>(data, "selectedServerModified"));
            Assert.True(Get<bool>(data, "remoteLsmIndexModified"));

            // A default configuration has no server, so nothing is selected and the index is -1.
            Assert.Equal(-1, Get<int>(DataView(servers, new LsmConnectConfiguration(), device), "selectedXtServerIndex"));
        }

        /// <summary>
        /// LSMConnectPlugin cannot be loaded without WPF, so the product data it returns is checked
        /// where it reads it: beside the plug-in assembly and in its .resources.
        /// </summary>
        [Fact]
        public void ProductDataShipsWithThePlugin()
        {
            var assembly = typeof(MainViewModel).Assembly;
            var folder = Path.GetDirectoryName(assembly.Location);
            // PluginVersion.txt holds JSON read into PluginVersion; its VersionName must parse as
            // 1.0.0.0.
            var version = Newtonsoft.Json.JsonConvert.DeserializeObject<Truck.Plugin.Template.PluginVersion>(File.ReadAllText(Path.Combine(folder, "PluginVersion.txt")));
            Assert.Equal(new Version(1, 0, 0, 0), Version.Parse(version.VersionName));
            Assert.Contains("Remote LSM number", File.ReadAllText(Path.Combine(folder, "FirstLevelConfigurationValues.xml")));

            // Each manifest resource is read as a .resources file, and only entries whose value is
            // a non-empty stream count, so an empty image would fail the checks below.
            var keys = assembly.GetManifestResourceNames()
                .SelectMany(name => new System.Resources.ResourceReader(assembly.GetManifestResourceStream(name)).Cast<System.Collections.DictionaryEntry>())
                .Where(entry => entry.Value is Stream stream && stream.Length > 0)
                .Select(entry => entry.Key.ToString());
            Assert.Contains("resource/images/lsmconnect_in_16.ico", keys);
            Assert.Contains("resource/images/lsmconnect_in_64.png", keys);
        }
    }
}
