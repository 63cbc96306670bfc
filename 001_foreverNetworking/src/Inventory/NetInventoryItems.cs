/*
 * Protobuf-net contracts that carry the entries of one inventory container: a container id, then a
 * list of entries, each with an entry number, an entity type and id, an item name, a quantity and
 * an etag. Both types implement IExtensible, so fields whose tags they don't declare are kept and
 * written back out.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace forever.Networking.Inventory
{
    /// <summary>
    /// Entries of one inventory container (ids are Guids as text). Items is getter-only, so
    /// deserializing appends to the existing list.
    /// </summary>
    [ProtoContract]
    public class NetInventoryItems : IExtensible
    {
        /// <summary>
        /// Holds fields with undeclared tags; GetExtensionObject creates it only when asked to.
        /// </summary>
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1)]
        public string containerId { get; set; }

        [ProtoMember(2)]
        public List<NetInventoryItem> Items { get; } = new List<NetInventoryItem>();
    }

    [ProtoContract]
    public class NetInventoryItem : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1)]
        public int entryNo { get; set; }

        [ProtoMember(2)]
        public string entityType { get; set; }

        [ProtoMember(3)]
        public string entityId { get; set; }

        [ProtoMember(4)]
        public string itemName { get; set; }

        [ProtoMember(5)]
        public int Quantity { get; set; }

        [ProtoMember(6)]
        public string Etag { get; set; }
    }
}
