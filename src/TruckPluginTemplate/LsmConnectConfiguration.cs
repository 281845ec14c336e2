using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Xml;
using System.Net;
using System.Linq;

using Truck.Configuration.TruckSetup;


using EVS.Logging;


namespace TruckPluginTemplate{

    //--------------------------------------------------------------------------------------
    //
    //                       LsmConnectConfiguration CLASS
    //
    //--------------------------------------------------------------------------------------

    /// <summary>
    /// This class encapsulate every settings for the LsmConnect plugin.
    /// </summary>
    /// <remarks>
    /// <para>The properties of this class are assigned from the UI control
    /// or converted to them.</para>
    /// </remarks>
    public class LsmConnectConfiguration : ICloneable
    {
        

        private static IPAddress defaultIpAddress = IPAddress.None;


        static string _XmlTagRoot = "root";
        static string _XmlTagProduct = "Product";
        static string _XmlTagParameter = "Parameter";
        static string _XmlTagParameterName = "Name";
        static string _XmlTagParameterValue = "Value";
        static string _XmlTagXtServerGuid = "XT server Guid";
        static string _XmlTagXtServerIpAddress = "XT server IP address";
        static string _XmlTagXtServerIdentifier = "XT server identifier";
        static string _XmlTagRemoteLsmNumber = "Remote LSM number";

        /// <summary>
        /// Parameter ids are the same strings as the XML tag names, so renaming a tag also changes
        /// the id the host uses.
        /// </summary>
        static string _parameterRemoteLsmNumber = _XmlTagRemoteLsmNumber;
        static string _parameterXtServerIdentifier = _XmlTagXtServerIdentifier;




        #region public methods

        public LsmConnectConfiguration()
        {
            Reset();
        }

        /// <summary>
        /// XT server guid.
        /// </summary>
        public XtServerIdentifier xtServerIdentifier
        {
            get;
            set;
        }

        /// <summary>
        /// Id of Lsm in XT server.
        /// </summary>
        public int remoteLsmIndex
        {
            get;
            set;
        }



        /// <summary>
        /// Clones this object.
        /// </summary>
        /// <returns>
        /// A copy of the object.
        /// </returns>
        public object Clone()
        {
            return new LsmConnectConfiguration
            {
                xtServerIdentifier = (XtServerIdentifier)this.xtServerIdentifier.Clone() ,
                remoteLsmIndex = remoteLsmIndex
            };
        }

        /// <summary>
        /// Determines whether a configuration and this configuration are identical.
        /// </summary>
        /// <param name="other">Object to compare.</param>
        /// <returns>
        /// true if <c>other</c>  identical to this configuration,
        /// false otherwise.
        /// </returns>
        public bool isEquivalent(DeviceConfiguration other)
        {
            // Only the IP text and the index are compared; the guid is not.
            return other.xtServerIPAddress.ToString().Equals(this.xtServerIdentifier.ipAddress.ToString())
                   && other.remoteLsmIndex == this.remoteLsmIndex;
        }

        public bool Equals(LsmConnectConfiguration other)
        {
            return  other.xtServerIdentifier.Equals(this.xtServerIdentifier)
                   && other.remoteLsmIndex == this.remoteLsmIndex;
        }

        /// <summary>
        /// Determines whether this configuration correspond to its default value.
        /// </summary>
        /// <returns>
        /// <c>true</c> if configuration is at its default value,
        /// <c>false</c> otherwise.
        /// </returns>
        public bool isDefault()
        {
            // Matches the state set by Reset: a new empty identifier and index 0.
            return xtServerIdentifier.isEmpty()
                && remoteLsmIndex == 0;
        }

         /// <summary>
        /// Format in a string the properties of the configuration.
        /// </summary>
        /// <returns>
        ///  the formated string.
        /// </returns>
        public override string ToString()
        {
            return "XT Identifier: " + xtServerIdentifier.ToString()
                 + " - Remote #" + (remoteLsmIndex+1);
        }


        /// <summary>
        /// Check if the configuration is valid or not. 
        /// </summary>
        /// <param name="errorMessage">
        /// [out] Contains the expected value for a valid configuration.
        /// </param>
        /// <returns>
        /// <c>true</c> if configuration is valid,
        /// <c>false</c> otherwise.
        /// </returns>
        public bool CheckConfiguration(out string errorMessage)
        {
            bool configurationIsValid = true;
            errorMessage = String.Empty;

            if (xtServerIdentifier.isEmpty())
            {
                errorMessage = "select an XT server";
                configurationIsValid = false;
            }
            else if (remoteLsmIndex<0 || remoteLsmIndex > 2)
            {
                errorMessage = "select an remote LSM";
                configurationIsValid = false;
            }
            
            return configurationIsValid;
        }

