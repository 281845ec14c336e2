// Stand-in for the link box itself (a device, not rebuilt): a console program that serves, over
// the project's own EmberPlusProvider on port 9192, the parameters the plug-in reads.
// Usage: mono LsmConnectDevice.exe [version code, 2 by default]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EmberLib.Glow;
using EmberPlus.Core;

namespace LsmConnectDevice
{
    public static class Program
    {
        public const int Port = 9192;

        private static readonly object Sync = new object();
        private static readonly List<GlowParameter> Parameters = new List<GlowParameter>();
        private static EmberPlusProvider _provider;

        public static void Main(string[] args)
        {
            int versionCode = args.Length > 0 ? int.Parse(args[0]) : 2;
            string[] identifiers =
            {
                "Version code", "XT server IP address", "Remote LSM index", "Connect request",
                "Application status", "Connection process status", "XT server connection status",
                "XT server connection error", "Connected XT server IP address", "Connected remote LSM index",
            };
            foreach (var identifier in identifiers)
            {
                var value = identifier.EndsWith("address") ? new GlowValue("")
                    : new GlowValue(identifier == "Version code" ? versionCode : identifier == "Application status" ? 1 : 0);
                Parameters.Add(new GlowParameter(Parameters.Count + 1) { Identifier = identifier, Value = value, Type = value.Type });
            }

            _provider = new EmberPlusProvider(Port, 1024);
            _provider.EmberDataEvent += Provider_EmberDataEvent;
            Console.WriteLine("Link box stand-in listening on port " + Port + ", version code " + versionCode);
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Provider_EmberDataEvent(object sender, EmberDataEventArgs args)
        {
            lock (Sync)
            {
                var command = args.EmberArgs as GlowCommand;
                if (command != null && command.Number == GlowCommandType.GetDirectory)
                {
                    Send(Parameters);
                }
                else if (args.Elementlist != null)
                {
                    var changed = new List<GlowParameter>();
                    foreach (var element in args.Elementlist.Where(x => x.Type == ElementType.Parameter && x.Value != null))
                    {
                        var parameter = Parameters.FirstOrDefault(x => x.Number == element.Number);
                        if (parameter != null && parameter.Value.Type == element.Value.Type)
                            changed.AddRange(Set(parameter.Identifier, element.Value));
                    }
                    Send(changed);
                }
            }
        }

        /// <summary>
        /// Sets a value and returns the parameters that changed; "Connect request" = 1 connects to
        /// the set XT server and remote, and the request goes back to 0.
        /// </summary>
        private static IEnumerable<GlowParameter> Set(string identifier, GlowValue value)
        {
            var parameter = Parameters.First(x => x.Identifier == identifier);
            if (parameter.Value.ToString() != value.ToString())
            {
                parameter.Value = value;
                Console.WriteLine(identifier + " = " + value);
                yield return parameter;
            }

            if (identifier == "Connect request" && value.Integer == 1)
            {
                foreach (var connected in Set("Connected XT server IP address", Value("XT server IP address"))
                    .Concat(Set("Connected remote LSM index", Value("Remote LSM index")))
                    .Concat(Set("XT server connection status", new GlowValue(2)))
                    .Concat(Set("Connect request", new GlowValue(0))))
                    yield return connected;
            }
        }

        private static GlowValue Value(string identifier)
        {
            return Parameters.First(x => x.Identifier == identifier).Value;
        }

        private static void Send(IEnumerable<GlowParameter> parameters)
        {
            var root = new GlowRootElementCollection();
            foreach (var parameter in parameters.Distinct())
                root.Insert(new GlowParameter(parameter.Number) { Identifier = parameter.Identifier, Value = parameter.Value, Type = parameter.Value.Type });
            if (root.Elements.Any())
                _provider.Write(root);
        }
    }
}
