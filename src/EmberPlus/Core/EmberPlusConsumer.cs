/*
 * Keeps a local copy of an Ember+ provider's element tree, received through a GlowEndPoint, and
 * exposes its parameters as a dictionary keyed by identifier. After Connect,
 * GetDeviceConfiguration clears the stored configuration and asks for the root directory. Each
 * root update from the endpoint is merged into _rootElement, and ExploreElement then requests the
 * next unexplored directory. Once no directory is pending, the tree is flattened into parameters:
 * the first complete pass raises the configuration-ready event, and later passes raise change
 * events for parameters whose values differ. Endpoint error notifications set a flag that makes
 * Connected false for the rest of the instance's life, and ModifyParameterValue sends set requests
 * for elements it finds by identifier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EmberLib;
using EmberLib.Framing;
using EmberLib.Glow;
using EVS.Logging;


namespace EmberPlus.Core
{
    /// <summary>
    /// Turns endpoint callbacks into three events: configuration ready, parameter changed and
    /// connection lost. The events are raised on whatever thread the GlowEndPoint uses for its
    /// callbacks.
    /// </summary>
    public class EmberPlusConsumer
    {
        #region "Events"

        public class ConfigurationReadyArgs : EventArgs
        {
            public ConfigurationReadyArgs(IDictionary<string, Parameter> configuration) 
            {
                // The dictionary is copied, so later replacements of entries in _configuration do
                // not show up in the dictionary a handler received.
                Configuration = new Dictionary<string, Parameter>(configuration);
            }

            public IDictionary<string, Parameter> Configuration { get; private set; }
        }

        public delegate void ConfigurationReadyEventHandler(object sender, ConfigurationReadyArgs args);
        /// <summary>
        ///  Event is called when a configuration as been retreive from Ember
        /// </summary>
        public event ConfigurationReadyEventHandler _configurationReadyEvent;



        public class ParameterValueChangeArgs : EventArgs
        {
            public ParameterValueChangeArgs(Parameter parameter)
            {
                Parameter = parameter;
            }
            public Parameter Parameter { get; private set; }
        }

        public delegate void ParameterChangeEventHandler(object sender, ParameterValueChangeArgs args);
        /// <summary>
        /// Event is called if a parameter value has changed
        /// </summary>
        public event ParameterChangeEventHandler _parameterChangeEvent;

        public class ConnectionLostArgs : EventArgs
        {
            public ConnectionLostArgs(string message)
            {
                Message = message;
            }
            public string Message { get; private set; }
        }

        public delegate void ConnectionLostEventHandler(object sender, ConnectionLostArgs args);
        /// <summary>
        /// Event is called if the connection is lost
        /// </summary>
        public event ConnectionLostEventHandler _ConnectionLostEvent;

        #endregion

        /// <summary>
        /// Accumulates every directory answer and is never cleared after construction, so a later
        /// GetDeviceConfiguration builds on the nodes already received.
        /// </summary>
        private Element _rootElement = Element.CreateRoot();
        /// <summary>
        /// Null means no configuration has been reported yet; GlowRootReady uses this to choose
        /// between raising the ready event and raising change events.
        /// </summary>
        private Dictionary<string, Parameter> _configuration;
        private readonly GlowEndPoint endPoint;
        /// <summary>
        /// Only ever set to true in this class, so after an error notification Connected stays
        /// false and Connect refuses to reconnect.
        /// </summary>
        private bool connectionLost;

        /// <summary>
        /// Create EmberPlusConsumer
        /// </summary>
        /// <param name="hostName">host name</param>
        /// <param name="port">port of the host</param>
        public EmberPlusConsumer(string hostName, int port)
        {
            LoggingManager.Instance.AddLog(LoggingLevel.Debug, "Create EmberPlusConsumer - host name: " + hostName + ", port: " + port);
            endPoint = new GlowEndPoint(hostName, port);

            // Initialize element in the configuration
            _rootElement = Element.CreateRoot();
            // Subscribing in the constructor means updates and notifications can arrive as soon as
            // the endpoint connects.
            endPoint.GlowRootReady += endPoint_GlowRootReady;
            endPoint.Notification += endPoint_Notification;
        }

        /// <summary>
        /// Event is called by the glowendpoint if new root data is available
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void endPoint_GlowRootReady(object sender, GlowEndPoint.GlowRootReadyArgs args)
        {
            try
            {
                LoggingManager.Instance.AddLog(LoggingLevel.Info, "EmberPlusConsumer.GlowRootReady");
                // Create the interne forrmat

                if (args.Root.Accept<object, bool>(_rootElement, null))
                {
                    // ExploreElement requests at most one directory per root update and returns
                    // true once a request is sent, so the configuration is only built after a full
                    // pass finds no node left unexplored.
                    if (!ExploreElement(_rootElement))
                    
                    {

                        // A new dictionary is built from the whole tree on every completed pass,
                        // not only from the part that changed.
                        var configuration = new Dictionary<string, Parameter>();
                        BuildConfiguration(_rootElement, configuration);

                        if (_configuration == null)
                        {
                            LoggingManager.Instance.AddLog(LoggingLevel.Debug, "EmberPlusConsumer: Configuration ready");
                            _configuration = configuration;

                            // Raise event
                            if (_configurationReadyEvent != null)
                            {
                                _configurationReadyEvent(this, new ConfigurationReadyArgs(_configuration));
                            }
                        }
                        else
                        {
                            foreach (var param in configuration.Values)
                            {
                                Parameter existingParameter;
                                // TryGetValue leaves existingParameter null when the identifier is
                                // absent, so parameters that appear after the first build are
                                // neither added nor reported.
                                _configuration.TryGetValue(param.Identifier, out existingParameter);

                                // For example, if the stored value is 5 and the rebuilt value is
                                // 7, the entry is replaced and one change event is raised; if both
                                // are 5, nothing happens.
                                if (existingParameter != null && !existingParameter.Value.Equal(param.Value))
                                {
                                    _configuration[param.Identifier] = param;
                                
                                    // Raise event
                                    if (_parameterChangeEvent != null)
                                    {
                                        _parameterChangeEvent(this, new ParameterValueChangeArgs(param));
                                    }
                                }
                            }
 
                        }
                    }
                }
            }
             catch (Exception Ex)
            {
                 // Any exception, including one thrown by an event handler or by a duplicate key
                 // in BuildConfiguration, ends processing of this update. It is logged and not
                 // rethrown, so change events that were still pending are skipped.
                 LoggingManager.Instance.AddLog(LoggingLevel.Debug, "endPoint_GlowRootReady: " + Ex.Message);
            }
        }

        private void endPoint_Notification(object sender, GlowEndPoint.NotificationArgs args)
        {
            try
            {
                LoggingManager.Instance.AddLog(LoggingLevel.Debug, "EmberPlusConsumer.Notification: " + args.message);
                // Only these two notification types count as a lost connection; other
                // notifications are just logged.
                if (args.notificationType == GlowEndPoint.NotificationArgs.NotificationType.InvalidData ||
                    args.notificationType == GlowEndPoint.NotificationArgs.NotificationType.ConsumerException)
                {
                    connectionLost = true;
                    if (_ConnectionLostEvent != null)
                    {
                        _ConnectionLostEvent(this, new ConnectionLostArgs(args.message));
                    }
                }
            }
            catch (Exception ex)
            {
                // Catch any exception raised from the event handler.
                LoggingManager.Instance.AddLog(LoggingLevel.Debug, "EmberPlusConsumer.Notification failed - " + ex.Message);
            }
        }


        /// <summary>
        /// Returns true if the consumer is connected and false if not
        /// </summary>
        /// <returns></returns>
        public bool Connected
        {
            get
            {
                // Combines the endpoint's own state with the sticky connectionLost flag, so it
                // reads false after an error even if the socket still reports connected.
                return  endPoint != null && endPoint.Connected && !connectionLost;
            }
        }

        public string hostName
        {
            get
            {
                if (endPoint != null)
                {
                    return endPoint.HostName;
                }
                else
                {
                    return string.Empty;
                }
                
            }
        }
        
        /// <summary>
        /// Connect to Ember device
        /// </summary>
        /// <returns></returns>
        public  bool Connect()
        {
            var result = false;
            // Returns false without trying when the endpoint is already connected, so a second
            // Connect after a successful one reports failure.
            if (!connectionLost && endPoint != null && !endPoint.Connected)
            {
                result = endPoint.Connect();
            }
            LoggingManager.Instance.AddLog(LoggingLevel.Debug, "EmberPlusConsumer.Connect to " + endPoint.HostName + ":" + endPoint.TcpPort + " " + (result ? " succedeed" : " failed"));
            return result;
        }

        /// <summary>
        /// Disconnect from the Ember device
        /// </summary>
        public void Disconnect()
        {
            if (endPoint != null)
            {
                // Closing does not reset connectionLost or the element tree.
                endPoint.Close();
            }
        }

        /// <summary>
        /// Get the configuration from the ember device. This method is not blocking.
        /// The Configuration is retreived via the ConfigurationReady event
        /// </summary>
        /// <returns></returns>
        public bool GetDeviceConfiguration()
        {
            LoggingManager.Instance.AddLog(LoggingLevel.Debug, "EmberPlusConsumer.GetDeviceConfiguration");

            bool result = false;
            try
            {
                if (!Connected)
                {
                    LoggingManager.Instance.AddLog(LoggingLevel.Debug, "EmberPlusConsumer.GetDeviceConfiguration failed - not connected");
                }
                else
                {
                    // Reset the configuration
                    _configuration = null;

                    GlowCommand command = new GlowCommand(GlowCommandType.GetDirectory);
                    // True here only means the request was written; the configuration arrives
                    // later through GlowRootReady, possibly after several directory round trips.
                    result = endPoint.Write(command);
                }
            }
            catch (Exception Ex)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.Debug, "EmberPlusConsumer.GetDeviceConfiguration failed" + Ex);
            }
            return result;
        }

        /// <summary>
        /// Modify the value of a parameter on the device
        /// </summary>
        /// <param name="paramIdentifier"></param>
        /// <param name="parameterValue"></param>
        /// <returns></returns>
        public bool ModifyParameterValue(string paramIdentifier, string parameterValue)
        {


            LoggingManager.Instance.AddLog(LoggingLevel.Debug, "EmberPlusConsumer.ModifyParameterValue: " + paramIdentifier + " - value: " + parameterValue);
            bool result = false;

            if (!Connected)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.Debug, "EmberPlusConsumer.ModifyParameterValue failed - not connected");
                return result;
            }
            else
            {
                // The search covers every element, including nodes and the root, so a node can
                // match here. ModifyElementValue then rejects anything that is not a parameter.
                Element param = getElement(paramIdentifier);
                if (param != null)
                {
                    result = ModifyElementValue(param, parameterValue);
                }
            }
            return result;

        }


        /// <summary>
        /// Formats one element for the log: a type letter, the number padded to three digits and
        /// the identifier, with the value appended for parameters. For example, node number 3 named
        /// "audio" gives "N 003 audio ".
        /// </summary>
        private static string PrintElement(Element elem)
        {
            string strType = string.Empty;
            string strValue = string.Empty;

            switch (elem.Type)
            {
                case ElementType.Root:
                    strType = "Root";
                    break;
                case ElementType.Node:
                    strType = "N";
                    break;
                case ElementType.Parameter:
                    strType = "P";
                    strValue = elem.Value.ToString();
                    break;
            }

            return String.Format("{0} {1:000} {2} {3}", strType, elem.Number, elem.Identifier, strValue);

        }


        /// <summary>
        /// Get the child element of the element indicated
        /// </summary>
        /// <param name="elem"></param>
        /// <returns>true if child element not available</returns>
        private bool ExploreElement(Element elem)
        {
            // Depth-first walk that sends at most one GetDirectory per call. It returns true when
            // a request was written, and the caller takes false to mean that nothing remains to
            // explore.
            bool result = false;
            if (elem.Type == ElementType.Node || elem.Type == ElementType.Root)
            {

                // A node with a null or empty child list gets a GetDirectory request until its
                // answer arrives; a node that really has no children is then explored.
                var childElements = elem.Children != null ? elem.Children.ToList() : null;
                if (childElements == null || childElements.Count == 0)
                {
                    if (!elem.DirectoryReceived)
                    {
                        LoggingManager.Instance.AddLog(LoggingLevel.Info, "EmberPlusConsumer.ExploreElement: Get directory of " + PrintElement(elem));
                        // The result is whatever SendData returns, which is false when not
                        // connected, so the walk continues to the next sibling in that case.
                        result = SendData(elem.GetDirectory());
                    }
                }
                else
                {
                    foreach (var child in childElements)
                    {
                        // Stopping at the first child that sent a request keeps exactly one
                        // directory request outstanding per root update.
                        result = ExploreElement(child);
                        if (result)
                            break;
                    }
                }

            }

            return result;
        }



        /// <summary>
        /// Write configuration tree to the log
        /// </summary>
        /// <param name="elem"></param>
        private void PrintConfigurationTree(Element elem)
        {
            // Logs the subtree in depth-first pre-order. Root children are visited only when the
            // list is not null.
            LoggingManager.Instance.AddLog(LoggingLevel.Debug,"EmberPlusConsumer: " + PrintElement(elem));
            if (elem.Type == ElementType.Node || (elem.Type == ElementType.Root && elem.Children != null))
            {
                var childElements = elem.Children.ToList();
                foreach (var child in childElements)
                {
                    PrintConfigurationTree(child);
                }
            }
        }

        private void BuildConfiguration(Element elem, Dictionary<string, Parameter> configuration)
        {

            // Nodes and a root with children are descended into; parameters become entries, and
            // any other element type is ignored.
            if (elem.Type == ElementType.Node || (elem.Type == ElementType.Root && elem.Children != null))
            {
                var childElements = elem.Children.ToList();
                foreach (var child in childElements)
                {
                    BuildConfiguration(child, configuration);
                }
            }
            else if (elem.Type == ElementType.Parameter)
            { 
                var parameter = new Parameter();
                parameter.Identifier = elem.Identifier;


                // Only Integer and String map to known types. Any other Glow parameter type yields
                // an Unknown value that is left unset by the next switch.
                var type = ParameterType.Unknown;
                switch (elem.ParameterType)
                {
                    case GlowParameterType.Integer:
                         type = ParameterType.LongInteger;
                        break;

                    case GlowParameterType.String:
                         type = ParameterType.String;
                         break;
                }

                parameter.Value = new ParameterValue(type);
                switch (type)
                {
                    case ParameterType.LongInteger:
                        parameter.Value.LongValue = elem.Value.Integer;
                        break;

                    case ParameterType.String:
                        parameter.Value.StringValue = elem.Value.String;
                        break;
                }

                // Add throws when two parameters anywhere in the tree share an identifier, or when
                // the identifier is null. GlowRootReady catches and logs that exception, and no
                // configuration is reported for that pass.
                configuration.Add(parameter.Identifier, parameter);
                    }
        }

        private bool SendData(GlowContainer rootContainer)
        {
            bool result = false;
            // Every outgoing request, whether a directory request or a value change, is gated on
            // Connected, so nothing is written once connectionLost is set.
            if (!Connected)
            {
                LoggingManager.Instance.AddLog(LoggingLevel.Debug, "EmberPlusConsumer.SendData failed - not connected");
            }
            else
            {
                result = endPoint.Write(rootContainer);
            }
            return result;
        }


        private Element getElement(string identifier)
        {

            // Searches from the root each time with no index, so the cost grows with the size of
            // the tree.
            return SearchElement(_rootElement, identifier);
        }

        private bool ModifyElementValue(Element elem, string value)
        {
            bool result = false;
            GlowValue newValue;
            // Parsing uses the element's own parameter type and the current culture. Text that
            // does not parse for that type, or a target that is not a parameter, returns false
            // without sending anything.
            if (elem != null && elem.Type == ElementType.Parameter && 
                GlowValue.TryParse(value, elem.ParameterType, CultureInfo.CurrentCulture,out newValue))
            {
                result =  SendData(elem.SetParameterValue(newValue));
            }

            return result;
        }


        private Element SearchElement(Element elem, string identifier)
        {
            Element result = null;
            // The comparison ignores case, so "Gain" finds an element named "gain". The element
            // itself is checked before its children, which makes this a pre-order search that
            // returns the first match.
            if (string.Compare(elem.Identifier, identifier,true) == 0)
            {
                result = elem;
            }
            else
            {
                if( elem.Type == ElementType.Node || (elem.Type == ElementType.Root && elem.Children != null))
                {
                    // Children are copied to a list before iterating, and a root without children
                    // is skipped.
                    var childElements = elem.Children.ToList();
                    foreach (var child in childElements)
                    {
                        result = SearchElement(child, identifier);
                        if (result != null)
                            break;
                    }
                }
            }
            return result;
        }


    }
}
