// Stand-in for the Glow part of the Ember+ library (not served by any package registry): the
// tree types that the project builds, visits and walks, written from this project's callers.
// Fields are leaves under context tags: number C0, identifier C1, value C2, type C3; a node's
// children are an element collection under C2, a parameter's under C4.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using BerLib;

namespace EmberLib.Glow
{
    /// <summary>
    /// Only integer and string are declared here. Glow's parameter types also include real (2),
    /// boolean (4), trigger (5), enum (6) and octets (7).
    /// </summary>
    public static class GlowParameterType
    {
        public const int Integer = 1;
        public const int String = 3;
    }

    /// <summary>
    /// Only getDirectory is declared here. Glow's command numbers also include subscribe (30),
    /// unsubscribe (31) and invoke (33).
    /// </summary>
    public static class GlowCommandType
    {
        public const int GetDirectory = 32;
    }

    public interface IGlowVisitor<TState, TResult>
    {
        TResult Visit(GlowRootElementCollection glow, TState state);
        TResult Visit(GlowElementCollection glow, TState state);
        TResult Visit(GlowNode glow, TState state);
        TResult Visit(GlowParameter glow, TState state);
        TResult Visit(GlowCommand glow, TState state);
    }

    public class GlowMinMax
    {
        public GlowMinMax(long value)
        {
            Integer = value;
        }

        public long Integer { get; }
    }

    public class GlowValue : GlowMinMax
    {
        public GlowValue(long value) : base(value)
        {
            Type = GlowParameterType.Integer;
        }

        public GlowValue(string value) : base(0)
        {
            Type = GlowParameterType.String;
            String = value;
        }

        public int Type { get; }
        public string String { get; }

        internal object LeafValue => Type == GlowParameterType.String ? (object)String : Integer;

        public override string ToString() => Type == GlowParameterType.String ? String : Integer.ToString(CultureInfo.InvariantCulture);

        public static bool TryParse(string text, int type, IFormatProvider provider, out GlowValue value)
        {
            value = null;
            if (type == GlowParameterType.String && text != null)
                value = new GlowValue(text);
            else if (type == GlowParameterType.Integer && long.TryParse(text, NumberStyles.Integer, provider, out long number))
                value = new GlowValue(number);
            return value != null;
        }
    }

    public abstract class GlowContainer : EmberContainer
    {
        internal const uint RootType = 0x80000000, ParameterType = 0x80000001, CommandType = 0x80000002,
            NodeType = 0x80000003, CollectionType = 0x80000004;

        protected GlowContainer(BerTag tag, uint type) : base(tag, type) { }

        public abstract TResult Accept<TState, TResult>(IGlowVisitor<TState, TResult> visitor, TState state);

        protected object GetLeaf(uint number) =>
            Nodes.OfType<EmberLeaf>().FirstOrDefault(leaf => leaf.Tag.Equals(BerTag.ContextTag(number)))?.Value;

        protected void SetLeaf(uint number, object value)
        {
            foreach (var old in Nodes.Where(node => node.Tag.Equals(BerTag.ContextTag(number))).ToList())
                Remove(old);
            if (value != null)
                Insert(new EmberLeaf(BerTag.ContextTag(number), value));
        }

        protected GlowElementCollection GetChildren(uint number) =>
            Nodes.OfType<GlowElementCollection>().FirstOrDefault(node => node.Tag.Equals(BerTag.ContextTag(number)));

        protected GlowElementCollection EnsureChildren(uint number)
        {
            var children = GetChildren(number);
            if (children == null)
                Insert(children = new GlowElementCollection(BerTag.ContextTag(number)));
            return children;
        }

        internal static GlowContainer Create(uint type, BerTag tag)
        {
            switch (type)
            {
                case RootType: return new GlowRootElementCollection(tag);
                case ParameterType: return new GlowParameter(tag);
                case CommandType: return new GlowCommand(tag);
                case NodeType: return new GlowNode(tag);
                case CollectionType: return new GlowElementCollection(tag);
                default: return null;
            }
        }
    }

    public class GlowElementCollection : GlowContainer
    {
        internal GlowElementCollection(BerTag tag) : this(tag, CollectionType) { }

        protected GlowElementCollection(BerTag tag, uint type) : base(tag, type) { }

        public IEnumerable<GlowContainer> Elements => Nodes.OfType<GlowContainer>();

        public override TResult Accept<TState, TResult>(IGlowVisitor<TState, TResult> visitor, TState state) => visitor.Visit(this, state);
    }

    public class GlowRootElementCollection : GlowElementCollection
    {
        public GlowRootElementCollection() : this(BerTag.ContextTag(0)) { }

        internal GlowRootElementCollection(BerTag tag) : base(tag, RootType) { }

        public override TResult Accept<TState, TResult>(IGlowVisitor<TState, TResult> visitor, TState state) => visitor.Visit(this, state);
    }

    /// <summary>What nodes and parameters share: a number, and an identifier once known.</summary>
    public abstract class GlowElementBase : GlowContainer
    {
        protected GlowElementBase(BerTag tag, uint type) : base(tag, type) { }

        public int Number
        {
            get => (int)(long)(GetLeaf(0) ?? 0L);
            set => SetLeaf(0, (long)value);
        }

        /// <summary>
        /// Here the identifier is a leaf directly under C1. In Glow, C1 holds the element's
        /// contents set, and the identifier sits inside that set.
        /// </summary>
        public string Identifier
        {
            get => GetLeaf(1) as string;
            set => SetLeaf(1, value);
        }
    }

