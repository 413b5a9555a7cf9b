/*
 * State of one map cell as it travels on the wire: owner, level, whether a building stands on it,
 * which building it is, and its units.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;

namespace Logic
{
    [ProtoContract]
    class Tile
    {
        [ProtoMember(1)]
        public int UserID { get; set; }
        [ProtoMember(2)]
        public int LevelOfTheTile { get; set; }
        /// <summary>
        /// DefaultValue(true) lets protobuf-net leave true off the wire, so the initializer is what
        /// makes an absent field read back as empty.
        /// </summary>
        [ProtoMember(3), DefaultValue(true)]
        public bool isEmpty { get; set; } = true;
        [ProtoMember(4)]
        public Barrak Barrak { get; set; }
        [ProtoMember(5)]
        public Cannon Cannon { get; set; }
        [ProtoMember(6)]
        public Drill Drill { get; set; }
        [ProtoMember(7)]
        public List<Unit> ListOfUnits { get; set; } = new List<Unit>();
        [ProtoMember(8)]
        public List<Unit> ListOfMovedUnits { get; set; } = new List<Unit>();
    }
}
