/*
 * Protobuf-net wrapper whose repeated field 1 holds the asset records that
 * ItemAssetMetadataProtocol serializes, chunks and validates as one unit.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace forever.Networking.Assets
{
    [ProtoContract]
    public class NetAssetDataSet : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = @"assets")]
        public List<NetAssetData> Assets { get; } = new List<NetAssetData>();
    }
}
