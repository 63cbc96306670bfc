/*
 * Three outcomes a cursor reports for each state sync batch.
 */
namespace forever.LiveState
{
    public enum StateSyncResult
    {
        Applied,
        Ignored,
        ResyncRequired,
    }
}
