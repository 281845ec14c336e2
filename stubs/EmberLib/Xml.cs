// Stand-in for the XML export/import of the Ember+ library (not served by any package registry).
// Each node is an element named by its tag ("C2"); a container's type attribute is its type
// number, a leaf's is "Integer" or "UTF8String" with the value as text.
using System.Globalization;
using System.Xml;
using BerLib;

namespace EmberLib.Xml
{
    public static class XmlExport
    {
        public static void Export(EmberNode node, XmlWriter writer)
        {
            writer.WriteStartElement(node.Tag.ToString());
            if (node is EmberContainer container)
            {
                writer.WriteAttributeString("type", container.ContainerType.ToString(CultureInfo.InvariantCulture));
                foreach (var child in container.Nodes)
                    Export(child, writer);
            }
            else
            {
                var value = ((EmberLeaf)node).Value;
                writer.WriteAttributeString("type", value is string ? "UTF8String" : "Integer");
                writer.WriteString(value is string text ? text : ((long)value).ToString(CultureInfo.InvariantCulture));
            }
            writer.WriteEndElement();
        }
    }

    public static class XmlImport
    {
        public static EmberNode Import(XmlReader reader, EmberApplicationInterface application)
        {
            reader.MoveToContent();
            return ImportElement(reader, application);
        }

        private static EmberNode ImportElement(XmlReader reader, EmberApplicationInterface application)
        {
            var tag = BerTag.Parse(reader.Name);
            string type = reader.GetAttribute("type");
            if (type == "UTF8String")
                return new EmberLeaf(tag, reader.ReadElementContentAsString());
            if (type == "Integer")
                return new EmberLeaf(tag, long.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture));
            if (!uint.TryParse(type, NumberStyles.None, CultureInfo.InvariantCulture, out uint number))
                throw new BerException("Invalid type '" + type + "' on element " + reader.Name);

            var container = application.CreateNodeFromXml(number, tag, reader) as EmberContainer
                            ?? new EmberContainer(tag, number);
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return container;
            }
            reader.Read();
            while (reader.MoveToContent() == XmlNodeType.Element)
                container.Insert(ImportElement(reader, application));
            reader.ReadEndElement();
            return container;
        }
    }
}
