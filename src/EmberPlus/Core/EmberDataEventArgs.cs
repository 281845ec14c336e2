/*
 * Carries one event's payload: a kind string plus either a list of Elements or a single
 * GlowContainer, depending on the constructor, with the one not given left null.
 */
using System;
using System.Collections.Generic;
using EmberLib.Glow;

namespace EmberPlus.Core
{
    /// <summary>
    /// Define Event Arguments here
    /// </summary>
    public class EmberDataEventArgs : EventArgs
    {
        private readonly List<Element> _elementlist;
        /// <summary>
        /// Every constructor overwrites this initializer, so passing null for args gives a null
        /// Args, not an empty string.
        /// </summary>
        private readonly string _args = string.Empty;
        private readonly GlowContainer _emberArgs;

        public EmberDataEventArgs(string args)
        {
            _args = args;
        }

        public EmberDataEventArgs(string args, GlowContainer emberArgs)
        {
            _args = args;
            _emberArgs = emberArgs;
        }

        public EmberDataEventArgs(string args, List<Element> elementlist)
        {
            _args = args;
            _elementlist = elementlist;
        }

        public string Args { get { return _args; } }

        public List<Element> Elementlist { get { return _elementlist; } }

        public GlowContainer EmberArgs { get { return _emberArgs; } }
    }
}
