/*
 * A bare ID: a game for ChooseGame, or a player for turn and leave notices.
 */
using ProtoBuf;

namespace Protocol
{
    [ProtoContract]
    class Identifier
    {
        [ProtoMember(1)]
        public int Id { get; set; }
    }
}
