using UnityEngine;

/// <summary>
/// A visible indication that what is shown here is not yet
/// reconciled with the server.
/// </summary>
public sealed class ShardStateIndicator : MonoBehaviour
{
    /// <summary>
    /// Drawn on every GUI pass while state is stale, at a fixed pixel rectangle near the top-left
    /// corner.
    /// </summary>
    void OnGUI()
    {
        if (ClientStateSync.IsStale)
            GUI.Label(new Rect(12f, 12f, 540f, 28f), Localization.Ui("ShardStateStale"));
    }
}
