using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Truck.Plugin.Template.Model;
using Truck.Plugin.Template.ViewModel;
using Truk.Plugin.Themes;
using EVS.Logging;
using TruckPluginTemplate;

namespace Truck.Plugin.Template.View
{
    /// <summary>
    /// Logique d'interaction pour MainView.xaml
    /// </summary>
    public partial class MainView : UserControl
    {
        private const string DEFAULTLOGDIRECTORY = "C:\\EVSLogs\\Truck Manager\\Plugins\\LSMConnectPlugin";

        private int _heartBeatCount = 0;
        private bool _refreshParameterInProgress = false;

        public MainView()
        {
            //log init

            DefaultLogger.Instance.LogDirectory = DEFAULTLOGDIRECTORY;
            DefaultLogger.Instance.LoggingLevel = LoggingLevel.DEBUG;
            // The directory and level are set before Initialize, and logging starts only after
            // that.
            LoggingManager.Instance.Initialize(DefaultLogger.Instance);

            LoggingManager.Instance.AddLog(LoggingLevel.DEBUG, "Create main view");

            var mainViewModel = new MainViewModel(Dispatcher);

            // Subscribed before the first refresh below, so a change raised after construction is
            // not missed.
            mainViewModel.pluginConfigurationChangeEventHandler += mainViewModel_pluginConfigurationChangeEventHandler;
            mainViewModel.deviceStateChangeEventHandler += mainViewModel_deviceStateChangeEventHandler;

            // Set before InitializeComponent so controls and handlers find the view model from the
            // first access.
            DataContext = mainViewModel;
             
            InitializeComponent();     
            
            // Set theme
            StyleLoadHelper.instance.LoadStyle(this);

            InitCrashProofTimer();
            RefreshConfigurationParameters(mainViewModel.pluginConfiguration, 
                mainViewModel.deviceConfiguration);

            // Stays hidden even though the state handler keeps updating its text.
            _ConnectionStatusLabel.Visibility = Visibility.Hidden;

        }

        /// <summary>
        /// Only the change between reads matters, not the value itself.
        /// </summary>
        public int GetHeartBeatCount()
        {
            return _heartBeatCount;
        }

        /// <summary>
        /// refresh the configuration parameters with the one specified
        /// </summary>
        public void RefreshConfigurationParameters()
        {
            // Queued at Background priority, so this can be called from any thread and returns
            // before the refresh has run; it runs after pending higher-priority dispatcher work.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate () {
                var mainViewModel = (MainViewModel)this.DataContext;
                RefreshConfigurationParameters(mainViewModel.pluginConfiguration,
                    mainViewModel.deviceConfiguration);
            }));
        }

        /// <summary>
        /// refresh the configuration parameters with the one specified
        /// </summary>
        /// <param name="pluginConfiguration">plugin configuration</param>
        /// <param name="deviceConfiguration">device configuration (updated on engine)</param>
        private void RefreshConfigurationParameters(LsmConnectConfiguration pluginConfiguration, 
            DeviceConfiguration deviceConfiguration)
        {
            var mainViewModel = (MainViewModel)this.DataContext;
            var data = new PluginConfigurationDataView(
                MainViewModel.getAvailableXtServers(mainViewModel.truckSetupGateway),
                pluginConfiguration, deviceConfiguration);

            // with this flag set to true, don't take in count a change in combobox because refreshing is not set
            // by the end user
            _refreshParameterInProgress = true;
            
            // fill possible EVSIPAddresses 
            _XtServerIpAddressComboBox.ItemsSource = data.xtServers;
            // These strings name properties of the items in data.xtServers and must follow any
            // rename of them.
            _XtServerIpAddressComboBox.DisplayMemberPath = "identifier";
            _XtServerIpAddressComboBox.SelectedValuePath = "xtServerIdentifier";

            // A negative index means no stored server matches, so the selection is cleared to
            // null.
            _XtServerIpAddressComboBox.SelectedValue = (data.selectedXtServerIndex >= 0) ? data.xtServers[data.selectedXtServerIndex].xtServerIdentifier : null;
            _XtServerIpAddressComboBox.IsModified = data.selectedServerModified;

            _LsmRemoteComboBox.SelectedIndex = data.remoteLsmIndex;
            _LsmRemoteComboBox.IsModified = data.remoteLsmIndexModified;

            _refreshParameterInProgress = false;
        }


        /// <summary>
        /// event handler when configuration is changed by the model
        /// This handler enables respecting MVVM (no control visibility modification in the model)
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="args">append args including the plugin configuration</param>
        private void mainViewModel_pluginConfigurationChangeEventHandler(object sender, LsmConnectConfigurationEventArgs args)
        {
            RefreshConfigurationParameters(args.pluginConfiguration, args.deviceConfiguration);
        }

        /// <summary>
        /// event handler when state is changed by the model
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="args">append with device state information</param>
        private void mainViewModel_deviceStateChangeEventHandler(object sender, DeviceStateArgs args)
        {
            _ConnectionStatusLabel.Content = args.deviceState.lsmConnectConnectionState;
        }

        /// <summary>
        /// function called when selection change in main view combo box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _XtServerIpAddressComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_refreshParameterInProgress)
            {
                // Null when nothing is selected, for example after a refresh found no match; the
                // stored server is then left unchanged.
                if (_XtServerIpAddressComboBox.SelectedValue != null)
                {
                    var mainViewModel = (MainViewModel)this.DataContext;
                    mainViewModel.evsServerIdentifier = (XtServerIdentifier)_XtServerIpAddressComboBox.SelectedValue;
                }
            }
        }

        private void _LsmRemoteComboBox_OnDropDownOpened(object sender, EventArgs e)
        {
            if (_LsmRemoteComboBox.IsDropDownOpen)
            {
                var mainViewModel = (MainViewModel)this.DataContext;
                RefreshConfigurationParameters(mainViewModel.pluginConfiguration, 
                    mainViewModel.deviceConfiguration);
            }
        }

        /// <summary>
        /// Called when remote LSM has changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _LsmRemoteComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_refreshParameterInProgress)
            {
                var mainViewModel = (MainViewModel)this.DataContext;
                // SelectedIndex is -1 when nothing is selected, and that value is passed on
                // unchanged.
                mainViewModel.remoteLsmIndex = _LsmRemoteComboBox.SelectedIndex;
            }
        }

        /// <summary>
        /// init crash proof timer (used to detect main view thread blockage / crash
        /// </summary>
        private void InitCrashProofTimer()
        {
            // Create a DispatcherTimer
            DispatcherTimer dispatcherTimer = new DispatcherTimer();

            // Set up the Tick event handler
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);

            // Set the timer interval to 1 second.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);

            // Start the timer
            dispatcherTimer.Start();
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Runs on the UI dispatcher, so the count stops rising while that thread is blocked; a
            // caller of GetHeartBeatCount sees a stalled screen as two equal reads taken more than
            // a second apart.
            _heartBeatCount++;
        }

   }
}
