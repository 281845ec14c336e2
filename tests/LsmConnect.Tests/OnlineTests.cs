using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using EmberPlus.Core;
using Truck.Configuration.IPlugin;
using Truck.Plugin.Template.ViewModel;
using TruckPluginTemplate;
using Xunit;

namespace LsmConnect.Tests
{
    /// <summary>
    /// The link box stand-in, started as its own program on port 9192 and killed at the end.
    /// </summary>
    public sealed class LinkBox : IDisposable
    {
        private readonly Process _process;

        public LinkBox(int versionCode = 2)
        {
            var program = Path.Combine(Path.GetDirectoryName(typeof(LinkBox).Assembly.Location), "LsmConnectDevice.exe");
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + program + "\" " + versionCode)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The program writes this line only after creating its provider, so once ReadLine
            // returns the port is served.
            Assert.StartsWith("Link box stand-in listening on port 9192", _process.StandardOutput.ReadLine());
            // The rest of the output is drained in the background so that the program never blocks
            // on a full pipe.
            _process.StandardOutput.ReadToEndAsync();
        }

        public void Dispose()
        {
            // Kill throws on a process that has already exited; WaitForExit then holds until the
            // process is gone, so the next box can take port 9192.
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// Going online, refreshing and applying, through MainViewModel with the box stand-in on 127.0.0.1.
    /// </summary>
    [Collection("Link box on port 9192")]
    public sealed class OnlineTests : IDisposable
    {
        private static readonly IPAddress Box = IPAddress.Parse("127.0.0.1"), Mask = IPAddress.Parse("255.255.255.0");

        private readonly TruckSetupFile _setup = new TruckSetupFile();
        private readonly List<IDisposable> _boxes = new List<IDisposable>();
        private readonly List<bool> _busyStates = new List<bool>();
        private readonly MainViewModel _viewModel;
        private DeviceState _deviceState;

        public OnlineTests()
        {
            _viewModel = NewViewModel();
            _viewModel.pluginStateChangeEventHandler += (sender, args) => _busyStates.Add(args.isBusy);
            _viewModel.deviceStateChangeEventHandler += (sender, args) => _deviceState = args.deviceState;
        }

        public void Dispose()
        {
            _viewModel.SwitchToOfflineMode();
            _boxes.ForEach(box => box.Dispose());
        }

        private MainViewModel NewViewModel()
        {
            return new MainViewModel(Dispatcher.CurrentDispatcher) { truckSetupGateway = _setup.Gateway };
        }

        private LinkBox StartBox(int versionCode = 2)
        {
            var box = new LinkBox(versionCode);
            _boxes.Add(box);
            return box;
        }

        private static XtServerIdentifier XtA => XtServerIdentifier.FromGuidAndIpAddress(TruckSetupFile.XtA, IPAddress.Parse("127.0.0.2"));

        [Fact]
        public void ApplyConnectsTheBoxToTheChosenServerAndRemote()
        {
            StartBox();
            _viewModel.SwitchToOnlineMode(Box, Mask);
            // Going online raises busy and then not busy.
            Assert.True(TruckSetupFile.Pump(() => _busyStates.Count == 2));
            Assert.Equal(new[] { true, false }, _busyStates);

            _viewModel.evsServerIdentifier = XtA;
            _viewModel.remoteLsmIndex = 1;
            Assert.True(_viewModel.CheckConfiguration(out _));
            // XtA and remote 1 differ from the box's starting values, an empty address and index
            // 0.
            Assert.True(_viewModel.IsConfigurationModified());
            Assert.True(_viewModel.ApplyConfiguration());

            // The box sends back what it was given and what it connected to.
            Assert.True(TruckSetupFile.Pump(() => !_viewModel.IsConfigurationModified()));
            // The box echoes the address and remote it was given.
            Assert.Equal("127.0.0.2", _viewModel.deviceConfiguration.xtServerIPAddress.ToString());
            Assert.Equal(1, _viewModel.deviceConfiguration.remoteLsmIndex);
            Assert.True(TruckSetupFile.Pump(() => _deviceState?.lsmConnectConnectionState == "Connected to XT-A, Remote 2"));
            Assert.True(_deviceState.connectedToDevice);
        }

        [Fact]
        public void OnlineReadsTheBoxAndTakesItsValuesOnlyIntoADefaultConfiguration()
        {
            StartBox();
            // A separate consumer sets the box's values first, the way another client would.
            var consumer = new EmberPlusConsumer(Box.ToString(), 9192);
            var ready = new ManualResetEventSlim();
            consumer._configurationReadyEvent += (sender, args) => ready.Set();
            Assert.True(consumer.Connect() && consumer.GetDeviceConfiguration() && ready.Wait(5000));
            Assert.True(consumer.ModifyParameterValue("XT server IP address", "127.0.0.2"));
            Assert.True(consumer.ModifyParameterValue("Remote LSM index", "2"));
            // The pause gives the box time to store both values before the view model reads them.
            Thread.Sleep(300);

            _viewModel.SwitchToOnlineMode(Box, Mask);
            Assert.Equal("127.0.0.2", _viewModel.deviceConfiguration.xtServerIPAddress.ToString());
            Assert.Equal(2, _viewModel.deviceConfiguration.remoteLsmIndex);
            // A default configuration takes the box's values, and the address is completed to XtA
            // through the setup.
            Assert.True(_viewModel.pluginConfiguration.xtServerIdentifier.Equals(XtA));
            Assert.Equal(2, _viewModel.pluginConfiguration.remoteLsmIndex);

            var chosen = NewViewModel();
            // This view model already has a server, so going online keeps XtB and remote 0 instead
            // of the box's values.
            chosen.evsServerIdentifier = XtServerIdentifier.FromGuid(TruckSetupFile.XtB);
            chosen.SwitchToOnlineMode(Box, Mask);
            Assert.Equal(TruckSetupFile.XtB, chosen.pluginConfiguration.xtServerIdentifier.guid);
            Assert.Equal(0, chosen.pluginConfiguration.remoteLsmIndex);
            chosen.SwitchToOfflineMode();
            consumer.Disconnect();
        }

        [Fact]
        public void RefreshTakesTheBoxValuesOverTheUsers()
        {
            StartBox();
            _viewModel.SwitchToOnlineMode(Box, Mask);
            _viewModel.evsServerIdentifier = XtA;
            _viewModel.remoteLsmIndex = 2;

            _viewModel.RefreshConfiguration();

            // Refresh takes the values of the fresh box, an empty address and index 0, which give
            // the default configuration.
            Assert.True(_viewModel.pluginConfiguration.isDefault());
        }

        [Theory]
        [InlineData(3)]
        [InlineData(0)]
        public void AnIncompatibleOrMissingBoxCannotBeRead(int versionCode)
        {
            // Version code 0: no box at all.
            if (versionCode != 0)
                StartBox(versionCode);

            // Both cases throw: a box with version code 3 answers but is refused, and with no box
            // nothing answers.
            Assert.Throws<UnableToRetrieveConfigurationException>(() => _viewModel.SwitchToOnlineMode(Box, Mask));
            Assert.True(TruckSetupFile.Pump(() => _deviceState != null));
            Assert.Equal(versionCode != 0, _deviceState.connectedToDevice);
            // Only a box that answered counts as connected and gives the incompatibility text;
            // with no box the text stays empty.
            Assert.Equal(versionCode != 0 ? "Incompatible LSMConnect version" : "", _deviceState.lsmConnectConnectionState);
        }

        [Fact]
        public void CheckRefusesAServerOutsideTheBoxNetworkOnlyWhileOnline()
        {
            _setup.Write(TruckSetupFile.Server(TruckSetupFile.XtB, "XT-B", "127.0.1.5", "XSense"));
            StartBox();
            _viewModel.evsServerIdentifier = XtServerIdentifier.FromGuid(TruckSetupFile.XtB);
            _viewModel.SwitchToOnlineMode(Box, Mask);

            Assert.False(_viewModel.CheckConfiguration(out string errorMessage));
            Assert.Equal("The LSMConnect must be in the same network as the server PC LAN.", errorMessage);

            _viewModel.SwitchToOfflineMode();
            // Offline, the network check is not made, so the same configuration passes.
            Assert.True(_viewModel.CheckConfiguration(out _));
            // Offline, the box can no longer be reached to apply.
            var exception = Assert.Throws<UnableToApplyConfigurationToProductException>(() => _viewModel.ApplyConfiguration());
            Assert.Equal("Device configuration cannot be retrieved", exception.Message);
        }

        [Fact]
        public void ALostBoxResetsTheDeviceState()
        {
            var box = StartBox();
            _viewModel.SwitchToOnlineMode(Box, Mask);
            _viewModel.evsServerIdentifier = XtA;
            _viewModel.ApplyConfiguration();
            // The remote index was left at its default 0, which shows as Remote 1.
            Assert.True(TruckSetupFile.Pump(() => _deviceState?.lsmConnectConnectionState == "Connected to XT-A, Remote 1"));

            box.Dispose();

            Assert.True(TruckSetupFile.Pump(() => !_deviceState.connectedToDevice));
            // Losing the box resets the device address to IPAddress.None, so the configuration
            // reads as modified again.
            Assert.Equal(IPAddress.None, _viewModel.deviceConfiguration.xtServerIPAddress);
            Assert.True(_viewModel.IsConfigurationModified());
        }
    }
}
