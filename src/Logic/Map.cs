/*
 * A grid of tiles, sent to clients as a protobuf message and stored in one flat list.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Logic
{
    [ProtoContract]
    class Map
    {
        [ProtoMember(1)]
        public int MaxPlayers { get; set; }
        [ProtoMember(2)]
        public int LengthOfTheMap { get; set; }
        [ProtoMember(3)]
        public int WidthOfTheMap { get; set; }
        // Tile (x, y) stands at index x * WidthOfTheMap + y.
        [ProtoMember(4)]
        public List<Tile> ListOfTiles { get; set; } = new List<Tile>();

        /// <summary>
        /// With WidthOfTheMap 6, tile (1, 2) sits at 1 * 6 + 2 = 8; an index outside the list
        /// throws.
        /// </summary>
        public Tile GetTile(int x, int y)
        {
            return ListOfTiles[x * WidthOfTheMap + y];
        }
    }
}
