/*
 * Pairs a server identifier with an optional display name and gives a label that falls back to the
 * server's IP address.
 */
using System;

namespace TruckPluginTemplate
{
    class DeviceDataView
    {
        private string name;
        /// <summary>
        /// For a view built with a null or empty name, the getter returns
        /// xtServerIdentifier.ipAddress as text, so the identifier must be present in that case.
        /// </summary>
        public string identifier
        {
            get
            {
                if (String.IsNullOrEmpty(name))
                {
                    return xtServerIdentifier.ipAddress.ToString();
                }
                else
                {
                    return name;
                }
            }
        }

        public XtServerIdentifier xtServerIdentifier { private set; get; }

        public DeviceDataView(XtServerIdentifier evsServerIdentifier, string name)
        {
            this.xtServerIdentifier = evsServerIdentifier;
            // Null is stored as an empty string, so the getter and ToString need only one check.
            this.name = (!String.IsNullOrEmpty(name)) ? name : String.Empty;
        }

        public override string ToString()
        {
            return "ID: " + this.identifier + " - name: " + this.name;
        }
    }
}
