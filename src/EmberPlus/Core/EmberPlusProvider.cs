/*
 * Owns a GlowListener on the given port, passes Write calls through to it and re-raises its
 * EmberQueryEvent as EmberDataEvent with the same sender and arguments.
 */
using System;
using EmberLib;
using EmberLib.Glow;

namespace EmberPlus.Core
{
    public class EmberPlusProvider
    {
        private readonly GlowListener listener;

        public EmberPlusProvider(int port, int maxPackageLength)
        {
            listener = new GlowListener(port, maxPackageLength);
            listener.EmberQueryEvent += listener_EmberQueryEvent;
        }

        public bool Write(GlowContainer rootContainer)
        {
            // Returns the listener's result unchanged.
            return listener.Write(rootContainer);
        }

        public delegate void EventHandler(object sender, EmberDataEventArgs args);

        public event EventHandler EmberDataEvent;

        private void listener_EmberQueryEvent(object sender, EmberDataEventArgs args)
        {
            // With no subscribers the listener's notification is dropped.
            if (EmberDataEvent != null)
                EmberDataEvent(sender, args);
        }
    }
}
