/*
 * Turns messages into bytes and back, reading from an array or a stream.
 */
using System.IO;

namespace Protocol
{
    interface ISerializer
    {
        byte[] Serialize<T>(T obj);
        T Deserialize<T>(byte[] data);
        T Deserialize<T>(Stream stream);
    }
}