        /// <summary>
        /// Save this configuration to an external storage media.
        /// </summary>
        /// <param name="filePath">The filepath where to save the configuration.</param>
        public void ExportSummary(string filePath, List<Device> availableXtServers)
        {
            privateExport(filePath, availableXtServers);
        }

         /// <summary>
        /// Save this configuration to an external storage media.
        /// </summary>
        /// <param name="filePath">The filepath where to save the configuration.</param>
        public void Export(string filePath)
        {
            privateExport(filePath, null);
        }

        /// <summary>
        /// Do not expose the ipAddress, could be a mtp id
        /// </summary>
        /// <param name="availableXtServers"></param>
        private void privateExport(string filePath, List<Device> availableXtServers)
        {
            using (System.Xml.XmlTextWriter w = new XmlTextWriter(filePath, System.Text.Encoding.UTF8))
            {
                w.Formatting = Formatting.Indented;          // indent the Xml so it's human readable
                // Writes the standalone XML declaration that Import relies on to find the root at
                // ChildNodes[1].
                w.WriteStartDocument(true);
                w.WriteStartElement(_XmlTagRoot);
                w.WriteStartElement(_XmlTagProduct);

                // A null list selects the full form with guid and IP, which Import can read back.
                // A list selects the display form, a server name or IP that Import does not
                // recognise.
                if (availableXtServers != null)
                {
                    w.WriteStartElement(_XmlTagParameter);
                    w.WriteElementString(_XmlTagParameterName, _XmlTagXtServerIdentifier);
                    w.WriteElementString(_XmlTagParameterValue, getServerIdentifierUserValue(availableXtServers));
                    w.WriteEndElement();
                }
                else
                {
                    w.WriteStartElement(_XmlTagParameter);
                    w.WriteElementString(_XmlTagParameterName, _XmlTagXtServerGuid);
                    w.WriteElementString(_XmlTagParameterValue, xtServerIdentifier.guid.ToString());
                    w.WriteEndElement();

                    w.WriteStartElement(_XmlTagParameter);
                    w.WriteElementString(_XmlTagParameterName, _XmlTagXtServerIpAddress);
                    w.WriteElementString(_XmlTagParameterValue, xtServerIdentifier.ipAddress.ToString());
                    w.WriteEndElement();
                }

                w.WriteStartElement(_XmlTagParameter);
                w.WriteElementString(_XmlTagParameterName, _XmlTagRemoteLsmNumber);
                // Written 1-based: index 0 is stored as "1".
                w.WriteElementString(_XmlTagParameterValue, (remoteLsmIndex+1).ToString());
                w.WriteEndElement(); // "Parameter"

                w.WriteEndElement(); // "Product"
                w.WriteEndElement(); // "root"
                w.WriteEndDocument();
                w.Flush();
            }
        }

