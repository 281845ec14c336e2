// Stand-in for the host SDK's truck setup model: the setup is XML with Device elements (Guid,
// Name, DeviceFamily attributes; IPAddress and Product children), read by XmlSerializer.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Truck.Configuration.TruckSetup
{
    public interface ITruckSetupGateway
    {
        string GetSetup();
        string GetProductParameterValue(string productGuid, string path);
    }

    public class TruckSetup
    {
        [XmlElement("Device")]
        public List<Device> Devices { get; set; } = new List<Device>();

        public static TruckSetup Deserialize(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (TruckSetup)new XmlSerializer(typeof(TruckSetup)).Deserialize(reader);
            }
        }
    }

    public class Device
    {
        [XmlAttribute]
        public string Guid { get; set; }
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string DeviceFamily { get; set; }
        [XmlElement("IPAddress")]
        public List<string> IPAddresses { get; set; } = new List<string>();
        [XmlElement("Product")]
        public List<Product> Products { get; set; } = new List<Product>();
    }

    public class Product
    {
        [XmlAttribute]
        public string Type { get; set; }
        [XmlAttribute]
        public string Guid { get; set; }
    }
}