    public abstract class GlowNodeBase : GlowElementBase
    {
        protected GlowNodeBase(BerTag tag) : base(tag, NodeType) { }

        public GlowElementCollection Children => GetChildren(2);

        public GlowElementCollection EnsureChildren() => EnsureChildren(2);
    }

    public class GlowNode : GlowNodeBase
    {
        public GlowNode(int number) : base(BerTag.ContextTag(0))
        {
            Number = number;
        }

        internal GlowNode(BerTag tag) : base(tag) { }

        public override TResult Accept<TState, TResult>(IGlowVisitor<TState, TResult> visitor, TState state) => visitor.Visit(this, state);
    }

    /// <summary>
    /// Here value, type and children sit flat under C2, C3 and C4. In Glow, a parameter keeps its
    /// value and type inside its contents set under C1, and its children under C2.
    /// </summary>
    public abstract class GlowParameterBase : GlowElementBase
    {
        protected GlowParameterBase(BerTag tag) : base(tag, ParameterType) { }

        public GlowValue Value
        {
            get
            {
                var value = GetLeaf(2);
                return value is string text ? new GlowValue(text) : value is long number ? new GlowValue(number) : null;
            }
            set => SetLeaf(2, value?.LeafValue);
        }

        /// <summary>A GlowParameterType constant, or null when the parameter does not say.</summary>
        public int? Type
        {
            get => GetLeaf(3) is long type ? (int?)type : null;
            set => SetLeaf(3, (long?)value);
        }

        public GlowElementCollection Children => GetChildren(4);

        public GlowElementCollection EnsureChildren() => EnsureChildren(4);
    }

    public class GlowParameter : GlowParameterBase
    {
        public GlowParameter(int number) : base(BerTag.ContextTag(0))
        {
            Number = number;
        }

        internal GlowParameter(BerTag tag) : base(tag) { }

        public override TResult Accept<TState, TResult>(IGlowVisitor<TState, TResult> visitor, TState state) => visitor.Visit(this, state);
    }

    public class GlowCommand : GlowContainer
    {
        public GlowCommand(int number) : base(BerTag.ContextTag(0), CommandType)
        {
            Number = number;
        }

        internal GlowCommand(BerTag tag) : base(tag, CommandType) { }

        /// <summary>A GlowCommandType constant.</summary>
        public int Number
        {
            get => (int)(long)(GetLeaf(0) ?? 0L);
            set => SetLeaf(0, (long)value);
        }

        public override TResult Accept<TState, TResult>(IGlowVisitor<TState, TResult> visitor, TState state) => visitor.Visit(this, state);
    }

    // Element kinds this stand-in never builds; declared because walkers override their handlers.
    public abstract class GlowFunctionBase : GlowContainer
    {
        private GlowFunctionBase() : base(default(BerTag), 0) { }
    }

    public abstract class GlowMatrixBase : GlowContainer
    {
        private GlowMatrixBase() : base(default(BerTag), 0) { }
    }

    public abstract class GlowInvocationResult : GlowContainer
    {
        private GlowInvocationResult() : base(default(BerTag), 0) { }
    }

    public abstract class GlowStreamEntry : GlowContainer
    {
        private GlowStreamEntry() : base(default(BerTag), 0) { }
    }

    /// <summary>Calls a handler for each node, parameter and command, with the numbers leading to it.</summary>
    public abstract class GlowWalker
    {
        public void Walk(GlowContainer root) => Walk(root, new int[0]);

        /// <summary>
        /// Only collections, nodes, parameters and commands are dispatched, so OnFunction,
        /// OnMatrix, OnInvocationResult and OnStreamEntry are never called in this stub. The
        /// library's walker also hands those elements to their handlers.
        /// </summary>
        private void Walk(GlowContainer glow, int[] path)
        {
            switch (glow)
            {
                case GlowElementCollection collection:
                    foreach (var element in collection.Elements)
                        Walk(element, path);
                    break;
                case GlowNodeBase node:
                    var nodePath = path.Concat(new[] { node.Number }).ToArray();
                    OnNode(node, nodePath);
                    if (node.Children != null)
                        Walk(node.Children, nodePath);
                    break;
                case GlowParameterBase parameter:
                    var parameterPath = path.Concat(new[] { parameter.Number }).ToArray();
                    OnParameter(parameter, parameterPath);
                    if (parameter.Children != null)
                        Walk(parameter.Children, parameterPath);
                    break;
                case GlowCommand command:
                    OnCommand(command, path);
                    break;
            }
        }

        protected abstract void OnCommand(GlowCommand glow, int[] path);
        protected abstract void OnFunction(GlowFunctionBase glow, int[] path);
        protected abstract void OnInvocationResult(GlowInvocationResult glow);
        protected abstract void OnMatrix(GlowMatrixBase glow, int[] path);
        protected abstract void OnNode(GlowNodeBase glow, int[] path);
        protected abstract void OnParameter(GlowParameterBase glow, int[] path);
        protected abstract void OnStreamEntry(GlowStreamEntry glow);
    }

    public class GlowApplicationInterface : EmberApplicationInterface
    {
        public override EmberNode CreateNodeFromReader(uint type, BerReaderBase reader) => GlowContainer.Create(type, reader.Tag);

        public override EmberNode CreateNodeFromXml(uint type, BerTag tag, XmlReader reader) => GlowContainer.Create(type, tag);
    }
}
