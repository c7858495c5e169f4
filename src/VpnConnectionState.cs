/*
 * Connection states that CoreManager.CurrentState reports, as the tests check.
 */
namespace MyVpnWindows
{
    public enum VpnConnectionState
    {
        Disconnected,
        ConnectedTun,
        ConnectedProxy,
        FailoverDirect
    }
}
