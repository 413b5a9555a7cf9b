/*
 * Tile coordinates, read the same way as in Map.GetTile.
 */
using ProtoBuf;

namespace Protocol
{
    [ProtoContract]
    class Location
    {
        [ProtoMember(1)]
        public int X { get; set; }
        [ProtoMember(2)]
        public int Y { get; set; }
    }
}
