/*
 * Empty contract; a unit counts through its entry in a tile's lists.
 */
using ProtoBuf;

namespace Logic
{
    [ProtoContract]
    class Unit
    {
    }
}
