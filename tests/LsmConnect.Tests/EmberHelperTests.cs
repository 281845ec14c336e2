/*
 * Exercises the EmberHelper singleton: Glow trees to BER bytes and back, trees and raw Ember nodes
 * to XML and back, hex formatting of bytes, and reading a port from port.config beside the
 * EmberPlus assembly. SampleTree builds one node with a negative integer and a non-ASCII string,
 * so the round trips show that sign and text survive encoding. The port test writes and deletes
 * the same file the helper reads, so each case starts without it.
 */
using System;
using System.IO;
using System.Linq;
using BerLib;
using EmberLib;
using EmberLib.Glow;
using EmberPlus.Core;
using Xunit;

namespace LsmConnect.Tests
{
    public class EmberHelperTests
    {
        private static GlowRootElementCollection SampleTree()
        {
            var node = new GlowNode(1) { Identifier = "device" };
            node.EnsureChildren().Insert(new GlowParameter(1) { Identifier = "gain", Value = new GlowValue(-300), Type = GlowParameterType.Integer });
            node.EnsureChildren().Insert(new GlowParameter(2) { Identifier = "name", Value = new GlowValue("Ünïcode box"), Type = GlowParameterType.String });
            var root = new GlowRootElementCollection();
            root.Insert(node);
            return root;
        }

        [Fact]
        public void BerBytesRoundTripToTheSameGlowTree()
        {
            var helper = EmberHelper.instance;
            var tree = SampleTree();

            var bytes = helper.EmberNodeToByte(tree);
            var decoded = helper.ByteToEmberNode(bytes);

            var root = Assert.IsType<GlowRootElementCollection>(decoded);
            var node = Assert.IsType<GlowNode>(root.Elements.Single());
            var parameters = node.Children.Elements.Cast<GlowParameter>().ToList();
            Assert.Equal(-300, parameters[0].Value.Integer);
            Assert.Equal("Ünïcode box", parameters[1].Value.String);
            // The original tree and the decoded one must give the same XML, so decoding loses
            // nothing the XML shows.
            Assert.Equal(helper.GetGlowXml(tree), helper.GetXml(decoded));
        }

        [Fact]
        public void TruncatedBerBytesAreRefused()
        {
            var bytes = EmberHelper.instance.EmberNodeToByte(SampleTree()).ToList();
            // Without its last byte the data is shorter than its BER lengths declare, so decoding
            // throws BerException.
            bytes.RemoveAt(bytes.Count - 1);

            Assert.Throws<BerException>(() => EmberHelper.instance.ByteToEmberNode(bytes));
        }

        [Fact]
        public void GetGlowXmlShowsTheTree()
        {
            var xml = EmberHelper.instance.GetGlowXml(SampleTree());

            Assert.Contains(">device<", xml);
            Assert.Contains(">-300<", xml);
            Assert.Contains(">Ünïcode box<", xml);
        }

        [Fact]
        public void XmlRoundTripMapsSetAndSequenceTypes()
        {
            var helper = EmberHelper.instance;
            var set = new EmberSet(BerTag.ContextTag(3), 1);
            var sequence = new EmberSequence(BerTag.ContextTag(0), 0x80000002);
            sequence.Insert(new EmberLeaf(BerTag.ContextTag(1), "text"));
            set.Insert(sequence);
            set.Insert(new EmberLeaf(BerTag.ContextTag(2), 42L));

            // A raw Ember set holding a sequence and an integer leaf, sent through XML and back.
            var imported = helper.XmlToEmberNode(helper.GetXml(set));

            var importedSet = Assert.IsType<EmberSet>(imported);
            Assert.Equal(set.Tag, importedSet.Tag);
            var nodes = importedSet.Nodes.ToList();
            // The top type bit is ignored when matching, and kept on the node.
            Assert.Equal(0x80000002, Assert.IsType<EmberSequence>(nodes[0]).ContainerType);
            Assert.Equal("text", ((EmberLeaf)((EmberSequence)nodes[0]).Nodes.Single()).Value);
            Assert.Equal(42L, ((EmberLeaf)nodes[1]).Value);
        }

        [Fact]
        public void BytesToStringGivesSpacedHex()
        {
            // Each byte becomes two uppercase hex digits, separated by single spaces with none at
            // the end; an empty array gives an empty string.
            Assert.Equal("0A FF", EmberHelper.instance.BytesToString(new byte[] { 10, 255 }));
            Assert.Equal("", EmberHelper.instance.BytesToString(new byte[0]));
        }

        [Theory]
        [InlineData(null, 6666)]
        [InlineData("9000", 9000)]
        [InlineData("port", -1)]
        public void PortIsReadFromPortConfig(string content, int expected)
        {
            // The same path the helper opens: port.config beside the EmberPlus assembly.
            var path = Path.GetDirectoryName(typeof(EmberHelper).Assembly.Location) + "\\port.config";
            // Deleting first makes the null case mean no file, which yields the default 6666;
            // "9000" is read as is, and text that is not a number throws FormatException.
            File.Delete(path);
            if (content != null)
                File.WriteAllText(path, content);

            if (expected < 0)
                Assert.Throws<FormatException>(() => EmberHelper.instance.ReadPortByConfigure());
            else
                Assert.Equal(expected, EmberHelper.instance.ReadPortByConfigure());
            // Removed so that other cases and tests start without the file.
            File.Delete(path);
        }
    }
}
