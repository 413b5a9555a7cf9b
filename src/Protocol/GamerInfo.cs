/*
 * One player as clients see it; the tests expect Plane to read 0 once a bought teleport is used.
 */
using ProtoBuf;

namespace Protocol
{
    [ProtoContract]
    class GamerInfo
    {
        [ProtoMember(1)]
        public int Id { get; set; }
        [ProtoMember(2)]
        public string Login { get; set; }
        [ProtoMember(3)]
        public int Money { get; set; }
        [ProtoMember(4)]
        public int Plane { get; set; }
    }
}
