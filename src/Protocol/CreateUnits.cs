/*
 * Request to create Amount units on the barracks tile Source.
 */
using ProtoBuf;

namespace Protocol
{
    [ProtoContract]
    class CreateUnits
    {
        [ProtoMember(1)]
        public Location Source { get; set; }
        [ProtoMember(2)]
        public int Amount { get; set; }
    }
}
