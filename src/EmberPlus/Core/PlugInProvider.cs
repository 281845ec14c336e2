/*
 * Turns decoded glow content into EmberQueryEvent notifications. As a GlowWalker, each override
 * receives one element and raises the event with a kind string naming its type and the element as
 * EmberArgs, while SetNodeNotice reports a whole Element list instead. The sender is the client
 * last passed to ReadGlow, or null if ReadGlow was never called.
 */
using System;
using System.Collections.Generic;
using EmberLib.Glow;

namespace EmberPlus.Core
{
    public class PlugInProvider : GlowWalker
    {
        /// <summary>
        /// Used only as the event sender.
        /// </summary>
        private Client _client;

        public delegate void EventHandler(object sender, EmberDataEventArgs args);

        public event EventHandler EmberQueryEvent;

        public void ReadGlow(Client client)
        {
            _client = client;
        }

        public void SetNodeNotice(List<Element> list)
        {
            // Uses the kind "Node" like OnNode, so handlers tell the two apart by whether
            // Elementlist or EmberArgs is set.
            if (EmberQueryEvent != null)
                EmberQueryEvent(_client, new EmberDataEventArgs("Node", list));
        }

        /// <summary>
        /// The path argument is not forwarded here or in the other overrides; handlers receive only
        /// the element.
        /// </summary>
        protected override void OnCommand(GlowCommand glow, int[] path)
        {
            if (EmberQueryEvent != null)
                EmberQueryEvent(_client, new EmberDataEventArgs("Command", glow));
        }

        protected override void OnFunction(GlowFunctionBase glow, int[] path)
        {
            if (EmberQueryEvent != null)
                EmberQueryEvent(_client, new EmberDataEventArgs("Function", glow));
        }

        /// <summary>
        /// Invocation results and stream entries arrive without a path.
        /// </summary>
        protected override void OnInvocationResult(GlowInvocationResult glow)
        {
            if (EmberQueryEvent != null)
                EmberQueryEvent(_client, new EmberDataEventArgs("InvocationResult", glow));
        }

        protected override void OnMatrix(GlowMatrixBase glow, int[] path)
        {
            if (EmberQueryEvent != null)
                EmberQueryEvent(_client, new EmberDataEventArgs("Matrix", glow));
        }

        protected override void OnNode(GlowNodeBase glow, int[] path)
        {
            if (EmberQueryEvent != null)
                EmberQueryEvent(_client, new EmberDataEventArgs("Node", glow));
        }

        protected override void OnParameter(GlowParameterBase glow, int[] path)
        {
            if (EmberQueryEvent != null)
                EmberQueryEvent(_client, new EmberDataEventArgs("Parameter", glow));
        }

        protected override void OnStreamEntry(GlowStreamEntry glow)
        {
            if (EmberQueryEvent != null)
                EmberQueryEvent(_client, new EmberDataEventArgs("StreamEntry", glow));
        }
    }
}
