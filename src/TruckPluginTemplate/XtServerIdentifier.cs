/*
 * Identifies an XT server by an IP address, a GUID, both or neither; every constructor is private,
 * so outside code creates instances only through the static factories. Unset parts are stored as
 * IPAddress.None and Guid.Empty, which the private checks test. isEmpty is true only when both
 * parts are unset, while the two validity checks report each part on its own.
 */
using System;
using System.Net;

namespace TruckPluginTemplate
{

    public class XtServerIdentifier : ICloneable
    {
        //Factory
        public static XtServerIdentifier NewInstance()
        {
            return new XtServerIdentifier();
        }

        public static XtServerIdentifier FromIpAddress(IPAddress _ipAddress)
        {
            return new XtServerIdentifier(_ipAddress);
        }

        public static XtServerIdentifier FromGuidAndIpAddress(Guid _guid, IPAddress _ipAddress)
        {
            return new XtServerIdentifier(_guid, _ipAddress);
        }


        public static XtServerIdentifier FromGuid(Guid _guid)
        {
            return new XtServerIdentifier(_guid);
        }
        /// <summary>
        /// Private setters mean outside code cannot change either part after creation.
        /// </summary>
        public IPAddress ipAddress { get; private set; }
        public Guid guid { get; private set; }

        private bool isGuidEmpty()
        {
            return guid.Equals(Guid.Empty);
        }

        private bool isIpAddressEmpty()
        {
            return ipAddress.Equals(IPAddress.None);
        }

        private XtServerIdentifier(Guid _guid, IPAddress _ipAddress)
        {
            ipAddress = _ipAddress;
            guid = _guid;
        }

        private XtServerIdentifier(IPAddress _ipAddress)
        {
            ipAddress = _ipAddress;
            guid = Guid.Empty;
        }


        private XtServerIdentifier(Guid _guid)
        {
            guid = _guid;
            ipAddress = IPAddress.None;
        }


        private XtServerIdentifier()
        {
            ipAddress = IPAddress.None;
            guid = Guid.Empty;
        }

        public override string ToString()
        {
            return "IP: "
                + (isIpAddressEmpty() ? "None" : ipAddress.ToString())
                + " - guid: "
                + (isGuidEmpty() ? "Empty" : guid.ToString());
        }

        public object Clone()
        {
            // The parameterless constructor first sets both parts to unset, then the initialiser
            // overwrites them with copies of equal value.
            return new XtServerIdentifier
            {
                ipAddress = new IPAddress(ipAddress.GetAddressBytes()),
                guid = Guid.Parse(guid.ToString()),
            };
        }

        public bool Equals(XtServerIdentifier other)
        {
            // Compares by value: two separate IPAddress objects with the same bytes match. This
            // overload does not replace object.Equals.
            return other.ipAddress.Equals(ipAddress) && other.guid == guid;
        }

        public bool isEmpty()
        {
            return isGuidEmpty() && isIpAddressEmpty();
        }

        public bool isIpAdressValid()
        {
            return !isIpAddressEmpty();
        }

        public bool isGuidValid()
        {
            return !isGuidEmpty();
        }


    }

 
}
