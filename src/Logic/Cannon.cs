/*
 * A cannon on a tile; the tests expect it to hold at most five cores.
 */
using ProtoBuf;

namespace Logic
{
    [ProtoContract]
    class Cannon
    {
        [ProtoMember(1)]
        public int CountCores { get; set; }
    }
}
