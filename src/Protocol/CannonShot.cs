/*
 * The cannon tile and target tile of a CannonAttack request.
 */
using ProtoBuf;

namespace Protocol
{
    [ProtoContract]
    class CannonShot
    {
        [ProtoMember(1)]
        public Location CannonLocation { get; set; }
        [ProtoMember(2)]
        public Location TargetLocation { get; set; }
    }
}
