using ProtoBuf;

namespace forever.Networking.CrazyTypes
{
    /// <summary>
    /// Two strings and a number, e.g. container id, item and quantity of a GM item grant.
    /// </summary>
    [ProtoContract]
    public class StringStringInt : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1)]
        public string S1 { get; set; }

        [ProtoMember(2)]
        public string S2 { get; set; }

        [ProtoMember(3)]
        public int I2 { get; set; }
    }
}
