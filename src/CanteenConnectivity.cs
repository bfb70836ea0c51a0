/*
 * Holds one process-wide connection state, which starts as Online; only code in this assembly can
 * change it.
 */
namespace MitaRix.CanteenPos;

public static class CanteenConnectivity
{
    public static CanteenConnectionState CurrentState { get; private set; } = CanteenConnectionState.Online;
    public static bool IsConfidentlyOffline => CurrentState == CanteenConnectionState.Offline;
    internal static void UpdateState(CanteenConnectionState state) => CurrentState = state;
}
