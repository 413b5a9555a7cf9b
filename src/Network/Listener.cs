/*
 * Accepts TCP connections on every local address and turns each one into a User whose packages go
 * to the shared Lobby. Start must run before AcceptUsers, which blocks forever.
 */
using System.Net;
using System.Net.Sockets;
using ServerLogic;

namespace Server.Network
{
    class Listener
    {
        private readonly TcpListener _listener;
        private readonly Lobby _lobby;

        public Listener(int port, Lobby lobby)
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _lobby = lobby;
        }

        public void Start()
        {
            _listener.Start();
        }

        public void AcceptUsers()
        {
            while (true)
            {
                var user = new User(_listener.AcceptTcpClient().GetStream());
                // The handler is attached before the receive thread starts, because User drops any
                // package that arrives with no handler.
                user.OnPackageReceived += _lobby.UserOnPackageReceived;
                user.Start();
            }
        }
    }
}
