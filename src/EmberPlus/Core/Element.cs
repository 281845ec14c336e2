using System.Collections.Generic;
using System.Linq;
using EmberLib.Glow;

namespace EmberPlus.Core
{
    /// <summary>
    /// Local copy of a remote Ember+ tree. As a visitor it merges a received Glow tree into this
    /// element by number, and it builds the trees that address one of its elements.
    /// </summary>
    public class Element : IGlowVisitor<object, bool>
    {
        private readonly Element _parent;
        private readonly List<Element> _children = new List<Element>();
        private bool _directoryRequested;

        private Element(Element parent, ElementType type, int number)
        {
            _parent = parent;
            Type = type;
            Number = number;
        }

        public static Element CreateRoot()
        {
            return new Element(null, ElementType.Root, 0);
        }

        public IEnumerable<Element> Children { get { return _children; } }
        public ElementType Type { get; private set; }
        public int Number { get; private set; }
        public string Identifier { get; private set; }
        public GlowValue Value { get; private set; }

        /// <summary>
        /// True once a tree received after GetDirectory carried this node: it is explored, even
        /// when it has no children.
        /// </summary>
        public bool DirectoryReceived { get; private set; }

        /// <summary>
        /// A GlowParameterType constant.
        /// </summary>
        public int ParameterType { get; private set; }

        /// <summary>
        /// A root tree that asks for the children of this element.
        /// </summary>
        public GlowContainer GetDirectory()
        {
            _directoryRequested = true;
            return Address(new GlowCommand(GlowCommandType.GetDirectory));
        }

        /// <summary>
        /// A root tree that carries a new value to this parameter.
        /// </summary>
        public GlowContainer SetParameterValue(GlowValue value)
        {
            return Address(null, value);
        }

        /// <summary>
        /// Wraps the content in this element and its ancestors, up to a root collection; the value
        /// goes to this element.
        /// </summary>
        private GlowContainer Address(GlowContainer content, GlowValue value = null)
        {
            GlowContainer glow = content;
            for (var element = this; element.Type != ElementType.Root; element = element._parent)
            {
                if (element.Type == ElementType.Parameter)
                {
                    var parameter = new GlowParameter(element.Number) { Value = element == this ? value : null };
                    if (glow != null)
                        parameter.EnsureChildren().Insert(glow);
                    glow = parameter;
                }
                else
                {
                    var node = new GlowNode(element.Number);
                    if (glow != null)
                        node.EnsureChildren().Insert(glow);
                    glow = node;
                }
            }

            var root = new GlowRootElementCollection();
            if (glow != null)
                root.Insert(glow);
            return root;
        }

        private Element GetOrAddChild(ElementType type, int number)
        {
            var child = _children.FirstOrDefault(x => x.Number == number);
            if (child == null)
            {
                child = new Element(this, type, number);
                _children.Add(child);
            }
            child.Type = type;
            return child;
        }

        private bool VisitElements(GlowElementCollection elements)
        {
            bool complete = false;
            if (elements != null)
            {
                foreach (var element in elements.Elements.ToList())
                {
                    // Every element is merged, even after one was found complete.
                    complete = element.Accept(this, null) | complete;
                }
            }
            return complete;
        }

        #region IGlowVisitor

        public bool Visit(GlowRootElementCollection glow, object state)
        {
            return VisitElements(glow);
        }

        public bool Visit(GlowElementCollection glow, object state)
        {
            return VisitElements(glow);
        }

        public bool Visit(GlowNode glow, object state)
        {
            var child = GetOrAddChild(ElementType.Node, glow.Number);
            if (glow.Identifier != null)
                child.Identifier = glow.Identifier;
            child.DirectoryReceived |= child._directoryRequested;
            return child.VisitElements(glow.Children) | glow.Identifier != null | child.DirectoryReceived;
        }

        public bool Visit(GlowParameter glow, object state)
        {
            var child = GetOrAddChild(ElementType.Parameter, glow.Number);
            if (glow.Identifier != null)
                child.Identifier = glow.Identifier;
            if (glow.Value != null)
                child.Value = glow.Value;
            if (glow.Type.HasValue)
                child.ParameterType = glow.Type.Value;
            else if (glow.Value != null)
                child.ParameterType = glow.Value.Type;
            child.VisitElements(glow.Children);
            return true;
        }

        public bool Visit(GlowCommand glow, object state)
        {
            return false;
        }

        #endregion
    }
}
