/*
 * Starts the server on the port given as the first argument, or on 7777, and accepts users
 * forever; a non-numeric argument makes int.Parse throw.
 */
using System;
using Server.Network;

namespace ServerLogic
{
    class Program
    {
        public const int DEFAULTPORT = 7777;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : DEFAULTPORT;
            var listener = new Listener(port, new Lobby());
            listener.Start();
            Console.WriteLine("Server listens on port " + port + " of every address");
            listener.AcceptUsers();
        }
    }
}
