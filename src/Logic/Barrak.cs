/*
 * Empty contract; a non-null Barrak on a tile marks a barracks there.
 */
using ProtoBuf;

namespace Logic
{
    [ProtoContract]
    class Barrak
    {
    }
}
