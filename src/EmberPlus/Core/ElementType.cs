/*
 * Kind of Element: Root ends addressing; Parameter becomes GlowParameter, Node becomes GlowNode.
 */
namespace EmberPlus.Core
{
    public enum ElementType
    {
        Root,
        Node,
        Parameter,
    }
}
