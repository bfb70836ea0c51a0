using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaRix.CanteenPos;

public enum CanteenExitChoice
{
    /// <summary>
    /// None means no exit option was chosen, for example when the prompt was dismissed.
    /// </summary>
    None,
    SwitchUser,
    CloseApp
}

public enum CanteenSyncStepState
{
    Pending,
    InProgress,
    Succeeded,
    Failed
}

public enum CanteenConnectionState
{
    /// <summary>
    /// Before the sync service's first ping has answered.
    /// </summary>
    Connecting,
    InitialSyncing,
    Online,
    Unstable,
    Offline
}

public enum CanteenNotifyKind
{
    Info,
    Success,
    Warning,
    Error
}