        /// <summary>
        /// Load a saved configuration from an external storage media.
        /// </summary>
        /// <param name="filePath">
        /// The filepath where to read the configuration.
        /// </param>
        /// <returns>
        ///  a LsmConnectConfiguration containing the settings or null if there is a problem.
        /// </returns>
        public static LsmConnectConfiguration Import(string filePath)
        {
            LsmConnectConfiguration config = null;

            XmlDocument xml = new XmlDocument();
            // No external resources referenced by the file are fetched while loading.
            xml.XmlResolver = null;
            try
            {
                xml.Load(filePath);
                Guid serverGuid = Guid.Empty;
                IPAddress serverIp = IPAddress.None;
                int remoteLsmIndex = 0;

                // The declaration written by WriteStartDocument is ChildNodes[0], so the root is
                // expected at index 1. A file without a declaration fails this test, no parameter
                // is read, remoteLsmIndex stays 0 and null is returned.
                if (xml.ChildNodes.Count > 1
                    && xml.ChildNodes[1].Name == _XmlTagRoot
                    && xml.ChildNodes[1].ChildNodes.Count > 0
                    && xml.ChildNodes[1].ChildNodes[0].Name == _XmlTagProduct)
                {
                    XmlNode productNode = xml.ChildNodes[1].ChildNodes[0];

                    foreach (XmlNode paramNode in productNode.ChildNodes)
                    {
                        if (paramNode.ChildNodes.Count == 2
                            && paramNode.ChildNodes[0].Name == _XmlTagParameterName
                            && paramNode.ChildNodes[1].Name == _XmlTagParameterValue)
                        {
                            if (paramNode.ChildNodes[0].InnerText == _XmlTagXtServerGuid)
                            {
                                Guid.TryParse(paramNode.ChildNodes[1].InnerText, out serverGuid);
                            }
                            else if (paramNode.ChildNodes[0].InnerText == _XmlTagXtServerIpAddress)
                            {
                                // A failed parse overwrites serverIp with null, not
                                // IPAddress.None.
                                IPAddress.TryParse(paramNode.ChildNodes[1].InnerText, out serverIp);
                            }
                            else if (paramNode.ChildNodes[0].InnerText == _XmlTagRemoteLsmNumber)
                            {
                                int.TryParse(paramNode.ChildNodes[1].InnerText, out remoteLsmIndex);
                            }
                        }
                    }
                }

                // The file holds the 1-based number, so 0, a missing entry or an unparsable value
                // gives null. Server entries are not required: a summary export holds only the "XT
                // server identifier" entry, which is not matched above, so it imports with
                // Guid.Empty and IPAddress.None.
                if (remoteLsmIndex > 0)
                {
                    config = new LsmConnectConfiguration();
                    config.xtServerIdentifier = XtServerIdentifier.FromGuidAndIpAddress(serverGuid, serverIp);
                    // Back to 0-based: a stored "1" becomes index 0.
                    config.remoteLsmIndex = remoteLsmIndex - 1;
 
                }
            }
            catch(Exception ex)
            {
                EVS.Logging.LoggingManager.Instance.AddLog(LoggingLevel.ERROR, "Import configuration failed " + ex.Message);
            }

            return config;
        }



        #endregion  // PUBLIC METHODS


        public string GetParameterValue(string parameterID, List<Device> availableXtServers)
        {
            if (parameterID == _parameterXtServerIdentifier)
            {
                return getServerIdentifierUserValue(availableXtServers);
            }
            else if (parameterID == _parameterRemoteLsmNumber)
            {
                // Reported 1-based, the same as the export.
                return (remoteLsmIndex+1).ToString();
            }

            // Any id other than the two parameter names throws.
            throw new Truck.Configuration.IPlugin.InvalidParameterException(parameterID + " is not a valid parameter identifier");
        }

        /// <summary>
        /// The id is already the display text, so it is returned unchanged. Unknown ids throw.
        /// </summary>
        public static string GetUserFriendlyParameterName(string parameterID)
        {
            if (parameterID == _parameterXtServerIdentifier)
            {
                return _parameterXtServerIdentifier;
            }
            else if (parameterID == _parameterRemoteLsmNumber)
            {
                return _parameterRemoteLsmNumber;
            }

            throw new Truck.Configuration.IPlugin.InvalidParameterException(parameterID + " is not a valid parameter identifier");
        }

        public ReadOnlyDictionary<string, string> GetUniqueValuePairs()
        {
            IDictionary<string, string> uniqueValuePairs = new Dictionary<string,string >();

            // A single entry, keyed by the server-identifier parameter name, with the
            // remote-number parameter name as its value.
            uniqueValuePairs.Add(_parameterXtServerIdentifier, _parameterRemoteLsmNumber);

            return new ReadOnlyDictionary<string, string> (uniqueValuePairs);
        }

        #region private methods

        private void Reset()
        {
            xtServerIdentifier = XtServerIdentifier.NewInstance();
            remoteLsmIndex = 0;
        }

        private string getServerIdentifierUserValue(List<Device> availableXtServers)
        {
            string userValue = null;

            // Preference order is the server name matched by guid, then the IP text, then "". The
            // list must be non-null whenever the guid is valid, since Find is called on it. The
            // result is never null.
            if (xtServerIdentifier.isGuidValid())
            {
                // Device.Guid is compared as a string against the guid's ToString form.
                Device server = availableXtServers.Find(x => x.Guid != null && x.Guid.Equals(xtServerIdentifier.guid.ToString()));
                if (server != null && !String.IsNullOrEmpty(server.Name))
                {
                    userValue = server.Name;
                }
            }

            if (userValue == null && xtServerIdentifier.isIpAdressValid())
            {
                userValue = xtServerIdentifier.ipAddress.ToString();
            }

            if (userValue == null)
            {
                userValue = "";
            }

            return userValue;
        }

        #endregion // private methods

    }
}
