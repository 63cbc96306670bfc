/*
 * Protobuf-net contract for one asset record in a NetAssetDataSet.
 * ItemAssetMetadataProtocol.Validate requires Id in hyphenated GUID form, Name from its expected
 * list and a non-blank assetBundleName. It leaves the three flags and provenanceJson unchecked.
 */
using ProtoBuf;

namespace forever.Networking.Assets
{
    [ProtoContract]
    public class NetAssetData : IExtensible
    {
        /// <summary>
        /// Holds received fields that this contract does not declare, so they are written back on
        /// re-serialization.
        /// </summary>
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// 资产唯一标识符
        /// </summary>
        [ProtoMember(1, IsRequired = false, Name = @"id", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue("")]
        public string Id { get; set; } = "";

        /// <summary>
        /// 资产名称
        /// </summary>
        [ProtoMember(2, IsRequired = false, Name = @"name", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue("")]
        public string Name { get; set; } = "";

        /// <summary>
        /// 资产包名
        /// </summary>
        [ProtoMember(3, IsRequired = false, Name = @"assetBundleName", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue("")]
        public string assetBundleName { get; set; } = "";

        /// <summary>
        /// 是否为玩家资产
        /// </summary>
        [ProtoMember(4)]
        public bool isPlayer { get; set; }

        /// <summary>
        /// 是否为NPC资产
        /// </summary>
        [ProtoMember(5)]
        public bool isNpc { get; set; }

        /// <summary>
        /// 是否为建筑资产
        /// </summary>
        [ProtoMember(6)]
        public bool isBuildable { get; set; }

        /// <summary>
        /// Nothing in ItemAssetMetadataProtocol parses this text, and an empty value is not
        /// written.
        /// </summary>
        [ProtoMember(7)]
        [System.ComponentModel.DefaultValue("")]
        public string provenanceJson { get; set; } = "";
    }
}
