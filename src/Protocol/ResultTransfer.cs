/*
 * Outcome of a move, sent to every player. The tests expect a move of two of three units onto an
 * empty tile to report userID 1, AmountFrom 1, AmountTo 0 and AmountMoveTo 2.
 */
using ProtoBuf;

namespace Protocol
{
    [ProtoContract]
    class ResultTransfer
    {
        [ProtoMember(1)]
        public Location StartLocation { get; set; }
        [ProtoMember(2)]
        public Location EndLocation { get; set; }
        [ProtoMember(3)]
        public int userID { get; set; }
        [ProtoMember(4)]
        public int AmountFrom { get; set; }
        [ProtoMember(5)]
        public int AmountTo { get; set; }
        [ProtoMember(6)]
        public int AmountMoveTo { get; set; }
        [ProtoMember(7)]
        public bool IsTeleport { get; set; }
    }
}
