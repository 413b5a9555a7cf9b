/*
 * Request to move Amount units from StartLocation to EndLocation.
 */
using ProtoBuf;

namespace Protocol
{
    [ProtoContract]
    class UnitsTransfer
    {
        [ProtoMember(1)]
        public Location StartLocation { get; set; }
        [ProtoMember(2)]
        public Location EndLocation { get; set; }
        [ProtoMember(3)]
        public int Amount { get; set; }
    }
}
