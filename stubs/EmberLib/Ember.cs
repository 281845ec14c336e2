// Stand-in for the EmberLib part of the Ember+ library (not served by any package registry):
// a tree of tagged containers and integer/UTF-8 leaves, encoded and decoded BER-style. Every node
// is an outer tag around one inner TLV: a universal integer or UTF8String for a leaf, or an
// application tag whose number is the container type, holding the children.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using BerLib;

namespace EmberLib
{
    public abstract class EmberNode
    {
        internal const uint IntegerType = 2, StringType = 12;

        protected EmberNode(BerTag tag)
        {
            Tag = tag;
        }

        public BerTag Tag { get; }

        public void Encode(IBerOutput output)
        {
            var inner = new BerMemoryOutput();
            EncodeInner(inner);
            BerEncoding.WriteTlv(output, Tag, true, inner.Memory);
        }

        protected abstract void EncodeInner(IBerOutput output);

        /// <summary>Decodes the node that starts at the reader's position; throws BerException on bad data.</summary>
        public static EmberNode Decode(EmberReader reader, EmberApplicationInterface application)
        {
            reader.Read(reader.InputLength);
            var node = DecodeCurrent(reader, application);
            if (reader.Position != reader.InputLength)
                throw new BerException("Trailing bytes after the root node");
            return node;
        }

        private static EmberNode DecodeCurrent(EmberReader reader, EmberApplicationInterface application)
        {
            if (!reader.IsContainer)
                return new EmberLeaf(reader.Tag, reader.Value);

            int end = reader.ContentEnd;
            var container = application.CreateNodeFromReader(reader.Type, reader) as EmberContainer
                            ?? new EmberContainer(reader.Tag, reader.Type);
            while (reader.Position < end)
            {
                reader.Read(end);
                container.Insert(DecodeCurrent(reader, application));
            }
            return container;
        }
    }

    public class EmberContainer : EmberNode
    {
        private readonly List<EmberNode> _nodes = new List<EmberNode>();

        public EmberContainer(BerTag tag, uint type) : base(tag)
        {
            ContainerType = type;
        }

        public uint ContainerType { get; }
        public IEnumerable<EmberNode> Nodes => _nodes;

        public void Insert(EmberNode node) => _nodes.Add(node);

        public void Remove(EmberNode node) => _nodes.Remove(node);

        protected override void EncodeInner(IBerOutput output)
        {
            var content = new BerMemoryOutput();
            foreach (var node in _nodes)
                node.Encode(content);
            BerEncoding.WriteTlv(output, new BerTag(BerTag.Application, ContainerType), true, content.Memory);
        }
    }

    public class EmberSet : EmberContainer
    {
        public EmberSet(BerTag tag, uint type) : base(tag, type) { }
    }

    public class EmberSequence : EmberContainer
    {
        public EmberSequence(BerTag tag, uint type) : base(tag, type) { }
    }

    /// <summary>A leaf holding a long or a string.</summary>
    public class EmberLeaf : EmberNode
    {
        public EmberLeaf(BerTag tag, object value) : base(tag)
        {
            // Leaves in this stub take only a long or a string and throw ArgumentException
            // otherwise, unlike Ember+ leaves, which can also hold booleans, reals and octet
            // strings.
            if (!(value is long) && !(value is string))
                throw new ArgumentException("A leaf holds a long or a string");
            Value = value;
        }

        public object Value { get; }

        protected override void EncodeInner(IBerOutput output)
        {
            if (Value is string text)
            {
                BerEncoding.WriteTlv(output, new BerTag(BerTag.Universal, StringType), false, Encoding.UTF8.GetBytes(text));
                return;
            }
            // Shortest big-endian two's complement form.
            var bytes = BitConverter.GetBytes((long)Value).Reverse().ToList();
            while (bytes.Count > 1 && ((bytes[0] == 0 && bytes[1] < 0x80) || (bytes[0] == 0xFF && bytes[1] >= 0x80)))
                bytes.RemoveAt(0);
            BerEncoding.WriteTlv(output, new BerTag(BerTag.Universal, IntegerType), false, bytes);
        }
    }

    public class EmberReader : BerReaderBase
    {
        public EmberReader(BerMemoryInput input) : base(input) { }

        public object Value { get; private set; }
        public int InputLength => Input.Length;

        /// <summary>Reads the header of the next node, and a leaf's value, inside the given limit.</summary>
        public void Read(int limit)
        {
            Tag = ReadTag(out bool constructed);
            int end = ReadContentEnd(limit);
            if (!constructed)
                throw new BerException("Node " + Tag + " is not constructed");

            var inner = ReadTag(out bool innerConstructed);
            int innerEnd = ReadContentEnd(end);
            if (innerEnd != end)
                throw new BerException("Node " + Tag + " holds more than one value");

            IsContainer = inner.Class == BerTag.Application && innerConstructed;
            Type = inner.Number;
            ContentEnd = end;
            Value = null;
            if (IsContainer)
                return;
            if (inner.Class != BerTag.Universal || innerConstructed)
                throw new BerException("Unknown value " + inner + " in node " + Tag);

            var bytes = new byte[end - Input.Position];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Input.ReadByte();
            if (inner.Number == EmberNode.StringType)
                Value = Encoding.UTF8.GetString(bytes);
            else if (inner.Number == EmberNode.IntegerType && bytes.Length > 0 && bytes.Length <= 8)
                Value = bytes.Aggregate(bytes[0] >= 0x80 ? -1L : 0L, (value, b) => (value << 8) | b);
            else
                throw new BerException("Unsupported value type " + inner.Number + " in node " + Tag);
        }
    }

    /// <summary>Maps container types to node classes; null leaves a plain EmberContainer.</summary>
    public abstract class EmberApplicationInterface
    {
        public abstract EmberNode CreateNodeFromReader(uint type, BerReaderBase reader);

        public abstract EmberNode CreateNodeFromXml(uint type, BerTag tag, XmlReader reader);

        protected EmberNode CreateSet(uint type, BerReaderBase reader) => new EmberSet(reader.Tag, type);

        protected EmberNode CreateSequence(uint type, BerReaderBase reader) => new EmberSequence(reader.Tag, type);

        protected EmberNode CreateSet(uint type, BerTag tag, XmlReader reader) => new EmberSet(tag, type);

        protected EmberNode CreateSequence(uint type, BerTag tag, XmlReader reader) => new EmberSequence(tag, type);
    }

    public static class AsyncDomReader
    {
        public class RootReadyArgs : EventArgs
        {
            public RootReadyArgs(EmberNode root)
            {
                Root = root;
            }

            public EmberNode Root { get; }
        }
    }
}
