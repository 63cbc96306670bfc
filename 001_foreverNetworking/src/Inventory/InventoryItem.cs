using System;

namespace forever.Inventory
{
    /// <summary>
    /// One inventory entry as the client keeps it, keyed by EntryNo within its container.
    /// </summary>
    public class InventoryItem
    {
        public Guid ContainerId { get; set; }

        public int EntryNo { get; set; }

        public string EntityType { get; set; }

        public Guid EntityId { get; set; }

        public string ItemName { get; set; }

        public int Quantity { get; set; }

        public string ETag { get; set; }
    }
}
