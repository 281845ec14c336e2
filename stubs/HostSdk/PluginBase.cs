// Stand-in for the host application's plug-in SDK (not shipped with this project): the base class
// and types that the plug-in overrides and names.
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Windows;
using Truck.Configuration.Plugin.Events;
using Truck.Configuration.TruckSetup;

namespace Truck.Configuration
{
    public abstract class PluginBase
    {
        public abstract void ApplyConfiguration(bool restartApplicationIfNeeded, IProgress<ConfigurationApplyProgressState> progress);
        public abstract void ApplyConfiguration(bool restartApplicationIfNeeded);
        public abstract bool CanCopyPaste();
        public abstract bool CheckConfiguration(out string errorMessage);
        public abstract event ConfigurationChangedEventHandler ConfigurationChanged;
        public abstract void CopyConfig();
        public abstract void Dispose();
        public abstract void ExecuteCustomCommand(CustomCommand customCommand);
        public abstract void ExportConfigFile(string filePath);
        public abstract FrameworkElement GetConfigurationPanel();
        public abstract byte[] GetFileIcon();
        public abstract string GetFirstLevelParameterValuesFile();
        public abstract int GetHeartBeatCount();
        public abstract string GetParameterValue(string parameterID);
        public abstract Collection<string> GetPasteOptions();
        public abstract ReadOnlyCollection<CustomCommand> GetPluginCustomCommands();
        public abstract byte[] GetProductIcon();
        public abstract string GetProductType();
        public abstract Version GetProductVersion();
        public abstract int GetRequiredGbeConnectionsPerXTServer(string connectionType);
        public abstract int GetRequiredGbeConnectionsPerXTServerRecorder(string connectionType);
        public abstract ReadOnlyCollection<InterProductRules.RequiredValue> GetRequiredValues();
        public abstract ReadOnlyCollection<CustomCommand> GetSetupCustomCommands();
        public abstract ReadOnlyDictionary<string, string> GetUniqueValuePairs();
        public abstract ReadOnlyCollection<string> GetUniqueValues();
        public abstract bool HasAdvancedView();
        public abstract void ImportConfigFile(string filePath, bool importInfrastructureParameters);
        public abstract bool IsBusy { get; }
        public abstract bool IsConfigurationModified();
        public abstract bool MustAccessAllNetworks();
        public abstract void PasteConfig(Collection<string> pasteOptions);
        public abstract event PluginIsBusyEventHandler PluginIsBusy;
        public abstract event PluginIsReadyEventHandler PluginIsReady;
        public abstract void RefreshConfiguration();
        public abstract void SetConfiguration(FirstLevelConfiguration firstLevelConfiguration);
        public abstract void SetParameterValue(string parameterID, string parameterValue);
        public abstract void SwitchToOfflineMode();
        public abstract void SwitchToOnlineMode(IPAddress ipAddress, IPAddress subnetMask);
        public abstract ITruckSetupGateway TruckSetupGateway { get; set; }
        public abstract event SwitchedToAdvancedViewEventHandler SwitchedToAdvancedView;
        public abstract event SwitchedToBasicEventHandler SwitchedToBasicView;
        public abstract void OnConfigurationPanelHidden();
        public abstract void OnConfigurationPanelVisible();
        public abstract string GetUserFriendlyParameterName(string parameterID);
    }

    public class CustomCommand
    {
    }

    public class ConfigurationApplyProgressState
    {
        public ConfigurationApplyProgressState(int progress, string message)
        {
        }
    }

    public class InterProductRules
    {
        public class RequiredValue
        {
        }
    }

    public class FirstLevelConfiguration
    {
    }
}
