namespace MitaRix.CanteenPos;

/// <summary>
/// Kantin senkronunda bir adımın durumu ve varsa hata mesajı.
/// </summary>
public sealed record CanteenSyncStep(
    string Name,
    CanteenSyncStepState State = CanteenSyncStepState.Pending,
    string? Error = null);
