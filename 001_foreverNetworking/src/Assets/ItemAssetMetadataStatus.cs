namespace forever.Networking.Assets
{
    /// <summary>
    /// State of a catalogue transfer after one packet. The client reads the same three states
    /// under its own names: WaitingForMore, Decoded, Rejected and Corrupt.
    /// </summary>
    public enum ItemAssetMetadataStatus
    {
        Incomplete,
        Complete,
        Failed,
        WaitingForMore = Incomplete,
        Decoded = Complete,
        Rejected = Failed,
        Corrupt = Failed
    }
}
