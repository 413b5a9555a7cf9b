/*
 * Reply to a joiner: the map, serialized on its own, and every gamer.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Protocol
{
    [ProtoContract]
    class ChooseGameConfirm
    {
        [ProtoMember(1)]
        public byte[] Map { get; set; }
        [ProtoMember(2)]
        public List<GamerInfo> Gamers { get; set; } = new List<GamerInfo>();
    }
}
