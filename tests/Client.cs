/*
 * Client end of the package format that User uses, for tests. Send frames a command and its
 * payload. Receive reads one package and fails the test unless its command matches. Connect keeps
 * retrying while a server starts, and Pair gives a started User linked to a fresh client over
 * loopback.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Protocol;
using Server.Network;
using Xunit;

namespace Server.Tests
{
    // A game client over TCP that speaks the wire format of README.md.
    class Client
    {
        public static readonly ISerializer Serializer = ProtoBufSerializer.GetInstance();

        private readonly TcpClient _tcp;
        private readonly BinaryReader _reader;
        private readonly BinaryWriter _writer;

        public Client(TcpClient tcp)
        {
            _tcp = tcp;
            // A five-second read timeout turns a package that never comes into an IOException
            // instead of a test that hangs.
            _tcp.ReceiveTimeout = 5000;
            _reader = new BinaryReader(tcp.GetStream());
            _writer = new BinaryWriter(tcp.GetStream());
        }

        public static Client Connect(int port)
        {
            // Attempts 0 to 49 retry after 100 ms each. The SocketException of the 51st attempt
            // reaches the caller, about five seconds in.
            for (int i = 0; ; i++)
            {
                try
                {
                    return new Client(new TcpClient("127.0.0.1", port));
                }
                catch (SocketException) when (i < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        // A User on the server's end of a fresh loopback connection, and the client on the other.
        public static Client Pair(int userID, out User user)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The connection completes in the listener's backlog, so AcceptTcpClient returns it at
            // once.
            var client = new Client(new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
            user = new User(listener.AcceptTcpClient().GetStream()) { UserID = userID, UserName = "user" + userID };
            listener.Stop();
            // Packages that arrive before anything handles OnPackageReceived are dropped by User.
            user.Start();
            return client;
        }

        public void Send(Command command, byte[] data)
        {
            _writer.Write((int)command);
            _writer.Write(data.Length);
            _writer.Write(data);
            _writer.Flush();
        }

        public void Send<T>(Command command, T message)
        {
            Send(command, Serializer.Serialize(message));
        }

        public void Send(Command command)
        {
            Send(command, new byte[0]);
        }

        // The next package must be the expected command; its data is returned.
        public byte[] Receive(Command expected)
        {
            var command = (Command)_reader.ReadInt32();
            // The length is read before its bytes, and the whole package is consumed before the
            // assertion, so the next read starts on the next package.
            byte[] data = _reader.ReadBytes(_reader.ReadInt32());
            Assert.Equal(expected, command);
            return data;
        }

        public T Receive<T>(Command expected)
        {
            return Serializer.Deserialize<T>(Receive(expected));
        }

        public void Close()
        {
            _tcp.Close();
        }
    }
}
