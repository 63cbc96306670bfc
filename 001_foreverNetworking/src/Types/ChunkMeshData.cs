/*
 * Protobuf-net message that carries a mesh as vertex, triangle index, UV and color lists plus an
 * Id string, using the shared SVector3, SVector2 and SColor types.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace forever.Networking.Types
{
    // 用于网络传输的网格数据结构
    [ProtoContract]
    public class ChunkMeshData : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, Name = @"vertices")]
        public List<SVector3> Vertices { get; } = new List<SVector3>();

        /// <summary>
        /// Packed, so the indices go as one length-delimited run of varints. Unlike the lists, it
        /// starts null rather than empty.
        /// </summary>
        [ProtoMember(2, Name = @"triangles", IsPacked = true)]
        public int[] Triangles { get; set; }

        [ProtoMember(3, Name = @"uv")]
        public List<SVector2> Uvs { get; } = new List<SVector2>();

        [ProtoMember(4, Name = @"colors")]
        public List<SColor> Colors { get; } = new List<SColor>();

        // 添加唯一标识，便于识别
        [ProtoMember(5, IsRequired = false, Name = @"id", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue("")]
        public string Id { get; set; } = "";
    }
}
