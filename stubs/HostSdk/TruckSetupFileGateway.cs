// Stand-in for the host's side of ITruckSetupGateway: answers from a truck setup XML file whose
// Product elements may hold <Parameter Path="..." Value="..."/> children.
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Truck.Configuration.TruckSetup
{
    public class TruckSetupFileGateway : ITruckSetupGateway
    {
        private readonly string _path;

        public TruckSetupFileGateway(string path)
        {
            _path = path;
        }

        public string GetSetup()
        {
            return File.ReadAllText(_path);
        }

        public string GetProductParameterValue(string productGuid, string path)
        {
            return XDocument.Parse(GetSetup()).Descendants("Product")
                .Where(product => (string)product.Attribute("Guid") == productGuid)
                .Elements("Parameter")
                .Where(parameter => (string)parameter.Attribute("Path") == path)
                .Select(parameter => (string)parameter.Attribute("Value"))
                .FirstOrDefault();
        }
    }
}
