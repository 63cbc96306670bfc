namespace forever.Goap.Hosting;

/// <summary>How the host divides units among planner services; City is the default.</summary>
public enum PartitionMode
{
    City = 0,
    Dynamic,
    Thematic
}
