/*
 * Adapts the host's PluginBase contract to a MainView and MainViewModel pair. The constructor
 * builds the view, takes its DataContext as the view model and subscribes to its change events,
 * which are relayed to the host as ConfigurationChanged, PluginIsBusy and PluginIsReady. Most
 * configuration overrides log the call and forward to the view model, turning unexpected
 * exceptions into UnableToApplyConfigurationToProductException or
 * UnableToRetrieveConfigurationException so the host sees a known type. Icons come from embedded
 * .resources data and the version from a JSON file beside the assembly. Many other overrides
 * return fixed empty, zero or false answers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Windows;
using Newtonsoft.Json;
using TruckPluginTemplate;
using Truck.Configuration;
using Truck.Configuration.IPlugin;
using Truck.Configuration.Plugin.Events;
using Truck.Configuration.TruckSetup;
using Truck.Plugin.Template;
using Truck.Plugin.Template.View;
using Truck.Plugin.Template.ViewModel;
using LoggingManager = TORBETOR.Logging.LoggingManager;

namespace Truck.Plugin.LSMConnect
{
    public class LSMConnectPlugin : PluginBase
    {
        private const string LogFile = "PluginTemplate";

        /// <summary>
        /// The single view instance: it is handed to the host as the configuration panel and also
        /// asked for the heartbeat count and for parameter refreshes.
        /// </summary>
        private MainView _productView;
        /// <summary>
        /// Taken from the view's DataContext rather than created here, so the plugin and the panel
        /// always work on the same view model state.
        /// </summary>
        private MainViewModel _viewModel;
        #region Constructors

        /// <summary>
        /// Subscribing in the constructor matters because these two handlers are the only path by
        /// which view model changes reach the host's events. The cast of DataContext throws if the
        /// view was not given a MainViewModel.
        /// </summary>
        public LSMConnectPlugin()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "-----------------------------------------------------------------------");
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "                  LSMConnectPlugin.LSMConnectPlugin()");
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "-----------------------------------------------------------------------");
        
            _productView = new MainView();
            _viewModel = (MainViewModel)_productView.DataContext;
            _viewModel.pluginConfigurationChangeEventHandler += new MainViewModel.LsmConnectConfigurationEventHandler(_viewModel_pluginConfigurationChangeEventHandler);
            _viewModel.pluginStateChangeEventHandler += new MainViewModel.PluginStateEventHandler(_viewModel_pluginStateChangeEventHandler);
        }

        #endregion

        #region PluginBase overrides

        /// <summary>
        /// Reports 0 before and 100 after the view model applies the configuration, and reports
        /// nothing when progress is null. The two known exception types are logged and rethrown as
        /// they are. Anything else is logged and replaced by a new
        /// UnableToApplyConfigurationToProductException, so callers only need to catch those two
        /// types. The replacement carries no message from the original error.
        /// </summary>
        public override void ApplyConfiguration(bool restartApplicationIfNeeded, IProgress<ConfigurationApplyProgressState> progress)
        {
            try
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.ApplyConfiguration(rebootIfNeeded: " + restartApplicationIfNeeded + ", progress: I)");
                if (progress != null)
                {
                    progress.Report(new ConfigurationApplyProgressState(0, "Start Applying configuration..."));
                }

                _viewModel.ApplyConfiguration();
                                
                if (progress != null)
                {
                    progress.Report(new ConfigurationApplyProgressState(100, "Configuration applied successfully"));
                }
            }
            catch (InvalidConfigurationException exception)
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "Applying configuration failed - " + exception.Message);
                throw exception;
            }
            catch (UnableToApplyConfigurationToProductException exception)
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "Applying configuration failed - " + exception.Message);
                throw exception;
            }
            catch (Exception exception)
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "Applying configuration failed - " + exception.Message);
                throw new UnableToApplyConfigurationToProductException();
            }
        }
        
        /// <summary>
        /// Passes a null progress, so this overload reports no progress at all.
        /// </summary>
        public override void ApplyConfiguration(bool restartApplicationIfNeeded)
        {
            
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.ApplyConfiguration(rebootIfNeeded: " + restartApplicationIfNeeded + ")");
            
            ApplyConfiguration(restartApplicationIfNeeded, null);
        }

        public override bool CanCopyPaste()
        {
            return false;
        }

        /// <summary>
        /// The result starts false and errorMessage starts empty. If the view model throws, the
        /// exception is only logged and false is returned, so the caller can receive an invalid
        /// result with an empty or partly set message.
        /// </summary>
        public override bool CheckConfiguration(out string errorMessage)
        {
            bool result = false;
            errorMessage = string.Empty;

            try
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.CheckConfiguration(out string errorMessage)");
       
                result = _viewModel.CheckConfiguration(out errorMessage);

                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "Configuration " + (result ? "Valid" : "Invalid - " + errorMessage));
            }
            catch (Exception exception)
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "Check configuration failed - " + exception.Message);
            }

            return result;
        }

        public override event ConfigurationChangedEventHandler ConfigurationChanged;

        public override void CopyConfig()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.CopyConfig()");
        }

        public override void Dispose()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.Dispose()");
        }

        public override void ExecuteCustomCommand(CustomCommand customCommand)
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.ExecuteCustomCommand()");
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns quietly when the path is null or empty, or when it has no directory part; for
        /// example "lsm.cfg" gives an empty directory name. The folder is created if missing. The
        /// configuration is then written to the given path and a summary to the same name with
        /// extension "sm", so "C:\out\lsm.cfg" also produces "C:\out\lsm.sm". Any failure is logged
        /// and swallowed, so the host is not told when the configuration or the summary was not
        /// written.
        /// </summary>
        public override void ExportConfigFile(string filePath)
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.ExportConfigFile(filePath: " + filePath + ")");

            try
            {
                if (string.IsNullOrEmpty(filePath)) return;

                var folderPath = Path.GetDirectoryName(filePath);
                if (string.IsNullOrEmpty(folderPath)) return;
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                    
                _viewModel.ExportConfiguration(filePath);
                _viewModel.ExportConfigurationSummary(Path.ChangeExtension(filePath, "sm"));
            }
            catch (Exception exception)
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "ExportConfigFile failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the same view object on every call, not a new panel.
        /// </summary>
        public override FrameworkElement GetConfigurationPanel()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetConfigurationPanel()");

            return _productView;
        }

        /// <summary>
        /// Gives null when no embedded resource matches the name, as GetFileContent does for any
        /// miss.
        /// </summary>
        public override byte[] GetFileIcon()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetFileIcon()");

            return GetFileContent("Resource/images/lsmconnect_in_16.ico");
        }

        /// <summary>
        /// Reads the XML as text from the folder of the executing assembly. Any failure, including
        /// a missing file, yields null instead of an exception.
        /// </summary>
        public override string GetFirstLevelParameterValuesFile()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetFirstLevelParameterValuesFile()");

            try
            {
                string assemblyLocation = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                var filepath = Path.Combine(assemblyLocation, @"FirstLevelConfigurationValues.xml");
                return System.IO.File.ReadAllText(filepath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Delegated to the view, not the view model.
        /// </summary>
        public override int GetHeartBeatCount()
        {
            return _productView.GetHeartBeatCount();
        }

        public override string GetParameterValue(string parameterID)
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetParameterValue (parameterID:" + parameterID + ")");
            return _viewModel.GetParameterValue(parameterID);
        }

        public override Collection<string> GetPasteOptions()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetPasteOptions");
            return new Collection<string>();
        }

        public override ReadOnlyCollection<CustomCommand> GetPluginCustomCommands()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetPluginCustomCommands()");

            return new ReadOnlyCollection<CustomCommand>(new List<CustomCommand>
            {
            });
        }

        public override byte[] GetProductIcon()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetProductIcon()");

            return GetFileContent("Resource/images/lsmconnect_in_64.png");
        }

        public override string GetProductType()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetProductType()");
            return "LSM Connect";
        }

        /// <summary>
        /// The file is looked up next to the assembly's CodeBase path converted to a local path.
        /// When the file is missing, the result is new Version(), which is 0.0. Otherwise the JSON
        /// is deserialized and VersionName is parsed, so "2.1.0" becomes Version 2.1.0. There is no
        /// try block here, so unreadable JSON or a malformed version string throws to the caller.
        /// </summary>
        public override Version GetProductVersion()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetProductVersion()");
            
            var path = new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            var file = Path.Combine(Path.GetDirectoryName(path), "PluginVersion.txt");
            Version productVersion = new Version();
            if (!System.IO.File.Exists(file))
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "Version file does not exist: " + file);
            }
            else
            {
                var versionJson = System.IO.File.ReadAllText(file);
                var pluginVersion = JsonConvert.DeserializeObject<PluginVersion>(versionJson);
                productVersion = Version.Parse(pluginVersion.VersionName);
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetProductVersion: " + productVersion);
            }

            return productVersion;
        }

        /// <summary>
        /// No GbE connections are required for this product, both here and for recorders.
        /// </summary>
        public override int GetRequiredGbeConnectionsPerXTServer(string connectionType)
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetRequiredGbeConnectionsPerXTServer(connectionType: " + connectionType + ")");
            
            return 0;
        }

        public override int GetRequiredGbeConnectionsPerXTServerRecorder(string connectionType)
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetRequiredGbeConnectionsPerXTServerRecorder(connectionType: " + connectionType + ")");
            
            return 0;
        }

        public override ReadOnlyCollection<InterProductRules.RequiredValue> GetRequiredValues()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetRequiredValues()");

            return new ReadOnlyCollection<InterProductRules.RequiredValue>(
               new List<InterProductRules.RequiredValue>()
                );
        }

        public override ReadOnlyCollection<CustomCommand> GetSetupCustomCommands()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetSetupCustomCommands()");

            return new ReadOnlyCollection<CustomCommand>(new List<CustomCommand>
            {
            });
        }

        /// <summary>
        /// Comes from the view model, while GetUniqueValues below always answers with an empty
        /// list.
        /// </summary>
        public override ReadOnlyDictionary<string, string> GetUniqueValuePairs()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetUniqueValuePairs()");

            return _viewModel.GetUniqueValuePairs();
        }
        
        public override ReadOnlyCollection<string> GetUniqueValues()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetUniqueValues()");
            return new ReadOnlyCollection<string>(new List<string>());
        }

        public override bool HasAdvancedView()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.HasAdvancedView()");
            return false;
        }

        /// <summary>
        /// importInfrastructureParameters is only logged and not passed on. Import failures are
        /// logged and swallowed, so the host gets no signal that the import failed.
        /// </summary>
        public override void ImportConfigFile(string filePath, bool importInfrastructureParameters)
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.ImportConfigFile(filePath: " + filePath + ",  importInfrastructureParameters: " + importInfrastructureParameters + ")");

            try
            {
                _viewModel.ImportConfiguration(filePath);
            }
            catch (Exception exception)
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "ImportConfigFile failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Reads the view model's isBuzy flag directly; the same busy state is also pushed to the
        /// host through the state-change handler.
        /// </summary>
        public override bool IsBusy
        {
            get { return _viewModel.isBuzy; }
        }
        /// <summary>
        /// Follows the same wrapping as ApplyConfiguration: an
        /// UnableToRetrieveConfigurationException is rethrown, and any other exception becomes a
        /// new one without its message.
        /// </summary>
        public override bool IsConfigurationModified()
        {
            bool modified = false;

            try
            {
                modified = _viewModel.IsConfigurationModified();
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, $"LSMConnectPlugin.IsConfigurationModified = {modified}");
            }
            catch (UnableToRetrieveConfigurationException exception)
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "Check Configuration modification failed - " + exception.Message);
                throw exception;
            }
            catch (Exception exception)
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "Check Configuration modification failed - " + exception.Message);
                throw new UnableToRetrieveConfigurationException();
            }

            return modified;
        }
        
        public override bool MustAccessAllNetworks()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.MustAccessAllNetworks()");
            return false;
        }


        public override void PasteConfig(Collection<string> pasteOptions)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Raised only from the state-change handler below when the view model reports busy.
        /// </summary>
        public override event PluginIsBusyEventHandler PluginIsBusy;

        public override event PluginIsReadyEventHandler PluginIsReady;


        /// <summary>
        /// Uses the same exception wrapping as IsConfigurationModified.
        /// </summary>
        public override void RefreshConfiguration()
        {
            try
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.RefreshConfiguration");

                _viewModel.RefreshConfiguration();
            }
            catch (UnableToRetrieveConfigurationException exception)
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "Refresh configuration failed - " + exception.Message);
                throw exception;
            }
            catch (Exception exception)
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "Refresh configuration failed - " + exception.Message);
                throw new UnableToRetrieveConfigurationException();
            }
        }

        /// <summary>
        /// Only logs the call; the first-level configuration is not handed to the view model.
        /// </summary>
        public override void SetConfiguration(FirstLevelConfiguration firstLevelConfiguration)
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.SetConfiguration(firstLevelConfiguration)");
        }

        /// <summary>
        /// Only logs the call; the value is not stored, and GetParameterValue reads from the view
        /// model instead.
        /// </summary>
        public override void SetParameterValue(string parameterID, string parameterValue)
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.SetParameterValue(ID: " + parameterID + ", value: " + parameterValue + ")");
        }

        /// <summary>
        /// Every exception is replaced by a new UnableToRetrieveConfigurationException, including
        /// one of that same type, whereas SwitchToOnlineMode rethrows that type unchanged.
        /// </summary>
        public override void SwitchToOfflineMode()
        {
            try
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.SwitchToOfflineMode");

                _viewModel.SwitchToOfflineMode();
            }
            catch (Exception exception)
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "Switch to offline mode failed - " + exception.Message);
                throw new UnableToRetrieveConfigurationException();
            }

        }

        /// <summary>
        /// The address and subnet mask are passed straight to the view model. Exceptions are
        /// wrapped in the same way as in RefreshConfiguration.
        /// </summary>
        public override void SwitchToOnlineMode(IPAddress ipAddress, IPAddress subnetMask)
        {
            try
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.SwitchToOnlineMode(ipAddress: " + ipAddress + ", subnetMask: " + subnetMask + ")");

                _viewModel.SwitchToOnlineMode(ipAddress, subnetMask);

            }
            catch (UnableToRetrieveConfigurationException exception)
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "Switch to online mode failed - " + exception.Message);
                throw exception;
            }
            catch (Exception exception)
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "Switch to online mode failed - " + exception.Message);
                throw new UnableToRetrieveConfigurationException();
            }
            
        }

        /// <summary>
        /// The gateway is stored on the view model, not on the plugin, so the getter returns
        /// whatever the view model currently holds.
        /// </summary>
        public override ITruckSetupGateway TruckSetupGateway
        {
            get
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetTruckSetupGateway()");
                return _viewModel.truckSetupGateway;
            }
            set
            {
                LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.SetTruckSetupGateway()");
                _viewModel.truckSetupGateway = value;
            }
        }

        public override event SwitchedToAdvancedViewEventHandler SwitchedToAdvancedView;

        public override event SwitchedToBasicEventHandler SwitchedToBasicView;

        public override void OnConfigurationPanelHidden()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.OnConfigurationPanelHidden()");
        }

        /// <summary>
        /// Asks the view model to update its configuration. Only when it reports that nothing was
        /// updated does the view re-read its parameter display, so the panel shows current values
        /// in both cases.
        /// </summary>
        public override void OnConfigurationPanelVisible()
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.OnConfigurationPanelVisible()");
            bool updated = _viewModel.UpdatePluginConfiguration();
            if (!updated)
                _productView.RefreshConfigurationParameters();
        }

        /// <summary>
        /// A static lookup on MainViewModel, so it does not depend on this instance's state.
        /// </summary>
        public override string GetUserFriendlyParameterName(string parameterID)
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.GetUserFriendlyParameterName(parameterID " + parameterID + ")");
            return MainViewModel.GetUserFriendlyParameterName(parameterID);
        }
        #endregion

        /// <summary>
        /// Raises the host's event with the fixed name "LSMConnectPlugin". The event arguments are
        /// not used, and nothing happens when no handler is attached.
        /// </summary>
        private void _viewModel_pluginConfigurationChangeEventHandler(object sender, LsmConnectConfigurationEventArgs args)
        {
            LoggingManager.Instance.AddLog(TORBETOR.Logging.LoggingLevel.Detailed, "LSMConnectPlugin.ConfigurationChanged");

            ConfigurationChanged?.Invoke("LSMConnectPlugin");
        }
        
        /// <summary>
        /// Exactly one host event is raised per state change: PluginIsBusy when args.isBusy is set,
        /// otherwise PluginIsReady. Both carry the runtime type name, which is "LSMConnectPlugin"
        /// for this class.
        /// </summary>
        private void _viewModel_pluginStateChangeEventHandler(object sender, PluginStateArgs args)
        {
            if (args.isBusy)
            {
                PluginIsBusy?.Invoke(GetType().Name);
                return;
            }

            PluginIsReady?.Invoke(GetType().Name);
        }
        
        #region Assemblies

        /// <summary>
        /// Opens every manifest resource stream of this assembly and reads each one as a .resources
        /// table. The first entry whose key equals fileName, ignoring case, and whose value is a
        /// Stream is copied out. For example, "resource/images/lsmconnect_in_64.png" matches a key
        /// spelled "Resource/images/lsmconnect_in_64.png". The search stops at the first non-empty
        /// copy.
        /// </summary>
        private byte[] GetFileContent(string fileName)
        {
            Assembly assembly = typeof(LSMConnectPlugin).Assembly;
            // An empty array doubles as the not-found marker, so a matching resource with zero
            // length is treated as missing.
            var content = new byte[0];

            foreach (var stream in assembly.GetManifestResourceNames().Select(assembly.GetManifestResourceStream).Where(stream => stream != null))
            {
                using (ResourceReader reader = new ResourceReader(stream))
                {
                    foreach (var fileStream in reader.Cast<DictionaryEntry>().Where(resourceEntry => resourceEntry.Key.ToString().ToLower().Equals(fileName.ToLower())).Select(resourceEntry => resourceEntry.Value as Stream).Where(fileStream => fileStream != null))
                    {
                        content = new byte[fileStream.Length];
                        fileStream.Read(content, 0, content.Length);
                        fileStream.Seek(0, SeekOrigin.Begin);
                        fileStream.Close();
                        break;
                    }
                }

                stream.Close();

                // Leaves the outer loop once data is found, so later resource streams are not
                // opened.
                if (content.Length > 0)
                {
                    break;
                }
            }

            // Callers receive null, not an empty array, when no data was found.
            return content.Length > 0 ? content : null;
        }
        #endregion
    }
}
