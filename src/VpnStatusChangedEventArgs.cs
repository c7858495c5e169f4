/*
 * Carries one connection-state change to event handlers: the new VpnConnectionState, a status text
 * and an optional core log line that defaults to null.
 */
using System;

namespace MyVpnWindows
{
    public class VpnStatusChangedEventArgs : EventArgs
    {
        public VpnConnectionState State { get; }
        public string StatusText { get; }
        public string CoreLogMessage { get; }

        public VpnStatusChangedEventArgs(VpnConnectionState state, string statusText, string coreLogMessage = null)
        {
            State = state;
            StatusText = statusText;
            CoreLogMessage = coreLogMessage;
        }
    }
}
