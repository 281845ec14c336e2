using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Truck.Configuration.TruckSetup;

namespace LsmConnect.Tests
{
    /// <summary>
    /// A truck setup file in a fresh folder, read through the host gateway stand-in, and a pump
    /// for the dispatcher the view model posts its events to.
    /// </summary>
    public class TruckSetupFile
    {
        public static readonly Guid XtA = Guid.NewGuid(), XtB = Guid.NewGuid();

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "lsmconnect-" + Guid.NewGuid().ToString("N"));
        public readonly ITruckSetupGateway Gateway;

        /// <summary>XT-A (127.0.0.2, Multicam LSM) and XT-B (127.0.1.5, Spotbox), and a router.</summary>
        public TruckSetupFile() : this(Server(XtA, "XT-A", "127.0.0.2", "Multicam LSM") + Server(XtB, "XT-B", "127.0.1.5", "Spotbox"))
        {
        }

        public TruckSetupFile(string servers)
        {
            Directory.CreateDirectory(Folder);
            Write(servers);
            Gateway = new TruckSetupFileGateway(Path.Combine(Folder, "setup.xml"));
        }

        public static string Server(Guid guid, string name, string ipAddress, string baseConfiguration)
        {
            return "<Device Guid='" + guid + "' Name='" + name + "' DeviceFamily='EVS Server'><IPAddress>" + ipAddress
                   + "</IPAddress><Product Type='Multicam' Guid='" + guid + "-mc'><Parameter Path='/channels/baseconfig' Value='"
                   + baseConfiguration + "'/></Product></Device>";
        }

        public void Write(string servers)
        {
            File.WriteAllText(Path.Combine(Folder, "setup.xml"), "<TruckSetup>" + servers
                + "<Device Guid='" + Guid.NewGuid() + "' Name='Router' DeviceFamily='Router'><IPAddress>127.0.0.9</IPAddress></Device></TruckSetup>");
        }

        /// <summary>
        /// Runs the dispatcher's queued work until the condition holds or the time is up.
        /// </summary>
        public static bool Pump(Func<bool> until, double seconds = 5)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                if (until())
                    return true;
                if (DateTime.UtcNow > deadline)
                    return false;
                Thread.Sleep(20);
            }
        }
    }
}
