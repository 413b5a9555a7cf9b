/*
 * Wraps protobuf-net behind ISerializer through one shared instance, which keeps no state between
 * calls. Serialize writes into a fresh MemoryStream and returns a copy of its bytes. The array
 * overload of Deserialize wraps the bytes in a stream and reads the whole message from it.
 */
using System.IO;
using ProtoBuf;

namespace Protocol
{
    class ProtoBufSerializer : ISerializer
    {
        private static readonly ProtoBufSerializer _instance = new ProtoBufSerializer();

        public static ProtoBufSerializer GetInstance()
        {
            return _instance;
        }

        public byte[] Serialize<T>(T obj)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        public T Deserialize<T>(byte[] data)
        {
            return Deserialize<T>(new MemoryStream(data));
        }

        public T Deserialize<T>(Stream stream)
        {
            return Serializer.Deserialize<T>(stream);
        }
    }
}
