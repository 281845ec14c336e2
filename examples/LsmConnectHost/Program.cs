// Example of the host's part: loads the plug-in, hands it the truck setup beside this program,
// goes online to the box, shows the configuration panel, and on closing checks and applies.
// Usage: LsmConnectHost.exe <box address> <subnet mask>   (needs WPF, so it runs on Windows only)
using System;
using System.IO;
using System.Net;
using System.Windows;
using Truck.Configuration.IPlugin;
using Truck.Configuration.TruckSetup;
using Truck.Plugin.LSMConnect;

namespace LsmConnectHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var plugin = new LSMConnectPlugin
            {
                TruckSetupGateway = new TruckSetupFileGateway(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TruckSetup.xml")),
            };
            plugin.ConfigurationChanged += name => Console.WriteLine("Configuration changed");
            try
            {
                plugin.SwitchToOnlineMode(IPAddress.Parse(args[0]), IPAddress.Parse(args[1]));
                Console.WriteLine("Online with the box at " + args[0]);
            }
            catch (UnableToRetrieveConfigurationException)
            {
                Console.WriteLine("The box at " + args[0] + " cannot be read");
            }

            var window = new Window { Title = "LSM Connect", Content = plugin.GetConfigurationPanel(), Width = 400, Height = 200 };
            window.Closing += (sender, e) =>
            {
                Console.WriteLine("CheckConfiguration: " + (plugin.CheckConfiguration(out string errorMessage) ? "valid" : "invalid - " + errorMessage));
                try
                {
                    plugin.ApplyConfiguration(false);
                    Console.WriteLine("ApplyConfiguration: applied");
                }
                catch (Exception exception)
                {
                    Console.WriteLine("ApplyConfiguration: " + exception.GetType().Name + " " + exception.Message);
                }
            };
            new Application().Run(window);
        }
    }
}
