/*
 * Empty contract; a non-null Drill on a tile marks a drill there.
 */
using ProtoBuf;

namespace Logic
{
    [ProtoContract]
    class Drill
    {
    }
}
